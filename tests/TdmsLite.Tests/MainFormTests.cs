/*
 * Drives MainForm through reflection on its private fields and Task-returning methods, all on one
 * shared UI thread. RunShown posts a new form to that thread and runs the scenario from the form's
 * Shown handler. It then closes the form and hands the outcome back to the blocked test thread.
 * During an export, a WinForms timer keeps calling AnswerDialogs, so the save dialog and message
 * boxes the export opens get answered without a user.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using TdmsLite.Models;

using Xunit;

namespace TdmsLite.Tests;

/// <summary>
/// Runs MainForm in a message loop, as the program does, and answers its dialogs the way a
/// user would; needs a display (the README's test command starts one with xvfb-run).
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly TestTdmsFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// A misspelled name makes GetField return null, and the call then fails with a
    /// NullReferenceException. T may be nullable for fields that can hold null.
    /// </summary>
    private static T Member<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Works only for methods that return a Task; the arguments must match the method's parameters
    /// in number and type.
    /// </summary>
    private static Task Call(MainForm form, string name, params object[] arguments) =>
        (Task)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, arguments)!;

    /// <summary>
    /// Walks the tree depth-first, each control before its children, so buttons and boxes nested
    /// inside a dialog's panels are found.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>
    /// Types saveAs into a file dialog's name box and presses its Save button; presses OK on a
    /// message box.
    /// </summary>
    private static void AnswerDialogs(MainForm form, string saveAs)
    {
        // ToArray takes a snapshot, because clicking Save or OK closes a dialog and changes
        // Application.OpenForms during the walk.
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray())
        {
            List<Control> controls = Descendants(dialog).ToList();
            Button? save = controls.OfType<Button>().FirstOrDefault(button => button.Text == "Save");
            if (save is not null)
            {
                // The file name box is taken to be the dialog's first editable, DropDown-style
                // combo box.
                controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = saveAs;
                save.PerformClick();
            }
            else
            {
                // A dialog with neither button is left open, and the next timer tick tries again.
                controls.OfType<Button>().FirstOrDefault(button => button.Text == "OK")?.PerformClick();
            }
        }
    }

    /// <summary>
    /// One UI thread with one message loop for every test here, as the program has; WinForms under
    /// Mono posts every await's continuation to the first such thread.
    /// </summary>
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        var invoker = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            // Creating the handle here lets BeginInvoke from other threads reach this thread
            // before any form exists.
            control.CreateControl();
            invoker.SetResult(control);
            // Runs the message loop for the rest of the process. IsBackground keeps this thread
            // from holding the test run open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the first caller until the new thread has created its control.
        return invoker.Task.Result;
    });

    private static void RunShown(Func<MainForm, Task> scenario)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.BeginInvoke(new Action(() =>
        {
            var form = new MainForm();
            form.Shown += async (_, _) =>
            {
                Exception? failure = null;
                try
                {
                    await scenario(form);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                // Closed before the outcome is reported, so the form is gone by the time the test
                // thread resumes.
                form.Close();
                if (failure is null)
                {
                    done.SetResult(true);
                }
                else
                {
                    done.SetException(failure);
                }
            };
            form.Show();
        }));
        // Wait returns false after two minutes. If the scenario failed, the exception set on done
        // makes Wait throw it wrapped in an AggregateException.
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "The window did not close.");
    }

    [Fact]
    public void PanelBorders_AreNotCoveredByTheirLayouts()
    {
        RunShown(form =>
        {
            Panel header = Member<Panel>(form, "pnlFileHeader");
            Assert.True(header.Controls[0].Bounds.Bottom < header.ClientSize.Height, "The header divider is covered.");
            foreach (string name in new[] { "pnlStructureCard", "pnlDetailsCard", "pnlPreviewCard", "pnlExportCard" })
            {
                Panel card = Member<Panel>(form, name);
                // Shrinking by one pixel on each side leaves room for a one-pixel border, and the
                // card's layout must fit inside it.
                Rectangle inside = Rectangle.Inflate(card.ClientRectangle, -1, -1);
                Assert.True(inside.Contains(card.Controls[0].Bounds), name + " is covered by its layout.");
            }

            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ExportStartedWhilePreviewLoads_ReloadsThePreviewAndKeepsTheExportDetails()
    {
        var tdmsPath = _files.WriteSampleFile();
        var csvPath = _files.PathOf("voltage.csv");

        RunShown(async form =>
        {
            await Call(form, "LoadFileAsync", tdmsPath);
            // An earlier preview holds the helper, so the selected channel's preview is still
            // loading when the export starts; it lets go once the export has begun.
            var previewHelper = Member<SemaphoreSlim>(form, "_pythonQuickPreviewSemaphore");
            // The preview semaphore is taken here, before the channel is selected, so the
            // selection's preview cannot run yet.
            await previewHelper.WaitAsync();
            TreeView tree = Member<TreeView>(form, "treeTdms");
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>()
                .First(node => node.Tag is TdmsChannelInfo { Name: "Voltage" });
            Member<Button>(form, "btnSelectEntireChannel").PerformClick();

            bool helperHeld = true;
            using var dialogs = new System.Windows.Forms.Timer { Interval = 20 };
            dialogs.Tick += (_, _) =>
            {
                // Release happens once, on the first tick after the export flag turns true, so the
                // held preview can only proceed after the export has begun.
                if (helperHeld && Member<bool>(form, "_isPythonCsvWriteRunning"))
                {
                    helperHeld = false;
                    previewHelper.Release();
                }

                AnswerDialogs(form, csvPath);
            };
            dialogs.Start();
            await Call(form, "WriteSelectedRawSliceCsvAsync");

            Assert.True(File.Exists(csvPath));
            Assert.StartsWith("CSV Export", Member<TextBox>(form, "txtDetails").Text);
            var span = Member<ScottPlot.Plottables.HorizontalSpan?>(form, "_quickPreviewSelectionSpan");
            Assert.NotNull(span);
            // For the 3000-sample Voltage channel the selection span reaches half a sample past
            // each end, from 0 - 0.5 to 2999 + 0.5.
            Assert.Equal((-0.5, 2999.5, true), (span!.X1, span.X2, span.IsVisible));
            // A scatter plottable shows the preview was drawn after all, despite the export
            // holding the form while the preview waited.
            Assert.Contains(
                Member<ScottPlot.WinForms.FormsPlot>(form, "formsPlotQuickPreview").Plot.GetPlottables(),
                plottable => plottable is ScottPlot.Plottables.Scatter);
        });
    }
}
