// Stand-in for the ScottPlot.WinForms control package, which the NuGet registry here does not
// serve. It is a plain UserControl over the real ScottPlot package: it holds a Plot, renders it
// at the control's size on every paint, so Plot.GetCoordinates maps this control's mouse pixels,
// and offers the members of ScottPlot.IPlotControl. It has no context menu and leaves the cursor
// alone, since the program turns its built-in mouse input off.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScottPlot.WinForms;

public class FormsPlot : UserControl, IPlotControl
{
    public FormsPlot()
    {
        Plot = new Plot();
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new ScottPlot.Interactivity.UserInputProcessor(this);
        DoubleBuffered = true;
    }

    public Plot Plot { get; private set; }

    public IMultiplot Multiplot { get; set; }

    public SkiaSharp.GRContext? GRContext => null;

    public IPlotMenu? Menu { get; set; }

    public ScottPlot.Interactivity.UserInputProcessor UserInputProcessor { get; }

    public float DisplayScale { get; set; } = 1;

    public float DetectDisplayScale() => DisplayScale;

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Multiplot = new Multiplot(plot);
    }

    public override void Refresh()
    {
        Invalidate();
        base.Refresh();
    }

    public void SetCursor(ScottPlot.Cursor cursor)
    {
    }

    public void ShowContextMenu(Pixel position)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        byte[] png = Plot.GetImage(Width, Height).GetImageBytes(ImageFormat.Png);
        using var stream = new MemoryStream(png);
        using var bitmap = new Bitmap(stream);
        e.Graphics.DrawImage(bitmap, 0, 0, Width, Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }
}
