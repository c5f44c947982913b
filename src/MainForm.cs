/*
 * Drives the main window: it opens a TDMS file, shows its groups and channels, draws a downsampled
 * preview of the selected channel and exports a chosen sample range to CSV plus a metadata JSON.
 * Metadata, preview and CSV work each run through a Python helper client, and LoadFileAsync stores
 * the loaded path, channel tree and metadata summary only after a load succeeds. Later operations
 * compare the file's current size and last write time with that summary and stop when they differ.
 * Typed and dragged ranges feed the same range controls, and a failed operation saves an automatic
 * diagnostic report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using TdmsLite.Models;
using TdmsLite.Service;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8622, CS8625

namespace TdmsLite
{
    /// <summary>
    /// The designer-style control setup lives in InitializeComponent in this same class; the
    /// constructor then restyles the controls and overrides some designer values, so the effective
    /// settings come from both places.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Upper bound for the export Count. A request carries the count as an int, so the drag
        /// handler, the Entire channel button and TryGetRawSliceRangeValuesFromControls all reject
        /// selections above this value, which can only happen on channels with more than
        /// 2,147,483,647 samples.
        /// </summary>
        private const int RawSliceCountInputMaximum = int.MaxValue;
        /// <summary>
        /// Rows one worksheet can hold; only used to warn before writing a large CSV.
        /// </summary>
        private const int ExcelMaxWorksheetRowCount = 1048576;
        private const int RawSliceCsvHeaderRowCount = 1;
        /// <summary>
        /// Data rows that still fit after the CSV header: 1,048,576 - 1 = 1,048,575.
        /// ConfirmCsvOutputWhenExceedingExcelRowLimit asks for confirmation only when the requested
        /// Count is above this.
        /// </summary>
        private const int ExcelMaxVisibleCsvDataRowCount = ExcelMaxWorksheetRowCount - RawSliceCsvHeaderRowCount;
        /// <summary>
        /// Point budget sent to the preview helper for each channel; it is also recorded in the
        /// diagnostic entries for preview success, failure and cancel.
        /// </summary>
        private const int QuickPreviewMaxPointCount = 1000;

        private readonly PythonMetadataHelperClient _pythonMetadataHelperClient = new();
        private readonly PythonQuickPreviewHelperClient _pythonQuickPreviewHelperClient = new();
        private readonly PythonWriteCsvHelperClient _pythonWriteCsvHelperClient = new();
        /// <summary>
        /// Lets only one preview helper run at a time. A cancelled run can still be finishing when
        /// the next selection arrives, so the next request waits here before starting its own
        /// helper.
        /// </summary>
        private readonly SemaphoreSlim _pythonQuickPreviewSemaphore = new(1, 1);
        /// <summary>
        /// Preview results keyed by group and channel name. Selecting the same channel again
        /// redraws from here without running the helper. The cache is cleared on every file load
        /// and whenever a file change is detected, because the keys do not include the file.
        /// </summary>
        private readonly Dictionary<(string GroupName, string ChannelName), PythonQuickPreviewResult> _pythonQuickPreviewCache = new();

        /// <summary>
        /// Token source of the preview run that currently owns the plot. CancelPythonQuickPreview
        /// replaces it with null, and RunPythonQuickPreviewAsync compares it by reference to tell
        /// whether its own result is still wanted.
        /// </summary>
        private CancellationTokenSource? _pythonQuickPreviewCancellationTokenSource;
        /// <summary>
        /// Number of preview requests that passed the cache and have not finished, including those
        /// waiting on the semaphore. While it is above zero the diagnostic report menu item stays
        /// disabled, and a CSV export started meanwhile reloads the preview afterwards.
        /// </summary>
        private int _pythonQuickPreviewBusyCount;
        /// <summary>
        /// Incremented by every CancelPythonQuickPreview call. A request remembers the value it got
        /// and, once it holds the semaphore, runs the helper only if no newer request or cancel has
        /// bumped it.
        /// </summary>
        private long _pythonQuickPreviewRequestVersion;
        /// <summary>
        /// Token source of the running CSV export; it exists only between the start of the helper
        /// call and the export's finally block, where it is disposed and reset to null.
        /// </summary>
        private CancellationTokenSource? _pythonCsvWriteCancellationTokenSource;
        /// <summary>
        /// Set once every requested row has been reported written without a pending cancel; from
        /// then on a user close no longer cancels the export but waits for it to finish.
        /// </summary>
        private bool _isPythonCsvWriteFinalizing;
        /// <summary>
        /// Set when the user tries to close during an export. The close is cancelled at that
        /// moment, completion message boxes are skipped, and the export's finally block posts a new
        /// Close.
        /// </summary>
        private bool _closeRequestedDuringPythonCsvWrite;
        private bool _isPythonCsvWriteRunning;
        /// <summary>
        /// Guards LoadFileAsync against a second load while one is awaiting the helper; it also
        /// keeps the Browse button and diagnostic report menu item disabled.
        /// </summary>
        private bool _isTdmsFileLoading;
        /// <summary>
        /// These three hold the last successfully loaded file: its path, the converted group and
        /// channel tree, and the helper's summary whose size and write time drive every change
        /// check.
        /// </summary>
        private string? _loadedFilePath;
        private TdmsFileInfo? _loadedTdmsInfo;
        private PythonMetadataSummary? _loadedPythonMetadataSummary;
        /// <summary>
        /// Set at the start of each load attempt, even one that later fails, so a diagnostic report
        /// can still be saved for a file that could not be loaded.
        /// </summary>
        private string? _diagnosticSourceFilePath;
        /// <summary>
        /// Most recent success, failure or cancel record, copied into diagnostic reports. Each
        /// helper-backed operation replaces it, and a new load clears it.
        /// </summary>
        private TdmsDiagnosticLastOperationInfo? _lastDiagnosticOperation;

        /// <summary>
        /// Selection band on the preview plot. It is null whenever the plot has no band, and that
        /// null also disables drag selection and the band updates in UpdateRawSliceRangeState.
        /// </summary>
        private ScottPlot.Plottables.HorizontalSpan? _quickPreviewSelectionSpan;
        /// <summary>
        /// Drag state: whether a left-button drag is in progress, and where it began in plot
        /// coordinates and in pixels. The pixel start decides whether the gesture was a click or a
        /// drag.
        /// </summary>
        private bool _isSelectingQuickPreviewRange;
        private double _quickPreviewSelectionStartX;
        private int _quickPreviewSelectionStartPixelX;
        /// <summary>
        /// True while code writes the range controls, so RawSliceEditableValue_TextChanged ignores
        /// the TextChanged events that its own writes raise.
        /// </summary>
        private bool _isUpdatingRawSliceRangeControls;
        /// <summary>
        /// Input and output folders remembered between sessions; every confirmed file dialog
        /// updates the matching folder and saves it at once.
        /// </summary>
        private readonly TdmsUserFolderSettings _userFolderSettings;

        /// <summary>
        /// Controls created and laid out by InitializeComponent; the styling in InitializeUiDesign
        /// and the range setup in InitializeRawSliceControls run afterwards and change some of
        /// their properties.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel rootLayout;
        private Panel pnlFileHeader;
        private TableLayoutPanel fileHeaderLayout;
        private Button btnBrowse;
        private TableLayoutPanel contentLayout;
        private Panel pnlStructureCard;
        private TableLayoutPanel structureLayout;
        private Label lblStructureTitle;
        private TreeView treeTdms;
        private TableLayoutPanel rightLayout;
        private Panel pnlDetailsCard;
        private TableLayoutPanel detailsLayout;
        private Label lblDetailsTitle;
        private TextBox txtDetails;
        private Panel pnlPreviewCard;
        private TableLayoutPanel previewLayout;
        private Label lblPreviewTitle;
        private ScottPlot.WinForms.FormsPlot formsPlotQuickPreview;
        private Panel pnlExportCard;
        private TableLayoutPanel exportLayout;
        private Label lblExportRangeTitle;
        private TableLayoutPanel rangeLayout;
        private Label lblStartIndex;
        private NumericUpDown numStartIndex;
        private Label lblReadCount;
        private NumericUpDown numReadCount;
        private Label lblEndIndex;
        private TextBox txtEndIndex;
        private Button btnSelectEntireChannel;
        private Label lblUserNote;
        private TextBox txtUserNote;
        private FlowLayoutPanel exportActionsFlow;
        private Button btnWriteRawSliceCsv;
        private Button btnCancel;
        private Panel pnlUtilityBar;
        private FlowLayoutPanel utilityFlow;
        private Button btnWriteFileMetadataJson;
        private StatusStrip statusStripMain;
        private ToolStripStatusLabel tslStatus;
        private ToolStripProgressBar tspbProgress;
        private ToolStripStatusLabel tslProgressRows;
        private ToolStripStatusLabel tslSpring;
        private ToolStripDropDownButton tsddbHelp;
        private ToolStripMenuItem tsmiAboutTdmsSlice;
        private ToolStripMenuItem tsmiSaveDiagnosticReport;
        private ToolTip toolTipMain;

        // UIの設計値。ScottPlot/TDMS処理には触れない画面装飾専用の値。
        private static readonly Color UiBackgroundColor = Color.FromArgb(232, 238, 243);
        private static readonly Color UiSurfaceColor = Color.FromArgb(255, 255, 255);
        private static readonly Color UiBorderColor = Color.FromArgb(196, 209, 219);
        private static readonly Color UiPrimaryColor = Color.FromArgb(39, 101, 138);
        private static readonly Color UiPrimaryHoverColor = Color.FromArgb(32, 87, 120);
        private static readonly Color UiHeaderColor = Color.FromArgb(219, 229, 236);
        private static readonly Color UiSectionHeaderColor = Color.FromArgb(237, 244, 248);
        private static readonly Color UiCancelColor = Color.FromArgb(181, 77, 70);
        private static readonly Color UiCancelHoverColor = Color.FromArgb(158, 61, 55);
        private static readonly Color UiPrimaryDisabledColor = Color.FromArgb(220, 229, 235);
        private static readonly Color UiTextColor = Color.FromArgb(37, 53, 65);
        private static readonly Color UiSecondaryTextColor = Color.FromArgb(92, 108, 120);
        private static readonly Color UiInputBackgroundColor = Color.FromArgb(250, 252, 253);
        private static readonly Color UiDisabledTextColor = Color.FromArgb(139, 152, 162);
        /// <summary>
        /// Styling class of a button; ApplyUiButtonVisualState picks colors from it, and Secondary
        /// and Utility share the outlined look.
        /// </summary>
        private enum TdmsUiButtonRole
        {
            Primary,
            Secondary,
            Utility,
            Cancel
        }

        /// <summary>
        /// Role of each styled button, looked up again whenever the button's Enabled value changes
        /// so its colors can be reapplied.
        /// </summary>
        private readonly Dictionary<Button, TdmsUiButtonRole> _uiButtonRoles = new();

        /// <summary>
        /// Order matters: controls must exist before they are styled, and
        /// InitializeRawSliceControls replaces the designer's maxima for the start and count boxes
        /// before any file is loaded.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeUiDesign();
            _userFolderSettings = TdmsUserFolderSettingsStore.Load();
            InitializeRawSliceControls();
            InitializeQuickPreview();
        }

        /// <summary>
        /// Prepares the preview plot. The library's own pan and zoom input is disabled so a left
        /// drag selects a sample range instead, and fixed padding keeps the data area in place when
        /// tick labels appear, disappear or change width. It ends in the empty state that
        /// ClearQuickPreview draws.
        /// </summary>
        private void InitializeQuickPreview()
        {
            formsPlotQuickPreview.Plot.FigureBackground.Color = ScottPlot.Color.FromHex("#FFFFFF");
            formsPlotQuickPreview.Plot.DataBackground.Color = ScottPlot.Color.FromHex("#FFFFFF");
            formsPlotQuickPreview.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#E4EAF0");
            formsPlotQuickPreview.Plot.Axes.Color(ScottPlot.Color.FromHex("#647684"));
            SetQuickPreviewDataTickGenerators();
            ScottPlot.PixelPadding previewPadding = new(left: 58, right: 12, bottom: 28, top: 8);
            formsPlotQuickPreview.Plot.Layout.Fixed(previewPadding);

            formsPlotQuickPreview.UserInputProcessor.Disable();
            formsPlotQuickPreview.MouseDown += formsPlotQuickPreview_MouseDown;
            formsPlotQuickPreview.MouseMove += formsPlotQuickPreview_MouseMove;
            formsPlotQuickPreview.MouseUp += formsPlotQuickPreview_MouseUp;
            ClearQuickPreview();
        }

        /// <summary>
        /// Installs automatic ticks whose labels go through the compact formatters below;
        /// DisplayPythonQuickPreview may then replace the Y generator for 64-bit integer data.
        /// </summary>
        private void SetQuickPreviewDataTickGenerators()
        {
            ScottPlot.TickGenerators.NumericAutomatic yAxisTickGenerator = new();
            yAxisTickGenerator.LabelFormatter = FormatQuickPreviewYAxisValue;
            formsPlotQuickPreview.Plot.Axes.Left.TickGenerator = yAxisTickGenerator;

            ScottPlot.TickGenerators.NumericAutomatic xAxisTickGenerator = new();
            xAxisTickGenerator.LabelFormatter = FormatQuickPreviewXAxisIndex;
            formsPlotQuickPreview.Plot.Axes.Bottom.TickGenerator = xAxisTickGenerator;
        }

        /// <summary>
        /// Empty-state ticks: grid lines at fixed fractions of the 0..1 limits that
        /// ClearQuickPreview sets, all with blank labels, so an empty frame still shows a grid
        /// without numbers.
        /// </summary>
        private void SetQuickPreviewEmptyTickGenerators()
        {
            ScottPlot.TickGenerators.NumericManual yAxisTickGenerator = new();
            yAxisTickGenerator.AddMajor(0.25, "");
            yAxisTickGenerator.AddMajor(0.50, "");
            yAxisTickGenerator.AddMajor(0.75, "");
            formsPlotQuickPreview.Plot.Axes.Left.TickGenerator = yAxisTickGenerator;

            ScottPlot.TickGenerators.NumericManual xAxisTickGenerator = new();
            xAxisTickGenerator.AddMajor(0.20, "");
            xAxisTickGenerator.AddMajor(0.40, "");
            xAxisTickGenerator.AddMajor(0.60, "");
            xAxisTickGenerator.AddMajor(0.80, "");
            formsPlotQuickPreview.Plot.Axes.Bottom.TickGenerator = xAxisTickGenerator;
        }

        /// <summary>
        /// Shortens Y labels with G, M and k suffixes and uses scientific notation for small
        /// magnitudes. Examples: 1,500 gives "1.5k", 2,500,000 gives "2.5M", 0.0004 gives "4E-4", 0
        /// gives "0" and 12.3456 gives "12.346".
        /// </summary>
        private static string FormatQuickPreviewYAxisValue(double value)
        {
            double absoluteValue = Math.Abs(value);

            if (absoluteValue >= 1000000000.0)
            {
                return (value / 1000000000.0).ToString("0.###", CultureInfo.InvariantCulture) + "G";
            }

            if (absoluteValue >= 1000000.0)
            {
                return (value / 1000000.0).ToString("0.###", CultureInfo.InvariantCulture) + "M";
            }

            if (absoluteValue >= 1000.0)
            {
                return (value / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + "k";
            }

            if (absoluteValue > 0.0 && absoluteValue < 0.001)
            {
                return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
            }

            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps 64-bit signed values onto 0..1 so they can be plotted as doubles. The subtraction
        /// and division run in decimal, which holds every long difference exactly; a double keeps
        /// only 53 bits of precision. Example: [10, 20, 30] gives minimum 10, maximum 30 and [0,
        /// 0.5, 1]. With long.MinValue and long.MaxValue present the span is
        /// 18,446,744,073,709,551,615, which would overflow a long but fits a decimal. An empty
        /// list throws, and equal values all map to 0.
        /// </summary>
        private static double[] BuildInt64QuickPreviewDisplayValues(
            IReadOnlyList<long> values,
            out decimal minimumValue,
            out decimal maximumValue)
        {
            if (values.Count == 0)
            {
                throw new ArgumentException("Int64 Quick Preview values are empty.", nameof(values));
            }

            long minimumSourceValue = values[0];
            long maximumSourceValue = values[0];
            // The loop starts at 1 because the first element already seeded both extremes.
            for (int index = 1; index < values.Count; index++)
            {
                minimumSourceValue = Math.Min(minimumSourceValue, values[index]);
                maximumSourceValue = Math.Max(maximumSourceValue, values[index]);
            }

            minimumValue = minimumSourceValue;
            maximumValue = maximumSourceValue;
            decimal valueSpan = maximumValue - minimumValue;
            double[] normalizedValues = new double[values.Count];
            // All values are equal here; the array is left at its default zeros and the tick
            // formatter labels only the 0 tick with the common value.
            if (valueSpan == decimal.Zero)
            {
                return normalizedValues;
            }

            for (int index = 0; index < values.Count; index++)
            {
                decimal valueDelta = (decimal)values[index] - minimumValue;
                normalizedValues[index] = (double)(valueDelta / valueSpan);
            }
            return normalizedValues;
        }

        /// <summary>
        /// Same mapping for unsigned 64-bit values. Decimal holds ulong.MaxValue exactly, so a span
        /// of up to 18,446,744,073,709,551,615 divides without rounding the inputs; [5, 5, 5] maps
        /// to [0, 0, 0] with both extremes 5.
        /// </summary>
        private static double[] BuildUint64QuickPreviewDisplayValues(
            IReadOnlyList<ulong> values,
            out decimal minimumValue,
            out decimal maximumValue)
        {
            if (values.Count == 0)
            {
                throw new ArgumentException("UInt64 Quick Preview values are empty.", nameof(values));
            }

            ulong minimumSourceValue = values[0];
            ulong maximumSourceValue = values[0];
            for (int index = 1; index < values.Count; index++)
            {
                minimumSourceValue = Math.Min(minimumSourceValue, values[index]);
                maximumSourceValue = Math.Max(maximumSourceValue, values[index]);
            }

            minimumValue = minimumSourceValue;
            maximumValue = maximumSourceValue;
            decimal valueSpan = maximumValue - minimumValue;
            double[] normalizedValues = new double[values.Count];
            if (valueSpan == decimal.Zero)
            {
                return normalizedValues;
            }

            for (int index = 0; index < values.Count; index++)
            {
                decimal valueDelta = (decimal)values[index] - minimumValue;
                normalizedValues[index] = (double)(valueDelta / valueSpan);
            }
            return normalizedValues;
        }

        /// <summary>
        /// The 64-bit data is plotted normalized, so this Y generator turns each tick position back
        /// into source units; the lambda captures the minimum and span of the currently shown
        /// channel.
        /// </summary>
        private void SetQuickPreviewInteger64YAxisTickGenerator(decimal minimumValue, decimal maximumValue)
        {
            decimal valueSpan = maximumValue - minimumValue;
            ScottPlot.TickGenerators.NumericAutomatic yAxisTickGenerator = new();
            yAxisTickGenerator.LabelFormatter = normalizedValue =>
                FormatQuickPreviewInteger64YAxisValue(normalizedValue, minimumValue, valueSpan);
            formsPlotQuickPreview.Plot.Axes.Left.TickGenerator = yAxisTickGenerator;
        }

        /// <summary>
        /// Converts a normalized tick back to an integer label: minimum + tick × span, rounded half
        /// away from zero. Example: minimum 10, span 20 and tick 0.25 give 15, shown as "15".
        /// Non-finite ticks get no label.
        /// </summary>
        private static string FormatQuickPreviewInteger64YAxisValue(
            double normalizedValue,
            decimal minimumValue,
            decimal valueSpan)
        {
            if (!double.IsFinite(normalizedValue))
            {
                return string.Empty;
            }

            // A zero span means every point sits at 0, so only a tick at 0 gets the common value
            // and all other ticks stay blank.
            if (valueSpan == decimal.Zero)
            {
                return Math.Abs(normalizedValue) < 1e-12
                    ? FormatQuickPreviewInteger64Value(minimumValue)
                    : string.Empty;
            }

            // Casting a very large double tick to decimal, or adding it to the minimum, can
            // overflow; such ticks lie far outside the data and are left blank.
            try
            {
                decimal convertedValue = decimal.Round(
                    minimumValue + ((decimal)normalizedValue * valueSpan),
                    0,
                    MidpointRounding.AwayFromZero);
                return FormatQuickPreviewInteger64Value(convertedValue);
            }
            catch (OverflowException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats an integer tick value. From 10^12 up the label is scientific, so
        /// 1,234,567,890,123 becomes "1.235E+12"; below that G, M and k suffixes apply, so
        /// 2,500,000,000 becomes "2.5G"; below 1,000 the whole number is shown, as in "999".
        /// </summary>
        private static string FormatQuickPreviewInteger64Value(decimal value)
        {
            decimal absoluteValue = Math.Abs(value);
            if (absoluteValue >= 1000000000000m)
            {
                return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
            }

            if (absoluteValue >= 1000000000m)
            {
                return (value / 1000000000m).ToString("0.###", CultureInfo.InvariantCulture) + "G";
            }

            if (absoluteValue >= 1000000m)
            {
                return (value / 1000000m).ToString("0.###", CultureInfo.InvariantCulture) + "M";
            }

            if (absoluteValue >= 1000m)
            {
                return (value / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + "k";
            }

            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Labels X ticks with whole sample indices only; positions that are not integers within
        /// 1e-9, such as 2.5, get an empty label. 15,000 becomes "15k" and 2,000,000 becomes "2M".
        /// </summary>
        private static string FormatQuickPreviewXAxisIndex(double value)
        {
            double roundedValue = Math.Round(value);
            if (Math.Abs(value - roundedValue) > 1e-9)
            {
                return string.Empty;
            }

            value = roundedValue;
            double absoluteValue = Math.Abs(value);

            if (absoluteValue >= 1000000000.0)
            {
                return (value / 1000000000.0).ToString("0.###", CultureInfo.InvariantCulture) + "G";
            }

            if (absoluteValue >= 1000000.0)
            {
                return (value / 1000000.0).ToString("0.###", CultureInfo.InvariantCulture) + "M";
            }

            if (absoluteValue >= 1000.0)
            {
                return (value / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + "k";
            }

            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Entry point for previewing a channel. It first retires any earlier request and clears
        /// the plot, stops with a warning if the file changed since loading, and redraws from the
        /// cache when possible. Otherwise it counts itself busy, draws a loading note, waits for
        /// the semaphore and runs the helper only if no newer request arrived meanwhile. The busy
        /// count drops again in the outer finally whatever the outcome.
        /// </summary>
        private async Task ShowPythonQuickPreviewAsync(TdmsChannelInfo channelInfo)
        {
            // The version is taken before any await, so every later CancelPythonQuickPreview call,
            // from another selection, a file load or an export, makes this request stale.
            long requestVersion = CancelPythonQuickPreview();

            ClearQuickPreview();

            if (!IsLoadedSourceFileUnchanged())
            {
                // Cached previews belong to the old file contents, so they are dropped before
                // warning the user.
                _pythonQuickPreviewCache.Clear();
                ShowQuickPreviewUnavailable("Source TDMS changed. Please reload the file.");
                MessageBox.Show(
                    "The source TDMS file has changed since it was loaded.\r\n\r\nPlease reload the TDMS file before continuing.",
                    "TDMS File Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var cacheKey = (channelInfo.GroupName, channelInfo.Name);
            // A cache hit returns before the busy counter is touched, so it never disables the
            // diagnostic menu item.
            if (_pythonQuickPreviewCache.TryGetValue(cacheKey, out PythonQuickPreviewResult? cachedPreview))
            {
                DisplayPythonQuickPreview(channelInfo, cachedPreview);
                return;
            }

            _pythonQuickPreviewBusyCount++;
            UpdateSaveDiagnosticReportButtonState();
            try
            {
                txtDetails.Text =
                    "Quick Preview Load" +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Backend: Python / npTDMS" +
                    Environment.NewLine +
                    "Running...";

                // The loading note is removed by the Plot.Clear in ClearQuickPreview or
                // DisplayPythonQuickPreview once the run ends.
                var busyPlot = formsPlotQuickPreview.Plot.Add.Annotation(
                    "Loading preview...",
                    ScottPlot.Alignment.MiddleCenter);
                busyPlot.LabelFontSize = 24;
                busyPlot.LabelFontColor = ScottPlot.Color.FromHex("#52616B");
                busyPlot.LabelBackgroundColor = ScottPlot.Colors.Transparent;
                busyPlot.LabelBorderColor = ScottPlot.Colors.Transparent;
                busyPlot.LabelBorderWidth = 0;
                busyPlot.LabelShadowColor = ScottPlot.Colors.Transparent;
                formsPlotQuickPreview.Refresh();

                // The earlier run may still be winding down after its cancel; waiting here keeps
                // two helpers from reading at once.
                await _pythonQuickPreviewSemaphore.WaitAsync();
                try
                {
                    // Another selection or cancel bumped the version while this request waited, so
                    // it leaves without starting the helper.
                    if (requestVersion != _pythonQuickPreviewRequestVersion)
                    {
                        return;
                    }
                    await RunPythonQuickPreviewAsync(channelInfo);
                }
                finally
                {
                    _pythonQuickPreviewSemaphore.Release();
                }
            }
            finally
            {
                _pythonQuickPreviewBusyCount--;
                UpdateSaveDiagnosticReportButtonState();
            }
        }

        /// <summary>
        /// Runs the preview helper for one channel and validates its answer. A new token source is
        /// stored in the shared field first, so CancelPythonQuickPreview can cancel this run and
        /// later checks can tell whether it is still current. The stage string moves from
        /// runtime-resolution through backend-processing and result-validation to unknown, so a
        /// failure report names the step that failed. A valid preview is recorded, cached and
        /// drawn; stale results and errors are dropped silently when the user has moved on.
        /// </summary>
        private async Task RunPythonQuickPreviewAsync(TdmsChannelInfo channelInfo)
        {
            // The path is read once; if nothing is loaded or the file is gone, the run ends
            // without output and leaves the cleared plot.
            string? filePath = _loadedFilePath;
            if (filePath is null || !File.Exists(filePath))
            {
                return;
            }

            var cancellationTokenSource = new CancellationTokenSource();
            _pythonQuickPreviewCancellationTokenSource = cancellationTokenSource;
            string diagnosticFailureStage = "runtime-resolution";

            try
            {
                string pythonExePath = PythonRuntimeLocator.ResolvePythonExecutablePath();
                diagnosticFailureStage = "backend-processing";

                // The helper script is looked up in a PythonHelper folder beside the application
                // binaries.
                string helperScriptPath = Path.Combine(
                    AppContext.BaseDirectory,
                    "PythonHelper",
                    "tdms_helper.py");

                PythonQuickPreviewRunResult result =
                    await _pythonQuickPreviewHelperClient.ReadPreviewAsync(
                        pythonExePath,
                        helperScriptPath,
                        filePath,
                        channelInfo.GroupName,
                        channelInfo.Name,
                        QuickPreviewMaxPointCount,
                        cancellationTokenSource.Token);
                diagnosticFailureStage = "result-validation";

                // A result is stale when this run's token source is no longer current, the loaded
                // path changed, or the tree selection moved to another channel; a stale result is
                // neither shown nor cached.
                if (!IsCurrentPythonQuickPreviewTarget(filePath, channelInfo, cancellationTokenSource))
                {
                    return;
                }

                var preview = result.Preview;
                // The helper reports the size and write time it saw; both must equal the loaded
                // summary, or the preview may come from different file contents.
                if (_loadedPythonMetadataSummary is null ||
                    preview.FileSizeBytes != _loadedPythonMetadataSummary.FileSizeBytes ||
                    preview.LastWriteTimeUtc != _loadedPythonMetadataSummary.LastWriteTimeUtc)
                {
                    throw new InvalidOperationException(
                        "The source TDMS file has changed since it was loaded." + Environment.NewLine + Environment.NewLine +
                        "Please reload the TDMS file before continuing.");
                }

                // The helper reports TDMS type names while the loaded metadata uses .NET names, so
                // they are compared after mapping, for example "DoubleFloat" to "System.Double".
                string previewDataType = ConvertPythonSliceDataTypeToSystemTypeName(preview.TdmsDataType);
                if (!string.Equals(previewDataType, channelInfo.DataType, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The Quick Preview data type does not match the loaded metadata." + Environment.NewLine + Environment.NewLine +
                        "Metadata: " + channelInfo.DataType + Environment.NewLine +
                        "Preview: " + previewDataType);
                }

                if (preview.SampleCount != channelInfo.SampleCount)
                {
                    throw new InvalidOperationException(
                        "The Quick Preview sample count does not match the loaded metadata." + Environment.NewLine + Environment.NewLine +
                        $"Metadata: {channelInfo.SampleCount:N0}" + Environment.NewLine +
                        $"Preview: {preview.SampleCount:N0}");
                }
                diagnosticFailureStage = "unknown";
                // Success is recorded before caching and drawing. ShowChannelInfo replaces the
                // "Running..." text in the details box.
                _lastDiagnosticOperation = TdmsDiagnosticLastOperationBuilder.CreateQuickPreviewSucceeded(preview);

                _pythonQuickPreviewCache[(channelInfo.GroupName, channelInfo.Name)] = preview;
                ShowChannelInfo(channelInfo);
                DisplayPythonQuickPreview(channelInfo, preview);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run only records the cancel; the request that cancelled it owns the
                // plot and details, so nothing is shown here.
                _lastDiagnosticOperation = TdmsDiagnosticLastOperationBuilder.CreateQuickPreviewCanceled(
                    channelInfo,
                    QuickPreviewMaxPointCount);
            }
            catch (PythonHelperException exception)
            {
                // Errors from a run the user has moved away from are ignored, so they neither pop
                // up nor save a report.
                if (!IsCurrentPythonQuickPreviewTarget(filePath, channelInfo, cancellationTokenSource))
                {
                    return;
                }

                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    TdmsDiagnosticLastOperationBuilder.CreateQuickPreviewFailed(
                        channelInfo,
                        QuickPreviewMaxPointCount);
                _lastDiagnosticOperation = diagnosticOperation;

                string message =
                    exception.Message;

                // An unsupported preview data type is an expected answer rather than a
                // malfunction, so that error code skips the automatic report and shows only the
                // helper's message.
                if (!string.Equals(exception.ErrorCode, "UNSUPPORTED_PREVIEW_DATA_TYPE", StringComparison.Ordinal))
                {
                    if (TrySaveAutomaticDiagnosticReport(
                        exception,
                        diagnosticFailureStage,
                        diagnosticOperation,
                        out string? diagnosticReportPath,
                        out string? diagnosticSaveErrorMessage) &&
                        !string.IsNullOrWhiteSpace(diagnosticReportPath))
                    {
                        message +=
                            Environment.NewLine + Environment.NewLine +
                            "Diagnostic report saved:" + Environment.NewLine +
                            diagnosticReportPath;
                    }
                    else
                    {
                        message +=
                            Environment.NewLine + Environment.NewLine +
                            "Diagnostic report could not be saved.";

                        if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                        {
                            message += Environment.NewLine + diagnosticSaveErrorMessage;
                        }
                    }
                }

                ClearQuickPreview();
                ShowChannelInfo(channelInfo);
                MessageBox.Show(
                    message,
                    "Quick Preview Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception exception)
            {
                // Any other failure, including the mismatch checks above, shows the same dialog
                // and always attempts an automatic report.
                if (!IsCurrentPythonQuickPreviewTarget(filePath, channelInfo, cancellationTokenSource))
                {
                    return;
                }

                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    TdmsDiagnosticLastOperationBuilder.CreateQuickPreviewFailed(
                        channelInfo,
                        QuickPreviewMaxPointCount);

                string message =
                    exception.Message;

                if (TrySaveAutomaticDiagnosticReport(
                    exception,
                    diagnosticFailureStage,
                    diagnosticOperation,
                    out string? diagnosticReportPath,
                    out string? diagnosticSaveErrorMessage) &&
                    !string.IsNullOrWhiteSpace(diagnosticReportPath))
                {
                    message +=
                        Environment.NewLine + Environment.NewLine +
                        "Diagnostic report saved:" + Environment.NewLine +
                        diagnosticReportPath;
                }
                else
                {
                    message +=
                        Environment.NewLine + Environment.NewLine +
                        "Diagnostic report could not be saved.";

                    if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                    {
                        message += Environment.NewLine + diagnosticSaveErrorMessage;
                    }
                }

                ClearQuickPreview();
                ShowChannelInfo(channelInfo);
                MessageBox.Show(
                    message,
                    "Quick Preview Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Only the run whose source is still current disposes it; when
                // CancelPythonQuickPreview already took it out of the field, that method has
                // cancelled and disposed it.
                if (ReferenceEquals(_pythonQuickPreviewCancellationTokenSource, cancellationTokenSource))
                {
                    _pythonQuickPreviewCancellationTokenSource = null;
                    cancellationTokenSource.Dispose();
                }
            }
        }
        /// <summary>
        /// True only while this run still owns the shared token source, the same file path is
        /// loaded (compared case-insensitively) and the tree's selected node is a channel with the
        /// same group and channel name.
        /// </summary>
        private bool IsCurrentPythonQuickPreviewTarget(
            string filePath,
            TdmsChannelInfo requestedChannel,
            CancellationTokenSource cancellationTokenSource)
        {
            if (!ReferenceEquals(_pythonQuickPreviewCancellationTokenSource, cancellationTokenSource))
            {
                return false;
            }

            if (!string.Equals(_loadedFilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            TdmsChannelInfo? selectedChannel = treeTdms.SelectedNode?.Tag as TdmsChannelInfo;
            if (selectedChannel is null)
            {
                return false;
            }

            return string.Equals(selectedChannel.GroupName, requestedChannel.GroupName, StringComparison.Ordinal) &&
                   string.Equals(selectedChannel.Name, requestedChannel.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Retires the current preview request and returns the new version number. The version
        /// rises on every call, even when no helper is running, so requests still waiting on the
        /// semaphore see the change. The field is cleared before the cancel, which makes the
        /// running task's finally block skip its own dispose.
        /// </summary>
        private long CancelPythonQuickPreview()
        {
            long requestVersion = ++_pythonQuickPreviewRequestVersion;
            CancellationTokenSource? cancellationTokenSource = _pythonQuickPreviewCancellationTokenSource;
            _pythonQuickPreviewCancellationTokenSource = null;

            if (cancellationTokenSource is null)
            {
                return requestVersion;
            }

            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            return requestVersion;
        }

        /// <summary>
        /// Draws a helper preview. The X values are the sample indices the helper returned, so the
        /// plot spans the full channel even when it is thinned. 64-bit integers are normalized and
        /// get their own Y labels; other types are plotted as given, with null values dropped and
        /// counted. A hidden selection band is added afterwards, and UpdateRawSliceRangeState then
        /// shows it for the current range.
        /// </summary>
        private void DisplayPythonQuickPreview(
            TdmsChannelInfo channelInfo,
            PythonQuickPreviewResult preview)
        {
            // A preview with no points shows the empty frame and no selection band, so dragging
            // stays unavailable.
            if (preview.ReturnedPointCount == 0)
            {
                ClearQuickPreview();
                return;
            }

            // Clearing the plot also removes the old band, so the field is reset before a new band
            // is added below.
            formsPlotQuickPreview.Plot.Clear();
            _quickPreviewSelectionSpan = null;
            _isSelectingQuickPreviewRange = false;

            var indices = new double[preview.ReturnedPointCount];
            for (int index = 0; index < preview.ReturnedPointCount; index++)
            {
                indices[index] = preview.Indices[index];
            }

            double[] values;
            int skippedNonfiniteCount = 0;
            decimal? integer64MinimumValue = null;
            decimal? integer64MaximumValue = null;
            if (string.Equals(preview.ValueNumpyDataType, "int64", StringComparison.Ordinal))
            {
                values = BuildInt64QuickPreviewDisplayValues(
                    preview.Int64Values,
                    out decimal minimumValue,
                    out decimal maximumValue);
                integer64MinimumValue = minimumValue;
                integer64MaximumValue = maximumValue;
            }
            else if (string.Equals(preview.ValueNumpyDataType, "uint64", StringComparison.Ordinal))
            {
                values = BuildUint64QuickPreviewDisplayValues(
                    preview.Uint64Values,
                    out decimal minimumValue,
                    out decimal maximumValue);
                integer64MinimumValue = minimumValue;
                integer64MaximumValue = maximumValue;
            }
            else
            {
                // Null entries are the values the annotation reports as NaN or Infinity; the
                // points are copied in pairs so indices and values keep the same length.
                var plottedIndices = new List<double>(preview.ReturnedPointCount);
                var plottedValues = new List<double>(preview.ReturnedPointCount);
                for (int index = 0; index < preview.ReturnedPointCount; index++)
                {
                    double? previewValue = preview.Values[index];
                    if (previewValue is null)
                    {
                        skippedNonfiniteCount++;
                        continue;
                    }

                    plottedIndices.Add(preview.Indices[index]);
                    plottedValues.Add(previewValue.Value);
                }

                indices = plottedIndices.ToArray();
                values = plottedValues.ToArray();
            }

            if (values.Length > 0)
            {
                var scatter = formsPlotQuickPreview.Plot.Add.ScatterLine(indices, values);
                scatter.Color = ScottPlot.Color.FromHex("#27658A");
                scatter.LineWidth = 1.5f;
            }

            if (skippedNonfiniteCount > 0)
            {
                formsPlotQuickPreview.Plot.Add.Annotation(
                    $"NaN / Infinity: {skippedNonfiniteCount:N0} point(s) skipped",
                    ScottPlot.Alignment.UpperLeft);
            }

            // The band starts hidden at 0..0 and does not take part in autoscale, so it never
            // widens the data limits.
            _quickPreviewSelectionSpan = formsPlotQuickPreview.Plot.Add.HorizontalSpan(0, 0);
            _quickPreviewSelectionSpan.IsVisible = false;
            _quickPreviewSelectionSpan.EnableAutoscale = false;
            _quickPreviewSelectionSpan.FillColor =
                ScottPlot.Color.FromHex("#9CC7DE").WithAlpha(0.24);
            _quickPreviewSelectionSpan.LineColor =
                ScottPlot.Color.FromHex("#5E8CA5");
            _quickPreviewSelectionSpan.LineWidth = 1;

            // The data tick generators replace the blank empty-state ones; for 64-bit data the Y
            // generator is then swapped for one that undoes the normalization.
            SetQuickPreviewDataTickGenerators();
            if (integer64MinimumValue.HasValue && integer64MaximumValue.HasValue)
            {
                SetQuickPreviewInteger64YAxisTickGenerator(
                    integer64MinimumValue.Value,
                    integer64MaximumValue.Value);
            }
            formsPlotQuickPreview.Plot.Axes.Left.TickLabelStyle.IsVisible = true;
            formsPlotQuickPreview.Plot.Axes.Bottom.TickLabelStyle.IsVisible = true;

            if (values.Length > 0)
            {
                formsPlotQuickPreview.Plot.Axes.AutoScale();
            }
            else
            {
                // When every point was skipped, the X limits still cover all samples, each index i
                // centered in i - 0.5 .. i + 0.5, so a range can be dragged on an empty axis.
                formsPlotQuickPreview.Plot.Axes.SetLimits(
                    -0.5,
                    channelInfo.SampleCount - 0.5,
                    -1,
                    1);
            }

            formsPlotQuickPreview.Visible = true;
            // The range already in the boxes is drawn onto the new band, so a selection survives
            // switching back to this channel.
            UpdateRawSliceRangeState(channelInfo);
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Resets the plot to an empty 0..1 frame with a blank grid and hidden tick labels. The
        /// band field becomes null, so range updates draw nothing and drags are ignored until a new
        /// band is added.
        /// </summary>
        private void ClearQuickPreview()
        {
            _quickPreviewSelectionSpan = null;
            _isSelectingQuickPreviewRange = false;
            formsPlotQuickPreview.Plot.Clear();
            formsPlotQuickPreview.Plot.Axes.SetLimits(0, 1, 0, 1);
            SetQuickPreviewEmptyTickGenerators();
            formsPlotQuickPreview.Plot.Axes.Left.TickLabelStyle.IsVisible = false;
            formsPlotQuickPreview.Plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
            formsPlotQuickPreview.Visible = true;
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Shows a message on the empty frame; no band is added, so no range can be dragged.
        /// </summary>
        private void ShowQuickPreviewUnavailable(string message)
        {
            ClearQuickPreview();
            formsPlotQuickPreview.Plot.Add.Annotation(message, ScottPlot.Alignment.UpperLeft);
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Used for channels that can be exported but not previewed: the X axis still spans every
        /// sample index and a band is added, so the user can drag a range without seeing data. The
        /// Y labels stay hidden because there are no values.
        /// </summary>
        private void ShowQuickPreviewUnavailableForSliceableChannel(TdmsChannelInfo channelInfo, string message)
        {
            ClearQuickPreview();
            formsPlotQuickPreview.Plot.Add.Annotation(message, ScottPlot.Alignment.UpperLeft);
            formsPlotQuickPreview.Plot.Axes.SetLimits(-0.5, channelInfo.SampleCount - 0.5, -1, 1);
            SetQuickPreviewDataTickGenerators();
            formsPlotQuickPreview.Plot.Axes.Left.TickLabelStyle.IsVisible = false;
            formsPlotQuickPreview.Plot.Axes.Bottom.TickLabelStyle.IsVisible = true;
            _quickPreviewSelectionSpan = formsPlotQuickPreview.Plot.Add.HorizontalSpan(0, 0);
            _quickPreviewSelectionSpan.IsVisible = false;
            _quickPreviewSelectionSpan.EnableAutoscale = false;
            _quickPreviewSelectionSpan.FillColor =
                ScottPlot.Color.FromHex("#9CC7DE").WithAlpha(0.24);
            _quickPreviewSelectionSpan.LineColor =
                ScottPlot.Color.FromHex("#5E8CA5");
            _quickPreviewSelectionSpan.LineWidth = 1;
            UpdateRawSliceRangeState(channelInfo);
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Starts a drag only with the left button and only when a band exists; the start is stored
        /// both in plot coordinates, for the range, and in pixels, to tell a click from a drag.
        /// </summary>
        private void formsPlotQuickPreview_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _quickPreviewSelectionSpan is null)
            {
                return;
            }

            ScottPlot.Coordinates coordinates =
                formsPlotQuickPreview.Plot.GetCoordinates(e.X, e.Y);

            _isSelectingQuickPreviewRange = true;
            _quickPreviewSelectionStartX = coordinates.X;
            _quickPreviewSelectionStartPixelX = e.X;
        }

        private void formsPlotQuickPreview_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!_isSelectingQuickPreviewRange || _quickPreviewSelectionSpan is null)
            {
                return;
            }

            // Moves of up to 3 pixels from the start are treated as a click, so the band is not
            // shown for small jitters.
            if (Math.Abs(e.X - _quickPreviewSelectionStartPixelX) <= 3)
            {
                return;
            }

            ScottPlot.Coordinates coordinates =
                formsPlotQuickPreview.Plot.GetCoordinates(e.X, e.Y);

            _quickPreviewSelectionSpan.X1 =
                Math.Min(_quickPreviewSelectionStartX, coordinates.X);

            _quickPreviewSelectionSpan.X2 =
                Math.Max(_quickPreviewSelectionStartX, coordinates.X);

            _quickPreviewSelectionSpan.IsVisible = true;
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Finishes a drag. A release within 3 pixels of the start counts as a click and clears the
        /// range. Otherwise both ends become sample indices and fill the range controls. Example
        /// with 100 samples: a drag from X 9.6 to 20.4 gives start 10, end 20 and count 11.
        /// </summary>
        private void formsPlotQuickPreview_MouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !_isSelectingQuickPreviewRange)
            {
                return;
            }

            // The flag is cleared before any early return so a later move cannot extend a finished
            // drag.
            _isSelectingQuickPreviewRange = false;

            if (_quickPreviewSelectionSpan is null)
            {
                return;
            }

            bool isClickWithoutDrag =
                Math.Abs(e.X - _quickPreviewSelectionStartPixelX) <= 3;

            if (isClickWithoutDrag)
            {
                ClearRawSliceRangeSelection();
                return;
            }

            if (!TryGetSelectedChannel(out TdmsChannelInfo? channelInfo) ||
                channelInfo is null)
            {
                _quickPreviewSelectionSpan.IsVisible = false;
                formsPlotQuickPreview.Refresh();
                return;
            }

            ScottPlot.Coordinates endCoordinates =
                formsPlotQuickPreview.Plot.GetCoordinates(e.X, e.Y);

            double startPreviewX =
                Math.Min(_quickPreviewSelectionStartX, endCoordinates.X);

            double endPreviewX =
                Math.Max(_quickPreviewSelectionStartX, endCoordinates.X);

            long startIndex =
                ConvertPreviewXToSampleIndex(startPreviewX, channelInfo.SampleCount);

            long endIndex =
                ConvertPreviewXToSampleIndex(endPreviewX, channelInfo.SampleCount);

            long selectedCount = checked(endIndex - startIndex + 1);
            // Only possible on channels with more than 2,147,483,647 samples; the controls keep
            // their old range and the band is redrawn from it.
            if (selectedCount > RawSliceCountInputMaximum)
            {
                UpdateRawSliceRangeState(channelInfo);
                return;
            }

            SetRawSliceRangeValues(startIndex, endIndex, (int)selectedCount);
            UpdateRawSliceRangeState(channelInfo);
        }

        /// <summary>
        /// False when nothing has been loaded; otherwise it compares the file at the loaded path
        /// with the size and write time stored at load.
        /// </summary>
        private bool IsLoadedSourceFileUnchanged()
        {
            if (_loadedPythonMetadataSummary is null)
            {
                return false;
            }

            return TdmsSourceFileIdentityValidator.IsUnchanged(
                _loadedFilePath,
                _loadedPythonMetadataSummary.FileSizeBytes,
                _loadedPythonMetadataSummary.LastWriteTimeUtc);
        }

        /// <summary>
        /// An async void event handler; LoadFileAsync shows its own errors, so nothing escapes
        /// here.
        /// </summary>
        private async void btnBrowse_Click(object? sender, EventArgs e)
        {
            if (!TrySelectTdmsFile(out string? filePath) || string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            await LoadFileAsync(filePath);
        }

        /// <summary>
        /// Reacts to the node type in Tag. File and group nodes cancel any preview, show their
        /// details and disable the range controls. A channel shows its details and range limits,
        /// then gets a live preview, a sliceable placeholder or a plain unavailable note depending
        /// on its sample count and data type. Any other node clears everything.
        /// </summary>
        private async void treeTdms_AfterSelect(object? sender, TreeViewEventArgs e)
        {
            if (e.Node?.Tag is TdmsFileInfo fileInfo)
            {
                CancelPythonQuickPreview();
                ShowFileInfo(fileInfo);
                UpdateRawSliceControlsForChannel(null);
                ClearQuickPreview();
            }
            else if (e.Node?.Tag is TdmsGroupInfo groupInfo)
            {
                CancelPythonQuickPreview();
                ShowGroupInfo(groupInfo);
                UpdateRawSliceControlsForChannel(null);
                ClearQuickPreview();
            }
            else if (e.Node?.Tag is TdmsChannelInfo channelInfo)
            {
                ShowChannelInfo(channelInfo);
                UpdateRawSliceControlsForChannel(channelInfo);

                // A channel without samples cannot be previewed or exported, so the preview is
                // cancelled and only a note is shown.
                if (channelInfo.SampleCount == 0)
                {
                    CancelPythonQuickPreview();
                    ShowQuickPreviewUnavailable("No raw data");
                }
                else if (IsPythonQuickPreviewDataTypeSupported(channelInfo.DataType))
                {
                    // No cancel is needed here because ShowPythonQuickPreviewAsync cancels the
                    // previous request itself.
                    await ShowPythonQuickPreviewAsync(channelInfo);
                }
                else
                {
                    CancelPythonQuickPreview();
                    // Every data type the preview supports is also in the CSV list, so this branch
                    // handles channels that can be exported but not previewed, such as strings,
                    // timestamps and complex values.
                    if (IsPythonCsvDataTypeSupported(channelInfo.DataType))
                    {
                        ShowQuickPreviewUnavailableForSliceableChannel(
                            channelInfo,
                            "Quick Preview unavailable for this DataType");
                    }
                    else
                    {
                        ShowQuickPreviewUnavailable("Quick Preview unavailable for this DataType");
                    }
                }
            }
            else
            {
                CancelPythonQuickPreview();
                txtDetails.Clear();
                UpdateRawSliceControlsForChannel(null);
                ClearQuickPreview();
            }
        }

        /// <summary>
        /// Turns a plot X position into a sample index, clamped to 0..sampleCount - 1 and rounded
        /// half away from zero. Example with 100 samples: -3 gives 0, 150 gives 99, 41.5 gives 42
        /// and 7.2 gives 7. A count of zero or less always gives 0.
        /// </summary>
        private static long ConvertPreviewXToSampleIndex(
            double x,
            long sampleCount)
        {
            if (sampleCount <= 0)
            {
                return 0;
            }

            long maximumIndex = sampleCount - 1;

            if (x <= 0)
            {
                return 0;
            }

            if (x >= maximumIndex)
            {
                return maximumIndex;
            }

            return checked((long)Math.Round(
                x,
                MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// An async void event handler; WriteSelectedRawSliceCsvAsync catches and reports its own
        /// failures.
        /// </summary>
        private async void btnWriteRawSliceCsv_Click(object? sender, EventArgs e)
        {
            await WriteSelectedRawSliceCsvAsync();
        }

        private void btnWriteFileMetadataJson_Click(object? sender, EventArgs e)
        {
            WriteFileMetadataJson();
        }

        /// <summary>
        /// Selects the whole channel: start 0, end N - 1 and count N, for example 0, 4,999 and
        /// 5,000 for 5,000 samples. Channels too large for the int count get a message instead;
        /// UpdateRawSliceControlsForChannel normally keeps the button disabled for them.
        /// </summary>
        private void btnSelectEntireChannel_Click(object? sender, EventArgs e)
        {
            if (!TryGetSelectedChannel(out TdmsChannelInfo? channel) || channel is null)
            {
                return;
            }

            if (channel.SampleCount <= 0)
            {
                return;
            }

            if (channel.SampleCount > RawSliceCountInputMaximum)
            {
                MessageBox.Show(
                    "The selected channel is too large to represent as an entire range with the current input limit.",
                    "Entire Channel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            long entireStartIndex = 0;
            long entireEndIndex = channel.SampleCount - 1;
            int entireCount = checked((int)channel.SampleCount);

            SetRawSliceRangeValues(entireStartIndex, entireEndIndex, entireCount);
            UpdateRawSliceRangeState(channel);

        }

        /// <summary>
        /// Shows the open dialog. It starts in the saved input folder when that still exists,
        /// otherwise in the loaded file's folder. On OK the chosen folder is saved as the new input
        /// folder before the path is returned.
        /// </summary>
        private bool TrySelectTdmsFile(out string? filePath)
        {
            filePath = null;

            using OpenFileDialog openFileDialog = new();
            openFileDialog.Title = "Open TDMS file";
            openFileDialog.Filter = "TDMS files (*.tdms)|*.tdms|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;

            if (!string.IsNullOrWhiteSpace(_userFolderSettings.InputDirectoryPath) &&
                Directory.Exists(_userFolderSettings.InputDirectoryPath))
            {
                openFileDialog.InitialDirectory = _userFolderSettings.InputDirectoryPath;
            }
            else if (!string.IsNullOrWhiteSpace(_loadedFilePath))
            {
                string? loadedFileDirectory = Path.GetDirectoryName(_loadedFilePath);
                if (!string.IsNullOrWhiteSpace(loadedFileDirectory) &&
                    Directory.Exists(loadedFileDirectory))
                {
                    openFileDialog.InitialDirectory = loadedFileDirectory;
                }
            }

            if (openFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            string? directory = Path.GetDirectoryName(openFileDialog.FileName);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                _userFolderSettings.InputDirectoryPath = directory;
                TdmsUserFolderSettingsStore.Save(_userFolderSettings);
            }

            filePath = openFileDialog.FileName;
            return true;
        }

        /// <summary>
        /// Loads a file's metadata. It refuses to start while another load runs, then clears every
        /// trace of the previous file, so a preview or export cannot act on stale state during the
        /// await. The helper's summary is kept before it is converted, so a conversion failure can
        /// still report it. After conversion the path and tree are stored, the tree is built and
        /// the root is selected. On failure the form is left empty, and the finally block
        /// re-enables Browse.
        /// </summary>
        private async Task LoadFileAsync(string filePath)
        {
            if (_isTdmsFileLoading)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                MessageBox.Show(
                    "Please select a TDMS file.",
                    "No File Selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!File.Exists(filePath))
            {
                MessageBox.Show(
                    "The selected file does not exist.",
                    "File Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Recorded before any work so the diagnostic report menu item can be used even if this
            // load fails.
            _diagnosticSourceFilePath = filePath;
            _isTdmsFileLoading = true;
            UpdateSaveDiagnosticReportButtonState();
            btnBrowse.Enabled = false;
            // The old preview is cancelled before the cache is cleared, so an in-flight result for
            // the old file fails its current-target check and is not cached again.
            CancelPythonQuickPreview();
            _pythonQuickPreviewCache.Clear();
            _loadedFilePath = null;
            _loadedTdmsInfo = null;
            _loadedPythonMetadataSummary = null;
            _lastDiagnosticOperation = null;
            btnWriteFileMetadataJson.Enabled = false;
            treeTdms.Nodes.Clear();
            ClearRawSliceRangeSelection();
            txtUserNote.Clear();
            UpdateRawSliceControlsForChannel(null);
            ClearQuickPreview();

            txtDetails.Text =
                "TDMS Metadata Load" + Environment.NewLine +
                Environment.NewLine +
                "Backend: Python / npTDMS" + Environment.NewLine +
                "Running...";

            // Names the step that failed for the automatic report; it is advanced as each step
            // succeeds.
            string diagnosticFailureStage = "runtime-resolution";
            try
            {
                string pythonExePath = PythonRuntimeLocator.ResolvePythonExecutablePath();
                diagnosticFailureStage = "backend-processing";

                string helperScriptPath = Path.Combine(
                    AppContext.BaseDirectory,
                    "PythonHelper",
                    "tdms_helper.py");

                PythonMetadataSummaryRunResult result =
                    await _pythonMetadataHelperClient.ReadSummaryAsync(
                        pythonExePath,
                        helperScriptPath,
                        filePath);
                diagnosticFailureStage = "result-validation";

                // The summary is kept before conversion so the change checks and any failure
                // report can use it even if conversion throws.
                _loadedPythonMetadataSummary = result.Summary;
                _lastDiagnosticOperation = TdmsDiagnosticLastOperationBuilder.CreateMetadataSummarySucceeded(
                    result.Summary);

                TdmsFileInfo tdmsInfo =
                    PythonMetadataSummaryConverter.ConvertToTdmsFileInfo(
                        filePath,
                        result.Summary);
                diagnosticFailureStage = "unknown";

                _loadedFilePath = filePath;
                _loadedTdmsInfo = tdmsInfo;
                btnWriteFileMetadataJson.Enabled = true;
                DisplayTdmsTree(tdmsInfo);
                ClearRawSliceRangeSelection();
                UpdateRawSliceControlsForChannel(null);
                ClearQuickPreview();

                // Selecting the root raises AfterSelect, which fills the details box with the file
                // information.
                if (treeTdms.Nodes.Count > 0)
                {
                    treeTdms.SelectedNode = treeTdms.Nodes[0];
                }
            }
            catch (Exception exception)
            {
                // A non-null summary here means the helper succeeded and only a later step failed,
                // so the existing success record is reported; otherwise a metadata failure record
                // is created.
                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    _loadedPythonMetadataSummary is not null
                        ? _lastDiagnosticOperation ?? TdmsDiagnosticLastOperationBuilder.CreateMetadataSummaryFailed()
                        : TdmsDiagnosticLastOperationBuilder.CreateMetadataSummaryFailed();

                string message =
                    exception.Message;

                if (TrySaveAutomaticDiagnosticReport(
                    exception,
                    diagnosticFailureStage,
                    diagnosticOperation,
                    out string? diagnosticReportPath,
                    out string? diagnosticSaveErrorMessage) &&
                    !string.IsNullOrWhiteSpace(diagnosticReportPath))
                {
                    message +=
                        Environment.NewLine + Environment.NewLine +
                        "Diagnostic report saved:" + Environment.NewLine +
                        diagnosticReportPath;
                }
                else
                {
                    message +=
                        Environment.NewLine + Environment.NewLine +
                        "Diagnostic report could not be saved.";

                    if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                    {
                        message += Environment.NewLine + diagnosticSaveErrorMessage;
                    }
                }

                // The converted data and path are dropped so nothing acts on a partly loaded file.
                _loadedFilePath = null;
                _loadedTdmsInfo = null;
                btnWriteFileMetadataJson.Enabled = false;
                treeTdms.Nodes.Clear();
                txtDetails.Clear();
                ClearRawSliceRangeSelection();
                UpdateRawSliceControlsForChannel(null);
                ClearQuickPreview();

                MessageBox.Show(
                    message,
                    "TDMS Metadata Load Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                _isTdmsFileLoading = false;
                btnBrowse.Enabled = true;
                UpdateSaveDiagnosticReportButtonState();
            }
        }

        /// <summary>
        /// Builds a single root node for the file with one child per group and one grandchild per
        /// channel. Each node's Tag holds the model object that AfterSelect and
        /// TryGetSelectedChannel read back, and the tree is expanded and scrolled to the top.
        /// </summary>
        private void DisplayTdmsTree(TdmsFileInfo tdmsInfo)
        {
            treeTdms.Nodes.Clear();

            TreeNode fileNode = new TreeNode(Path.GetFileName(tdmsInfo.FilePath))
            {
                Tag = tdmsInfo,
                ToolTipText = tdmsInfo.FilePath
            };

            foreach (TdmsGroupInfo group in tdmsInfo.Groups)
            {
                TreeNode groupNode = new TreeNode(group.Name)
                {
                    Tag = group
                };

                foreach (TdmsChannelInfo channel in group.Channels)
                {
                    TreeNode channelNode = new TreeNode(channel.Name)
                    {
                        Tag = channel
                    };

                    groupNode.Nodes.Add(channelNode);
                }

                fileNode.Nodes.Add(groupNode);
            }

            treeTdms.Nodes.Add(fileNode);
            treeTdms.ExpandAll();
            if (treeTdms.Nodes.Count > 0)
            {
                treeTdms.TopNode = treeTdms.Nodes[0];
            }
        }

        /// <summary>
        /// Writes file details into the details box. The size is read from disk now, so it reflects
        /// the file as it is, not as it was when loaded.
        /// </summary>
        private void ShowFileInfo(TdmsFileInfo fileInfo)
        {
            StringBuilder builder = new();

            builder.AppendLine($"File: {Path.GetFileName(fileInfo.FilePath)}");

            if (File.Exists(fileInfo.FilePath))
            {
                FileInfo info = new(fileInfo.FilePath);
                builder.AppendLine($"File size: {info.Length:N0} bytes");
            }
            else
            {
                builder.AppendLine("File size: unavailable");
            }

            builder.AppendLine($"Group count: {fileInfo.Groups.Count:N0}");
            builder.AppendLine();
            builder.AppendLine("Properties:");

            if (fileInfo.Properties.Count == 0)
            {
                builder.AppendLine("  (none)");
            }
            else
            {
                foreach (KeyValuePair<string, object> property in fileInfo.Properties)
                {
                    builder.AppendLine($"  {property.Key}: {property.Value}");
                }
            }

            txtDetails.Text = builder.ToString();
        }

        /// <summary>
        /// Writes a group's name, channel count and properties into the details box.
        /// </summary>
        private void ShowGroupInfo(TdmsGroupInfo group)
        {
            StringBuilder builder = new();

            builder.AppendLine($"Group: {group.Name}");
            builder.AppendLine($"Channel count: {group.Channels.Count}");
            builder.AppendLine();
            builder.AppendLine("Properties:");

            if (group.Properties.Count == 0)
            {
                builder.AppendLine("  (none)");
            }
            else
            {
                foreach (KeyValuePair<string, object> property in group.Properties)
                {
                    builder.AppendLine($"  {property.Key}: {property.Value}");
                }
            }

            txtDetails.Text = builder.ToString();
        }

        /// <summary>
        /// Writes a channel's details. The availability lines use the same data-type checks as the
        /// preview and the export button, so the text agrees with what the user can do.
        /// </summary>
        private void ShowChannelInfo(TdmsChannelInfo channel)
        {
            StringBuilder builder = new();

            builder.AppendLine("Group: " + channel.GroupName);
            builder.AppendLine("Channel: " + channel.Name);
            builder.AppendLine("DataType: " + channel.DataType);
            builder.AppendLine("SampleCount: " + channel.SampleCount);
            if (channel.SampleCount == 0)
            {
                builder.AppendLine("Raw Data: none");
            }
            builder.AppendLine();

            builder.AppendLine("Properties:");

            if (channel.Properties.Count == 0)
            {
                builder.AppendLine("  (none)");
            }
            else
            {
                foreach (KeyValuePair<string, object> property in channel.Properties)
                {
                    builder.AppendLine("  " + property.Key + ": " + property.Value);
                }
            }

            builder.AppendLine();
            builder.AppendLine("Backend Availability:");
            builder.AppendLine("  Metadata: Python / npTDMS");
            if (channel.SampleCount == 0)
            {
                builder.AppendLine("  Quick Preview: unavailable (no raw data)");
                builder.AppendLine("  CSV export: unavailable (no raw data)");
            }
            else
            {
                if (IsPythonQuickPreviewDataTypeSupported(channel.DataType))
                {
                    builder.AppendLine("  Quick Preview: Python / npTDMS");
                }
                else
                {
                    builder.AppendLine("  Quick Preview: unavailable for this DataType");
                }

                if (IsPythonCsvDataTypeSupported(channel.DataType))
                {
                    builder.AppendLine("  CSV export: Python / npTDMS");
                }
                else
                {
                    builder.AppendLine("  CSV export: unavailable for this DataType");
                }
            }

            txtDetails.Text = builder.ToString();
        }

        /// <summary>
        /// Sets the starting range state. The start box's Maximum is 0 until a channel is chosen,
        /// and the count box's Maximum becomes int.MaxValue, replacing the designer values. The
        /// TextChanged handlers are attached after the initial values are written, so setup does
        /// not run them.
        /// </summary>
        private void InitializeRawSliceControls()
        {
            btnWriteRawSliceCsv.Enabled = false;
            btnWriteFileMetadataJson.Enabled = false;
            btnSelectEntireChannel.Enabled = false;

            numStartIndex.Minimum = 0;
            numStartIndex.Maximum = 0;

            numReadCount.Minimum = 0;
            numReadCount.Maximum = RawSliceCountInputMaximum;

            SetRawSliceRangeValues(0, 0, 0);

            // TextChanged is used instead of ValueChanged because a NumericUpDown's Value only
            // follows typed text once the control validates it, while the end index and button
            // state should follow every keystroke.
            numStartIndex.TextChanged += RawSliceEditableValue_TextChanged;
            numReadCount.TextChanged += RawSliceEditableValue_TextChanged;
        }

        /// <summary>
        /// Fits the range controls to a channel or to no channel. The start box's Maximum becomes N
        /// - 1, or 0 when there is no channel or no samples. Entire channel is enabled only when no
        /// export runs and the sample count is between 1 and the count limit, and the export button
        /// and band are then recomputed.
        /// </summary>
        private void UpdateRawSliceControlsForChannel(TdmsChannelInfo? channel)
        {
            numStartIndex.Maximum = channel is not null && channel.SampleCount > 0
                ? channel.SampleCount - 1
                : 0;
            btnSelectEntireChannel.Enabled =
                !_isPythonCsvWriteRunning &&
                channel is not null &&
                channel.SampleCount > 0 &&
                channel.SampleCount <= RawSliceCountInputMaximum;

            UpdateRawSliceRangeState(channel);
        }

        /// <summary>
        /// Resets the status bar for a new export and enables Cancel; the finalizing flag is
        /// cleared so a close can cancel again.
        /// </summary>
        private void BeginPythonCsvWriteProgress(int requestedCount)
        {
            _isPythonCsvWriteFinalizing = false;
            tslStatus.Text = "Exporting CSV...";
            tspbProgress.Value = 0;
            tspbProgress.Visible = true;
            tslProgressRows.Text = $"0 / {requestedCount:N0} rows (0%)";
            tslProgressRows.Visible = true;
            btnCancel.Enabled = true;
        }

        /// <summary>
        /// Applies one progress report on the UI thread. The percentage is computed with long
        /// arithmetic and clamped to the bar's range; for example, 2,500 of 10,000 rows gives 25.
        /// Reports with no requested rows are ignored to avoid dividing by zero.
        /// </summary>
        private void UpdatePythonCsvWriteProgress(PythonWriteCsvProgress progress)
        {
            if (progress.RequestedCount <= 0)
            {
                return;
            }

            int percent = (int)(progress.WrittenRowCount * 100L / progress.RequestedCount);
            percent = Math.Clamp(percent, tspbProgress.Minimum, tspbProgress.Maximum);

            tspbProgress.Value = percent;
            tslProgressRows.Text =
                $"{progress.WrittenRowCount:N0} / {progress.RequestedCount:N0} rows " +
                $"({percent}%)";

            // Once every row is written and no cancel is pending, the export counts as finalizing:
            // Cancel is disabled, and MainForm_FormClosing waits instead of cancelling.
            if (progress.WrittenRowCount == progress.RequestedCount &&
                _pythonCsvWriteCancellationTokenSource?.IsCancellationRequested != true)
            {
                _isPythonCsvWriteFinalizing = true;
                btnCancel.Enabled = false;
                tslStatus.Text = "Finalizing export...";
            }
        }

        /// <summary>
        /// Hides the progress parts and leaves the given status text; the finalizing flag is
        /// cleared for the next export.
        /// </summary>
        private void EndPythonCsvWriteProgress(string statusText)
        {
            _isPythonCsvWriteFinalizing = false;
            tslStatus.Text = statusText;
            tspbProgress.Value = 0;
            tspbProgress.Visible = false;
            tslProgressRows.Text = string.Empty;
            tslProgressRows.Visible = false;
            btnCancel.Enabled = false;
        }

        /// <summary>
        /// The report can be saved only after a load has been attempted and while no load, export
        /// or preview helper is running.
        /// </summary>
        private void UpdateSaveDiagnosticReportButtonState()
        {
            tsmiSaveDiagnosticReport.Enabled =
                !string.IsNullOrWhiteSpace(_diagnosticSourceFilePath) &&
                !_isTdmsFileLoading &&
                !_isPythonCsvWriteRunning &&
                _pythonQuickPreviewBusyCount == 0;
        }

        /// <summary>
        /// Toggles the export-busy state. The flag is set first because
        /// UpdateSaveDiagnosticReportButtonState and UpdateRawSliceControlsForChannel read it.
        /// While busy, the tree, inputs, plot and every action except Cancel are disabled;
        /// afterwards the range buttons are recomputed for the selected node.
        /// </summary>
        private void SetPythonCsvWriteBusyState(bool isBusy)
        {
            _isPythonCsvWriteRunning = isBusy;

            bool operationEnabled = !isBusy;

            btnBrowse.Enabled = operationEnabled && !_isTdmsFileLoading;
            treeTdms.Enabled = operationEnabled;
            btnWriteFileMetadataJson.Enabled = operationEnabled && _loadedTdmsInfo is not null;
            UpdateSaveDiagnosticReportButtonState();
            numStartIndex.Enabled = operationEnabled;
            numReadCount.Enabled = operationEnabled;
            txtUserNote.Enabled = operationEnabled;
            formsPlotQuickPreview.Enabled = operationEnabled;

            if (!operationEnabled)
            {
                btnSelectEntireChannel.Enabled = false;
                btnWriteRawSliceCsv.Enabled = false;
                return;
            }

            if (TryGetSelectedChannel(out TdmsChannelInfo? channel) && channel is not null)
            {
                UpdateRawSliceControlsForChannel(channel);
            }
            else
            {
                UpdateRawSliceControlsForChannel(null);
            }
        }

        /// <summary>
        /// Requests cancellation of the running export; the export method shows the cancelled state
        /// when the helper stops.
        /// </summary>
        private void btnCancel_Click(object? sender, EventArgs e)
        {
            if (!_isPythonCsvWriteRunning || _pythonCsvWriteCancellationTokenSource is null)
            {
                return;
            }

            btnCancel.Enabled = false;
            tslStatus.Text = "Cancelling...";
            _pythonCsvWriteCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Resets the range to start 0 and count 0, which shows "-" as the end index, then
        /// recomputes the button and band.
        /// </summary>
        private void ClearRawSliceRangeSelection()
        {
            SetRawSliceRangeValues(0, 0, 0);
            UpdateRawSliceRangeStateForSelectedChannel();
        }

        /// <summary>
        /// Writes a range into the controls without running the TextChanged handler. Callers must
        /// keep startIndex within numStartIndex's current Maximum, and count within the count box's
        /// limits, because assigning a NumericUpDown Value outside Minimum..Maximum throws. A count
        /// of 0 shows "-" as the end.
        /// </summary>
        private void SetRawSliceRangeValues(
            long startIndex,
            long endIndex,
            int count)
        {
            _isUpdatingRawSliceRangeControls = true;

            try
            {
                numStartIndex.Value = startIndex;
                numReadCount.Value = count;
                txtEndIndex.Text = count > 0
                    ? endIndex.ToString("N0", CultureInfo.CurrentCulture)
                    : "-";
            }
            finally
            {
                _isUpdatingRawSliceRangeControls = false;
            }
        }

        /// <summary>
        /// Parses the text as the user typed it, accepting leading and trailing spaces and the
        /// current culture's thousands separators. Under an en-US culture, " 1,234 " gives 1234,
        /// while "12.5" fails.
        /// </summary>
        private static bool TryParseNumericUpDownText(NumericUpDown numericUpDown, out long value)
        {
            return long.TryParse(
                numericUpDown.Text.Trim(),
                NumberStyles.Integer | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out value);
        }

        /// <summary>
        /// Reads start and count from the box texts and derives the end as start + count - 1; start
        /// 100 and count 50 give end 149. A count of 0 succeeds with a null end. Unparsable or
        /// negative input, or an end that overflows a long, returns false.
        /// </summary>
        private bool TryCalculateRawSliceEndIndexFromControls(
            out long startIndex,
            out long count,
            out long? endIndex)
        {
            startIndex = 0;
            count = 0;
            endIndex = null;

            if (!TryParseNumericUpDownText(numStartIndex, out long parsedStartIndex))
            {
                return false;
            }

            if (!TryParseNumericUpDownText(numReadCount, out long parsedCount))
            {
                return false;
            }

            if (parsedStartIndex < 0 || parsedCount < 0)
            {
                return false;
            }

            startIndex = parsedStartIndex;
            count = parsedCount;

            if (count == 0)
            {
                return true;
            }

            try
            {
                endIndex = checked(startIndex + count - 1);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the box texts into a usable range: the count must be between 1 and the count limit
        /// so it fits in an int. The range is not checked against the channel here;
        /// ValidateRawSliceRange does that.
        /// </summary>
        private bool TryGetRawSliceRangeValuesFromControls(
            out long startIndex,
            out long endIndex,
            out int count)
        {
            startIndex = 0;
            endIndex = 0;
            count = 0;

            if (!TryCalculateRawSliceEndIndexFromControls(
                out long parsedStartIndex,
                out long parsedCount,
                out long? calculatedEndIndex))
            {
                return false;
            }

            if (calculatedEndIndex is null || parsedCount <= 0)
            {
                return false;
            }

            if (parsedCount > RawSliceCountInputMaximum)
            {
                return false;
            }

            startIndex = parsedStartIndex;
            endIndex = calculatedEndIndex.Value;
            count = (int)parsedCount;
            return true;
        }

        private void SetEndIndexDisplay(long? endIndex)
        {
            txtEndIndex.Text = endIndex is not null
                ? endIndex.Value.ToString("N0", CultureInfo.CurrentCulture)
                : "-";
        }


        /// <summary>
        /// Follows edits in the start and count boxes. A typed start above the Maximum is pulled
        /// back to it at once; then the end index, export button and band are recomputed from the
        /// texts.
        /// </summary>
        private void RawSliceEditableValue_TextChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingRawSliceRangeControls)
            {
                return;
            }

            if (sender == numStartIndex &&
                decimal.TryParse(
                    numStartIndex.Text.Trim(),
                    NumberStyles.Integer | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture,
                    out decimal tooLargeStartIndex) &&
                tooLargeStartIndex > numStartIndex.Maximum)
            {
                // Text is rewritten too, because when Value already equals Maximum the assignment
                // changes nothing and the box would keep the typed number. Example: a 1,000-sample
                // channel has Maximum 999, so typing 5,000 shows 999.
                _isUpdatingRawSliceRangeControls = true;
                try
                {
                    numStartIndex.Value = numStartIndex.Maximum;
                    numStartIndex.Text = numStartIndex.Maximum.ToString("N0", CultureInfo.CurrentCulture);
                }
                finally
                {
                    _isUpdatingRawSliceRangeControls = false;
                }
            }

            // A failed parse shows "-" as the end and still recomputes, which disables the export
            // button and hides the band.
            if (!TryCalculateRawSliceEndIndexFromControls(
                out long startIndex,
                out long count,
                out long? endIndex))
            {
                SetEndIndexDisplay(null);
                UpdateRawSliceRangeStateForSelectedChannel();
                return;
            }

            SetEndIndexDisplay(endIndex);
            UpdateRawSliceRangeStateForSelectedChannel();
        }

        private void UpdateRawSliceRangeStateForSelectedChannel()
        {
            if (TryGetSelectedChannel(out TdmsChannelInfo? channel) && channel is not null)
            {
                UpdateRawSliceRangeState(channel);
                return;
            }

            UpdateRawSliceRangeState(null);
        }

        /// <summary>
        /// Recomputes the export button and the band from the current box texts. The button needs a
        /// range valid for the channel, an exportable data type and no running export. The band
        /// covers whole sample cells: start 10 and end 20 draw from 9.5 to 20.5. Without a band
        /// only the button is updated.
        /// </summary>
        private void UpdateRawSliceRangeState(TdmsChannelInfo? channel)
        {
            bool isRangeValid = TryGetRawSliceRangeValuesFromControls(
                out long startIndex,
                out long endIndex,
                out int count) &&
                channel is not null &&
                ValidateRawSliceRange(
                    channel,
                    startIndex,
                    endIndex,
                    count,
                    out _);

            bool supportsCsv = channel is not null && IsPythonCsvDataTypeSupported(channel.DataType);

            btnWriteRawSliceCsv.Enabled = isRangeValid
                && supportsCsv
                && !_isPythonCsvWriteRunning;

            if (_quickPreviewSelectionSpan is null)
            {
                return;
            }

            if (!isRangeValid)
            {
                _quickPreviewSelectionSpan.IsVisible = false;
                formsPlotQuickPreview.Refresh();
                return;
            }

            _quickPreviewSelectionSpan.X1 = startIndex - 0.5;
            _quickPreviewSelectionSpan.X2 = endIndex + 0.5;
            _quickPreviewSelectionSpan.IsVisible = true;
            formsPlotQuickPreview.Refresh();
        }

        /// <summary>
        /// Succeeds only when the selected tree node carries channel metadata in its Tag.
        /// </summary>
        private bool TryGetSelectedChannel(out TdmsChannelInfo? channel)
        {
            if (treeTdms.SelectedNode?.Tag is TdmsChannelInfo selectedChannel)
            {
                channel = selectedChannel;
                return true;
            }

            channel = null;
            return false;
        }

        private static bool ValidateRawSliceRange(
            TdmsChannelInfo channel,
            long startIndex,
            long endIndex,
            int count,
            out string message)
        {
            return ValidateRawSliceRange(
                channel.SampleCount,
                startIndex,
                endIndex,
                count,
                out message);
        }

        /// <summary>
        /// Checks a range against a sample count in a fixed order and returns the first failing
        /// message. Example with 100 samples: start 95 and count 10 give end 104, which passes the
        /// earlier checks and fails with "End index exceeds..."; start 90 and count 10 give end 99,
        /// which is valid.
        /// </summary>
        private static bool ValidateRawSliceRange(
            long sampleCount,
            long startIndex,
            long endIndex,
            int count,
            out string message)
        {
            if (startIndex < 0)
            {
                message = "Start index must be zero or greater.";
                return false;
            }

            if (count <= 0)
            {
                message = "An export range has not been selected.";
                return false;
            }

            if (sampleCount <= 0)
            {
                message = "Selected channel has no samples.";
                return false;
            }

            if (endIndex < startIndex)
            {
                message = "End index must be equal to or greater than Start index.";
                return false;
            }

            // The end must agree with start and count, since callers pass all three and they could
            // have come from different sources.
            long expectedEndIndex = checked(startIndex + count - 1);
            if (endIndex != expectedEndIndex)
            {
                message = "Start index, End index, and Count do not describe the same range.";
                return false;
            }

            if (startIndex >= sampleCount)
            {
                message = "Start index is outside the selected channel sample range.";
                return false;
            }

            if (endIndex >= sampleCount)
            {
                message = "End index exceeds the selected channel sample range.";
                return false;
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Maps the helper's TDMS type names to the .NET type names used in the loaded metadata.
        /// Unknown names are returned unchanged, so names such as "DaqMxRawData" compare directly.
        /// </summary>
        private static string ConvertPythonSliceDataTypeToSystemTypeName(string tdmsDataType)
        {
            return tdmsDataType switch
            {
                "DoubleFloat" => "System.Double",
                "SingleFloat" => "System.Single",
                "Int8" => "System.SByte",
                "Int16" => "System.Int16",
                "Int32" => "System.Int32",
                "Int64" => "System.Int64",
                "Uint8" => "System.Byte",
                "Uint16" => "System.UInt16",
                "Uint32" => "System.UInt32",
                "Uint64" => "System.UInt64",
                "Boolean" => "System.Boolean",
                "String" => "System.String",
                _ => tdmsDataType
            };
        }

        /// <summary>
        /// Data types the preview helper is asked to draw; every one of them is also in the CSV
        /// list below.
        /// </summary>
        private static bool IsPythonQuickPreviewDataTypeSupported(string dataType)
        {
            return dataType is
                "System.Double" or
                "System.Single" or
                "System.UInt16" or
                "System.UInt32" or
                "System.UInt64" or
                "DoubleFloatWithUnit" or
                "SingleFloatWithUnit" or
                "System.SByte" or
                "System.Int16" or
                "System.Int32" or
                "System.Int64" or
                "DaqMxRawData" or
                "System.Byte" or
                "System.Boolean";
        }

        /// <summary>
        /// Data types the CSV export accepts: the preview types plus strings, timestamps and
        /// complex values.
        /// </summary>
        private static bool IsPythonCsvDataTypeSupported(string dataType)
        {
            return dataType is
                "System.Double" or
                "System.Single" or
                "System.UInt16" or
                "System.UInt32" or
                "System.UInt64" or
                "System.String" or
                "DoubleFloatWithUnit" or
                "SingleFloatWithUnit" or
                "System.SByte" or
                "System.Int16" or
                "System.Int32" or
                "System.Int64" or
                "DaqMxRawData" or
                "System.Byte" or
                "System.Boolean" or
                "TimeStamp" or
                "ComplexSingleFloat" or
                "ComplexDoubleFloat";
        }

        /// <summary>
        /// Writes the whole-file metadata JSON from the in-memory tree, not from a new read. The
        /// file identity is checked before the save dialog and again after it, because the file may
        /// change while the dialog is open. The write runs on the UI thread, and any failure
        /// becomes a message box.
        /// </summary>
        private void WriteFileMetadataJson()
        {
            if (_loadedTdmsInfo is null)
            {
                MessageBox.Show(
                    "Please load a TDMS file first.",
                    "No TDMS File",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            TdmsFileInfo tdmsFileInfo = _loadedTdmsInfo;

            if (!IsLoadedSourceFileUnchanged())
            {
                _pythonQuickPreviewCache.Clear();
                MessageBox.Show(
                    "The source TDMS file has changed since it was loaded.\r\n\r\nPlease reload the TDMS file before continuing.",
                    "TDMS File Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!TrySelectFileMetadataJsonOutputPath(tdmsFileInfo, out string metadataOutputPath))
            {
                return;
            }

            if (!IsLoadedSourceFileUnchanged())
            {
                _pythonQuickPreviewCache.Clear();
                MessageBox.Show(
                    "The source TDMS file has changed since it was loaded.\r\n\r\nPlease reload the TDMS file before continuing.",
                    "TDMS File Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                TdmsFileMetadataJsonExporter exporter =
                    new();

                TdmsFileMetadataJsonWriteResult metadataResult =
                    exporter.Write(
                        metadataOutputPath,
                        tdmsFileInfo);

                ShowFileMetadataJsonWriteResult(
                    tdmsFileInfo,
                    metadataResult);

                MessageBox.Show(
                    "File metadata exported successfully.\n\n" +
                    "Metadata JSON:\n" +
                    metadataResult.OutputPath + "\n\n" +
                    $"File size: {metadataResult.FileSizeBytes:N0} bytes",
                    "File Metadata Export Complete",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "File Metadata Export Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports the selected range. The request is validated, the file identity is checked
        /// around the save dialog, and the Python runtime is resolved before the form turns busy.
        /// The helper then writes the CSV with progress and cancellation while a callback checks
        /// its result against the loaded metadata. Afterwards the metadata JSON is written next to
        /// the CSV. Cancel, helper errors, other errors and the case of a written CSV with a failed
        /// JSON each get their own status and message. The finally block leaves the busy state,
        /// then closes the form or reloads the preview.
        /// </summary>
        private async Task WriteSelectedRawSliceCsvAsync()
        {
            if (!TryCreateRawSliceRequest(out TdmsRawDataSliceRequest? request) || request is null)
            {
                return;
            }

            if (!IsLoadedSourceFileUnchanged())
            {
                _pythonQuickPreviewCache.Clear();
                MessageBox.Show(
                    "The source TDMS file has changed since it was loaded.\r\n\r\nPlease reload the TDMS file before continuing.",
                    "TDMS File Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The row-limit question comes before the save dialog, so declining it skips choosing
            // a file.
            if (!ConfirmCsvOutputWhenExceedingExcelRowLimit(request))
            {
                return;
            }

            if (!TrySelectRawSliceCsvOutputPath(request, out string outputPath))
            {
                return;
            }

            if (!IsLoadedSourceFileUnchanged())
            {
                _pythonQuickPreviewCache.Clear();
                MessageBox.Show(
                    "The source TDMS file has changed since it was loaded.\r\n\r\nPlease reload the TDMS file before continuing.",
                    "TDMS File Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_loadedTdmsInfo is null)
            {
                MessageBox.Show(
                    "Loaded TDMS metadata was not found. Please reload the TDMS file.",
                    "TDMS Metadata Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            TdmsFileInfo tdmsFileInfo = _loadedTdmsInfo;
            // The note is read before the long await and written into the metadata JSON with the
            // result.
            string userNote = txtUserNote.Text;

            TdmsChannelInfo channelInfo = FindLoadedChannelInfo(
                tdmsFileInfo,
                request.GroupName,
                request.ChannelName);

            // When no valid time axis can be built from the channel's waveform properties,
            // timeAxis stays null and the CSV is expected to report the time-axis kind "none".
            TdmsWaveformTimeAxis.TryCreate(channelInfo, out TdmsWaveformTimeAxis? timeAxis);

            string diagnosticFailureStage = "runtime-resolution";
            string pythonExePath;
            // Only a missing runtime is caught here, and it is reported before the form turns
            // busy, so no progress state has to be undone.
            try
            {
                pythonExePath = PythonRuntimeLocator.ResolvePythonExecutablePath();
            }
            catch (FileNotFoundException exception)
            {
                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    TdmsDiagnosticLastOperationBuilder.CreateWriteCsvFailed(
                        request,
                        Path.GetFileName(outputPath));

                string message = exception.Message;
                if (TrySaveAutomaticDiagnosticReport(
                    exception,
                    diagnosticFailureStage,
                    diagnosticOperation,
                    out string? diagnosticReportPath,
                    out string? diagnosticSaveErrorMessage) &&
                    !string.IsNullOrWhiteSpace(diagnosticReportPath))
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report saved:" + Environment.NewLine + diagnosticReportPath;
                }
                else
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report could not be saved.";
                    if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                    {
                        message += Environment.NewLine + diagnosticSaveErrorMessage;
                    }
                }

                MessageBox.Show(
                    this,
                    message,
                    "Bundled Python Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            diagnosticFailureStage = "backend-processing";
            string helperScriptPath = Path.Combine(
                AppContext.BaseDirectory,
                "PythonHelper",
                "tdms_helper.py");

            SetPythonCsvWriteBusyState(true);
            _pythonCsvWriteCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _pythonCsvWriteCancellationTokenSource.Token;
            BeginPythonCsvWriteProgress(request.Count);
            // Progress is created on the UI thread, so its callbacks run there and may update
            // controls directly.
            var progress = new Progress<PythonWriteCsvProgress>(UpdatePythonCsvWriteProgress);
            // Stops any preview helper so it does not run beside the export; a preview stopped
            // while loading is loaded again once the export ends.
            bool reloadQuickPreview = _pythonQuickPreviewBusyCount > 0;
            CancelPythonQuickPreview();
            // The plot is disabled while busy, so a drag begun before the export would never
            // receive its mouse-up; the flag is dropped now.
            _isSelectingQuickPreviewRange = false;
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool backendSucceeded = false;
            string? metadataOutputPath = null;

            txtDetails.Text =
                "CSV Export" + Environment.NewLine +
                Environment.NewLine +
                "Backend: Python / npTDMS" + Environment.NewLine +
                "Running...";

            try
            {
                PythonWriteCsvRunResult pythonResult =
                    await _pythonWriteCsvHelperClient.WriteCsvAsync(
                        pythonExePath,
                        helperScriptPath,
                        request.FilePath,
                        request.GroupName,
                        request.ChannelName,
                        request.StartIndex,
                        request.Count,
                        outputPath,
                        cancellationToken,
                        validateBeforeCommit: csv =>
                        {
                            // Runs when the helper client calls it with its result: it checks the
                            // file's size and write time against the loaded summary, then the data
                            // type, sample count and time axis. A throw here makes the export fail
                            // with the stage set to result-validation.
                            diagnosticFailureStage = "result-validation";
                            if (_loadedPythonMetadataSummary is null ||
                                csv.FileSizeBytes != _loadedPythonMetadataSummary.FileSizeBytes ||
                                csv.LastWriteTimeUtc != _loadedPythonMetadataSummary.LastWriteTimeUtc)
                            {
                                throw new InvalidOperationException(
                                    "The source TDMS file changed while CSV output was running." + Environment.NewLine + Environment.NewLine +
                                    "Please reload the TDMS file before continuing.");
                            }

                            ValidatePythonCsvResultAgainstLoadedMetadata(
                                csv,
                                channelInfo,
                                timeAxis);
                        },
                        progress: progress);
                _lastDiagnosticOperation = TdmsDiagnosticLastOperationBuilder.CreateWriteCsvSucceeded(
                    pythonResult.Csv);
                // From here on the CSV exists; a later failure is treated as a partial success in
                // the general catch block.
                backendSucceeded = true;

                TdmsRawDataSliceCsvWriteResult csvWriteResult =
                    ConvertPythonCsvWriteResult(pythonResult.Csv);

                // A failure while writing the metadata JSON is recognized later by this stage
                // value.
                diagnosticFailureStage = "artifact-write";
                metadataOutputPath =
                    TdmsRawDataSliceMetadataJsonExporter.CreateMetadataOutputPath(
                        csvWriteResult.OutputPath);

                TdmsRawDataSliceMetadataJsonWriteResult metadataJsonWriteResult =
                    new TdmsRawDataSliceMetadataJsonExporter().WriteForCsv(
                        metadataOutputPath,
                        tdmsFileInfo,
                        request,
                        csvWriteResult,
                        userNote);

                diagnosticFailureStage = "unknown";
                stopwatch.Stop();

                ShowPythonRawDataSliceCsvWriteResult(
                    request,
                    pythonResult,
                    csvWriteResult,
                    metadataJsonWriteResult,
                    stopwatch.Elapsed,
                    timeAxis);
                EndPythonCsvWriteProgress("CSV export complete.");

                // While a close is pending no dialog is shown, so the posted close is not held up
                // by a modal box.
                if (!_closeRequestedDuringPythonCsvWrite)
                {
                    MessageBox.Show(
                        "CSV export completed." + Environment.NewLine + Environment.NewLine +
                        "CSV:" + Environment.NewLine + csvWriteResult.OutputPath + Environment.NewLine + Environment.NewLine +
                        "Metadata JSON:" + Environment.NewLine + metadataJsonWriteResult.OutputPath + Environment.NewLine + Environment.NewLine +
                        $"Rows written: {csvWriteResult.WrittenRowCount:N0}",
                        "CSV Export Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                _lastDiagnosticOperation = TdmsDiagnosticLastOperationBuilder.CreateWriteCsvCanceled(
                    request,
                    Path.GetFileName(outputPath));
                stopwatch.Stop();
                EndPythonCsvWriteProgress("CSV export cancelled.");
                txtDetails.Text =
                    "CSV Export" + Environment.NewLine +
                    Environment.NewLine +
                    "Backend: Python / npTDMS" + Environment.NewLine +
                    "Cancelled.";
            }
            catch (PythonHelperException exception)
            {
                stopwatch.Stop();
                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    TdmsDiagnosticLastOperationBuilder.CreateWriteCsvFailed(
                        request,
                        Path.GetFileName(outputPath));
                _lastDiagnosticOperation = diagnosticOperation;

                // Error codes in IsWriteCsvResultValidationErrorCode describe a result that failed
                // checks, so they are reported as result-validation whatever stage the form had
                // reached.
                string diagnosticStage =
                    IsWriteCsvResultValidationErrorCode(exception.ErrorCode)
                        ? "result-validation"
                        : diagnosticFailureStage;
                string message = exception.Message;
                if (TrySaveAutomaticDiagnosticReport(
                    exception,
                    diagnosticStage,
                    diagnosticOperation,
                    out string? diagnosticReportPath,
                    out string? diagnosticSaveErrorMessage) &&
                    !string.IsNullOrWhiteSpace(diagnosticReportPath))
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report saved:" + Environment.NewLine + diagnosticReportPath;
                }
                else
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report could not be saved.";
                    if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                    {
                        message += Environment.NewLine + diagnosticSaveErrorMessage;
                    }
                }

                ShowPythonRawDataSliceCsvWriteError(
                    pythonExePath,
                    helperScriptPath,
                    exception);
                EndPythonCsvWriteProgress("CSV export failed.");

                if (!_closeRequestedDuringPythonCsvWrite)
                {
                    MessageBox.Show(
                        message,
                        "CSV Export Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                // After a backend success the stored success record is reported, so the report
                // shows that the CSV itself was written.
                TdmsDiagnosticLastOperationInfo diagnosticOperation =
                    backendSucceeded && _lastDiagnosticOperation is not null
                        ? _lastDiagnosticOperation
                        : TdmsDiagnosticLastOperationBuilder.CreateWriteCsvFailed(
                            request,
                            Path.GetFileName(outputPath));
                string message = exception.Message;

                if (TrySaveAutomaticDiagnosticReport(
                    exception,
                    diagnosticFailureStage,
                    diagnosticOperation,
                    out string? diagnosticReportPath,
                    out string? diagnosticSaveErrorMessage) &&
                    !string.IsNullOrWhiteSpace(diagnosticReportPath))
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report saved:" + Environment.NewLine + diagnosticReportPath;
                }
                else
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Diagnostic report could not be saved.";
                    if (!string.IsNullOrWhiteSpace(diagnosticSaveErrorMessage))
                    {
                        message += Environment.NewLine + diagnosticSaveErrorMessage;
                    }
                }

                // The CSV was written but the metadata JSON failed; this is shown as a warning
                // that names both paths rather than as a plain error.
                if (backendSucceeded &&
                    string.Equals(diagnosticFailureStage, "artifact-write", StringComparison.Ordinal))
                {
                    txtDetails.Text =
                        "CSV Export" + Environment.NewLine +
                        Environment.NewLine +
                        "Backend: Python / npTDMS" + Environment.NewLine +
                        "CSV: completed" + Environment.NewLine +
                        "CSV File: " + outputPath + Environment.NewLine +
                        "Metadata JSON: failed" + Environment.NewLine +
                        (!string.IsNullOrWhiteSpace(metadataOutputPath)
                            ? "Metadata JSON File: " + metadataOutputPath + Environment.NewLine
                            : string.Empty) +
                        "ExceptionType: " + exception.GetType().FullName + Environment.NewLine +
                        "Message: " + exception.Message;
                    EndPythonCsvWriteProgress("CSV complete; metadata JSON failed.");

                    if (!_closeRequestedDuringPythonCsvWrite)
                    {
                        MessageBox.Show(
                            "CSV export completed, but the metadata JSON could not be written." + Environment.NewLine + Environment.NewLine +
                            "CSV:" + Environment.NewLine + outputPath + Environment.NewLine + Environment.NewLine +
                            (!string.IsNullOrWhiteSpace(metadataOutputPath)
                                ? "Metadata JSON:" + Environment.NewLine + metadataOutputPath + Environment.NewLine + Environment.NewLine
                                : string.Empty) +
                            "Metadata JSON error:" + Environment.NewLine + message,
                            "CSV Export / Metadata JSON Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    txtDetails.Text =
                        "CSV Export Error" + Environment.NewLine +
                        Environment.NewLine +
                        "Backend: Python / npTDMS" + Environment.NewLine +
                        "ExceptionType: " + exception.GetType().FullName + Environment.NewLine +
                        "Message: " + exception.Message + Environment.NewLine +
                        "PythonExe: " + pythonExePath + Environment.NewLine +
                        "HelperScript: " + helperScriptPath;
                    EndPythonCsvWriteProgress("CSV export failed.");

                    if (!_closeRequestedDuringPythonCsvWrite)
                    {
                        MessageBox.Show(
                            message,
                            "CSV Export Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
            finally
            {
                // The token source is disposed and cleared before the busy state ends, so Cancel
                // and FormClosing cannot reach a disposed source.
                _pythonCsvWriteCancellationTokenSource?.Dispose();
                _pythonCsvWriteCancellationTokenSource = null;
                SetPythonCsvWriteBusyState(false);

                if (_closeRequestedDuringPythonCsvWrite)
                {
                    _closeRequestedDuringPythonCsvWrite = false;
                    // Close is posted rather than called, so it runs after this handler has
                    // returned; by then the busy flag is off and MainForm_FormClosing lets the
                    // form close.
                    BeginInvoke(new Action(Close));
                }
                else if (reloadQuickPreview)
                {
                    // The export's outcome stays in the details once the preview has loaded.
                    string exportDetails = txtDetails.Text;
                    await ShowPythonQuickPreviewAsync(channelInfo);
                    // The tree was disabled during the export, but the saved text is put back only
                    // if the same channel object is still selected, because otherwise the details
                    // box belongs to another node.
                    if (ReferenceEquals(treeTdms.SelectedNode?.Tag, channelInfo))
                    {
                        txtDetails.Text = exportDetails;
                    }
                }
            }
        }

        /// <summary>
        /// Helper error codes that mark a result rejected by checks rather than a processing
        /// failure; the export reports them under the result-validation stage.
        /// </summary>
        private static bool IsWriteCsvResultValidationErrorCode(string errorCode)
        {
            return errorCode is
                "REQUEST_ID_MISMATCH" or
                "GROUP_NAME_MISMATCH" or
                "CSV_FORMAT_MISMATCH" or
                "PROTOCOL_VERSION_MISMATCH" or
                "HELPER_BUILD_ID_NOT_FOUND" or
                "LAST_WRITE_TIME_NOT_FOUND" or
                "OUTPUT_FILE_NAME_MISMATCH" or
                "OUTPUT_FILE_SIZE_MISMATCH" or
                "COMMAND_MISMATCH" or
                "UNKNOWN_EVENT" or
                "CSV_SCHEMA_VERSION_MISMATCH" or
                "CSV_DATA_TYPE_PAIR_MISMATCH" or
                "UNEXPECTED_TIME_AXIS_VALUES" or
                "RESULT_DATA_NOT_FOUND" or
                "CHANNEL_NAME_MISMATCH" or
                "CSV_ENCODING_MISMATCH" or
                "FILE_NAME_MISMATCH" or
                "END_INDEX_MISMATCH" or
                "INVALID_CHUNK_SIZE" or
                "INVALID_FILE_SIZE" or
                "INVALID_SAMPLE_COUNT" or
                "START_INDEX_MISMATCH" or
                "CHUNK_COUNT_MISMATCH" or
                "INVALID_WF_INCREMENT" or
                "OUTPUT_PATH_MISMATCH" or
                "REQUESTED_COUNT_MISMATCH" or
                "CSV_LINE_ENDING_MISMATCH" or
                "PYTHON_VERSION_NOT_FOUND" or
                "NPTDMS_VERSION_NOT_FOUND" or
                "WRITTEN_ROW_COUNT_MISMATCH" or
                "RESULT_RANGE_OUT_OF_BOUNDS" or
                "UNSUPPORTED_TIME_AXIS_KIND" or
                "INVALID_ABSOLUTE_TIMESTAMP" or
                "INVALID_WF_START_OFFSET" or
                "UNEXPECTED_ABSOLUTE_TIMESTAMP" or
                "INVALID_OUTPUT_PATH_RESPONSE" or
                "TEMPORARY_OUTPUT_FILE_NOT_FOUND";
        }

        /// <summary>
        /// Builds an export request from the selected channel and the range boxes. It stops with an
        /// information box at the first problem: no channel, unsupported data type, missing file,
        /// unparsable range, or a range outside the channel. The end box is refreshed from the
        /// parsed values before validation.
        /// </summary>
        private bool TryCreateRawSliceRequest(out TdmsRawDataSliceRequest? request)
        {
            request = null;

            if (!TryGetSelectedChannel(out TdmsChannelInfo? channel) || channel is null)
            {
                MessageBox.Show(
                    "Please select a channel.",
                    "No Channel Selected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            if (!IsPythonCsvDataTypeSupported(channel.DataType))
            {
                MessageBox.Show(
                    "CSV export does not support the selected DataType yet.\r\n\r\nDataType: " + channel.DataType,
                    "CSV Export Not Supported",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            string? filePath = _loadedFilePath;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show(
                    "Please select a valid TDMS file.",
                    "No File",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            if (!TryGetRawSliceRangeValuesFromControls(
                out long startIndex,
                out long endIndex,
                out int count))
            {
                MessageBox.Show(
                    "Start index or Count is invalid.",
                    "Invalid Export Range",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            SetEndIndexDisplay(endIndex);

            if (!ValidateRawSliceRange(channel, startIndex, endIndex, count, out string message))
            {
                MessageBox.Show(
                    message,
                    "Invalid Export Range",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            request = new TdmsRawDataSliceRequest
            {
                FilePath = filePath,
                GroupName = channel.GroupName,
                ChannelName = channel.Name,
                StartIndex = startIndex,
                Count = count
            };

            return true;
        }

        /// <summary>
        /// Returns true without asking for counts up to 1,048,575; 1,048,576 rows or more need a
        /// Yes, because all of them and the header row do not fit on one worksheet.
        /// </summary>
        private bool ConfirmCsvOutputWhenExceedingExcelRowLimit(TdmsRawDataSliceRequest request)
        {
            if (request.Count <= ExcelMaxVisibleCsvDataRowCount)
            {
                return true;
            }

            DialogResult result = MessageBox.Show(
                "This CSV may exceed Excel's row limit.\n\n" +
                $"Excel maximum rows per worksheet: {ExcelMaxWorksheetRowCount:N0}\n" +
                $"CSV header rows: {RawSliceCsvHeaderRowCount:N0}\n" +
                $"Maximum data rows visible in Excel: {ExcelMaxVisibleCsvDataRowCount:N0}\n\n" +
                $"Data rows to export: {request.Count:N0}\n\n" +
                "The CSV file can still be created, but Excel will not be able to display all rows.\n" +
                "Do you want to continue exporting the CSV?",
                "Excel Row Limit Warning",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            return result == DialogResult.Yes;
        }


        /// <summary>
        /// Shows the save dialog for the whole-file metadata JSON, with a default name from the
        /// exporter. It starts in the saved output folder when that exists, otherwise beside the
        /// default path, and saves the chosen folder as the new output folder on OK.
        /// </summary>
        private bool TrySelectFileMetadataJsonOutputPath(
            TdmsFileInfo tdmsFileInfo,
            out string outputPath)
        {
            outputPath = "";

            using SaveFileDialog saveFileDialog = new();
            saveFileDialog.Title = "Save File Metadata JSON";
            saveFileDialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = "json";

            string defaultPath =
                TdmsFileMetadataJsonExporter.CreateMetadataOutputPath(
                    tdmsFileInfo.FilePath);

            saveFileDialog.FileName = Path.GetFileName(defaultPath);
            if (!string.IsNullOrWhiteSpace(_userFolderSettings.OutputDirectoryPath) &&
                Directory.Exists(_userFolderSettings.OutputDirectoryPath))
            {
                saveFileDialog.InitialDirectory = _userFolderSettings.OutputDirectoryPath;
            }
            else
            {
                string? directory = Path.GetDirectoryName(defaultPath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                {
                    saveFileDialog.InitialDirectory = directory;
                }
            }

            if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            string? selectedDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
            if (!string.IsNullOrWhiteSpace(selectedDirectory))
            {
                _userFolderSettings.OutputDirectoryPath = selectedDirectory;
                TdmsUserFolderSettingsStore.Save(_userFolderSettings);
            }

            outputPath = saveFileDialog.FileName;
            return true;
        }

        /// <summary>
        /// Shows the save dialog for the CSV. The default name joins source name, group, channel,
        /// start and count with underscores; for example "run1.tdms", group "G1", channel "A/B",
        /// start 100 and count 50 give "run1_G1_A_B_100_50.csv". The folder rules match the
        /// metadata JSON dialog.
        /// </summary>
        private bool TrySelectRawSliceCsvOutputPath(
            TdmsRawDataSliceRequest request,
            out string outputPath)
        {
            outputPath = "";

            using SaveFileDialog saveFileDialog = new();
            saveFileDialog.Title = "Export CSV";
            saveFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = "csv";

            string sourceFileName = MakeSafeFileNamePart(
                Path.GetFileNameWithoutExtension(request.FilePath));
            string groupName = MakeSafeFileNamePart(request.GroupName);
            string channelName = MakeSafeFileNamePart(request.ChannelName);

            saveFileDialog.FileName =
                $"{sourceFileName}_{groupName}_{channelName}_{request.StartIndex}_{request.Count}.csv";
            if (!string.IsNullOrWhiteSpace(_userFolderSettings.OutputDirectoryPath) &&
                Directory.Exists(_userFolderSettings.OutputDirectoryPath))
            {
                saveFileDialog.InitialDirectory = _userFolderSettings.OutputDirectoryPath;
            }
            else
            {
                string? directory = Path.GetDirectoryName(request.FilePath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                {
                    saveFileDialog.InitialDirectory = directory;
                }
            }

            if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            string? selectedDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
            if (!string.IsNullOrWhiteSpace(selectedDirectory))
            {
                _userFolderSettings.OutputDirectoryPath = selectedDirectory;
                TdmsUserFolderSettingsStore.Save(_userFolderSettings);
            }

            outputPath = saveFileDialog.FileName;
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when the helper's CSV result disagrees with the loaded
        /// metadata on data type, sample count or time-axis kind. When a time axis exists, its
        /// increment and start offset must also be exactly equal to the values written into the
        /// metadata JSON.
        /// </summary>
        private static void ValidatePythonCsvResultAgainstLoadedMetadata(
            PythonWriteCsvResult csv,
            TdmsChannelInfo channelInfo,
            TdmsWaveformTimeAxis? timeAxis)
        {
            string csvDataType = ConvertPythonSliceDataTypeToSystemTypeName(csv.TdmsDataType);
            if (!string.Equals(csvDataType, channelInfo.DataType, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The CSV data type does not match the loaded metadata." + Environment.NewLine + Environment.NewLine +
                    "Metadata: " + channelInfo.DataType + Environment.NewLine +
                    "CSV: " + csvDataType);
            }

            if (csv.SampleCount != channelInfo.SampleCount)
            {
                throw new InvalidOperationException(
                    "The CSV sample count does not match the loaded metadata." + Environment.NewLine + Environment.NewLine +
                    $"Metadata: {channelInfo.SampleCount:N0}" + Environment.NewLine +
                    $"CSV: {csv.SampleCount:N0}");
            }

            string expectedTimeAxisKind = timeAxis?.TimeAxisKind ?? "none";
            if (!string.Equals(csv.TimeAxisKind, expectedTimeAxisKind, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The time-axis type differs between the CSV result and metadata JSON." + Environment.NewLine + Environment.NewLine +
                    "Python: " + csv.TimeAxisKind + Environment.NewLine +
                    "Metadata: " + expectedTimeAxisKind);
            }

            if (timeAxis is null)
            {
                return;
            }

            if (csv.WfIncrement != timeAxis.IncrementSeconds ||
                csv.WfStartOffset != timeAxis.StartOffsetSeconds)
            {
                throw new InvalidOperationException(
                    "The time-axis values differ between the CSV result and metadata JSON." + Environment.NewLine + Environment.NewLine +
                    $"Python wf_increment: {csv.WfIncrement}" + Environment.NewLine +
                    $"Metadata wf_increment: {timeAxis.IncrementSeconds}" + Environment.NewLine +
                    $"Python wf_start_offset: {csv.WfStartOffset}" + Environment.NewLine +
                    $"Metadata wf_start_offset: {timeAxis.StartOffsetSeconds}");
            }
        }

        /// <summary>
        /// Copies the helper's result fields into the result type the metadata JSON exporter takes.
        /// </summary>
        private static TdmsRawDataSliceCsvWriteResult ConvertPythonCsvWriteResult(
            PythonWriteCsvResult csv)
        {
            return new TdmsRawDataSliceCsvWriteResult
            {
                OutputPath = csv.OutputPath,
                WrittenRowCount = csv.WrittenRowCount,
                FileSizeBytes = csv.OutputFileSizeBytes,
                CsvFormat = csv.CsvFormat,
                TimeAxisKind = csv.TimeAxisKind,
                StartTimestampUtc = csv.StartTimestampUtc,
                EndTimestampUtc = csv.EndTimestampUtc
            };
        }

        /// <summary>
        /// Returns the first channel with an ordinal match on group name and then channel name,
        /// searching later groups of the same name too; it throws when no channel matches.
        /// </summary>
        private static TdmsChannelInfo FindLoadedChannelInfo(
            TdmsFileInfo tdmsFileInfo,
            string groupName,
            string channelName)
        {
            foreach (TdmsGroupInfo group in tdmsFileInfo.Groups)
            {
                if (group.Name != groupName)
                {
                    continue;
                }

                foreach (TdmsChannelInfo channel in group.Channels)
                {
                    if (channel.Name == channelName)
                    {
                        return channel;
                    }
                }
            }

            throw new InvalidOperationException(
                "The selected channel was not found in loaded TDMS metadata. " +
                "Group: " + groupName + ", Channel: " + channelName);
        }
        /// <summary>
        /// Makes a name usable inside a file name: a blank value becomes "unnamed" and each
        /// character the platform forbids in file names becomes '_', so the length is unchanged.
        /// </summary>
        private static string MakeSafeFileNamePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unnamed";
            }

            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            StringBuilder builder = new(value.Length);

            foreach (char character in value)
            {
                if (Array.IndexOf(invalidCharacters, character) >= 0)
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }
        /// <summary>
        /// Summarizes a metadata JSON export in the details box, with the channel count summed over
        /// all groups.
        /// </summary>
        private void ShowFileMetadataJsonWriteResult(
            TdmsFileInfo tdmsFileInfo,
            TdmsFileMetadataJsonWriteResult writeResult)
        {
            StringBuilder builder = new();

            builder.AppendLine("File Metadata JSON Write");
            builder.AppendLine();
            builder.AppendLine($"SourceFile: {tdmsFileInfo.FilePath}");
            builder.AppendLine($"MetadataJson: {writeResult.OutputPath}");
            builder.AppendLine();
            builder.AppendLine($"GroupCount: {tdmsFileInfo.Groups.Count}");

            int channelCount = 0;
            foreach (TdmsGroupInfo group in tdmsFileInfo.Groups)
            {
                channelCount += group.Channels.Count;
            }

            builder.AppendLine($"ChannelCount: {channelCount}");
            builder.AppendLine($"MetadataJsonFileSizeBytes: {writeResult.FileSizeBytes:N0}");

            txtDetails.Text = builder.ToString();
        }

        /// <summary>
        /// Fills the details box after a successful export with the request, helper type
        /// information, chunking, row and byte counts, timings, CSV format, time axis and helper
        /// versions. Slice timestamps are listed only when the waveform has an absolute start time,
        /// and helper stderr is appended when present.
        /// </summary>
        private void ShowPythonRawDataSliceCsvWriteResult(
            TdmsRawDataSliceRequest request,
            PythonWriteCsvRunResult pythonResult,
            TdmsRawDataSliceCsvWriteResult csvWriteResult,
            TdmsRawDataSliceMetadataJsonWriteResult metadataJsonWriteResult,
            TimeSpan totalElapsed,
            TdmsWaveformTimeAxis? timeAxis)
        {
            PythonWriteCsvResult csv = pythonResult.Csv;
            StringBuilder builder = new();

            builder.AppendLine("CSV Export");
            builder.AppendLine();
            builder.AppendLine("Backend: Python / npTDMS");
            builder.AppendLine($"SourceFile: {request.FilePath}");
            builder.AppendLine($"OutputFile: {csvWriteResult.OutputPath}");
            builder.AppendLine($"MetadataJson: {metadataJsonWriteResult.OutputPath}");
            builder.AppendLine();
            builder.AppendLine($"Group: {request.GroupName}");
            builder.AppendLine($"Channel: {request.ChannelName}");
            builder.AppendLine($"DataType: {ConvertPythonSliceDataTypeToSystemTypeName(csv.TdmsDataType)}");
            builder.AppendLine($"ChannelNumpyDataType: {csv.ChannelNumpyDataType}");
            builder.AppendLine($"ValueNumpyDataType: {csv.ValueNumpyDataType}");
            builder.AppendLine($"ScalingState: {csv.ScalingState}");
            if (!string.IsNullOrWhiteSpace(csv.ScalingSource))
            {
                builder.AppendLine($"ScalingSource: {csv.ScalingSource}");
            }
            if (csv.ScaleTypes.Count > 0)
            {
                builder.AppendLine($"ScaleTypes: {string.Join(", ", csv.ScaleTypes)}");
            }
            builder.AppendLine($"SampleCount: {csv.SampleCount:N0}");
            builder.AppendLine();
            builder.AppendLine($"StartIndex: {request.StartIndex:N0}");
            builder.AppendLine($"RequestedCount: {request.Count:N0}");
            builder.AppendLine($"ChunkSize: {csv.ChunkSize:N0}");
            builder.AppendLine($"ChunkCount: {csv.ChunkCount:N0}");
            builder.AppendLine($"WrittenRowCount: {csvWriteResult.WrittenRowCount:N0}");
            builder.AppendLine($"CsvFileSizeBytes: {csvWriteResult.FileSizeBytes:N0}");
            builder.AppendLine($"MetadataJsonFileSizeBytes: {metadataJsonWriteResult.FileSizeBytes:N0}");
            builder.AppendLine();
            builder.AppendLine("Performance:");
            builder.AppendLine($"  PreparationTime: {csv.PreparationElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  TdmsReadTime: {csv.ReadElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  CsvFormatWriteTime: {csv.FormatWriteElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  FlushTime: {csv.FlushElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  FsyncTime: {csv.FsyncElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  PythonWriteTime: {csv.WriteElapsedMilliseconds:0.###} ms");
            builder.AppendLine($"  TotalTime: {totalElapsed.TotalMilliseconds:0.###} ms");
            builder.AppendLine();
            builder.AppendLine("CSV:");
            builder.AppendLine($"  Format: {csv.CsvFormat}");
            builder.AppendLine($"  Encoding: {csv.Encoding}");
            builder.AppendLine($"  LineEnding: {csv.LineEnding}");
            builder.AppendLine();
            builder.AppendLine("Time Axis:");
            if (timeAxis is null)
            {
                builder.AppendLine("  Not included");
                builder.AppendLine("  Reason: wf_increment property was not found or was invalid.");
            }
            else
            {
                builder.AppendLine("  Source: Waveform Properties");
                builder.AppendLine($"  Kind: {timeAxis.TimeAxisKind}");
                builder.AppendLine($"  CSV Column: {timeAxis.CsvColumnName}");
                builder.AppendLine($"  wf_increment: {timeAxis.IncrementSeconds}");
                builder.AppendLine($"  wf_start_offset: {timeAxis.StartOffsetSeconds}");
                if (timeAxis.StartTimeUtc is DateTime waveformStartTimeUtc)
                {
                    builder.AppendLine($"  WaveformStartTimeUtc: {TdmsWaveformTimeAxis.FormatTimestampUtc(waveformStartTimeUtc)}");
                    if (!string.IsNullOrWhiteSpace(csv.StartTimestampUtc))
                    {
                        builder.AppendLine($"  SliceStartTimeUtc: {csv.StartTimestampUtc}");
                    }
                    if (!string.IsNullOrWhiteSpace(csv.EndTimestampUtc))
                    {
                        builder.AppendLine($"  SliceEndTimeUtc: {csv.EndTimestampUtc}");
                    }
                }
            }
            builder.AppendLine();
            builder.AppendLine("Python Helper:");
            builder.AppendLine($"  CsvSchemaVersion: {csv.CsvSchemaVersion}");
            builder.AppendLine($"  HelperBuildId: {csv.HelperBuildId}");
            builder.AppendLine($"  PythonVersion: {csv.PythonVersion}");
            builder.AppendLine($"  NpTdmsVersion: {csv.NpTdmsVersion}");
            builder.AppendLine($"  ExitCode: {pythonResult.ExitCode}");

            if (!string.IsNullOrWhiteSpace(pythonResult.StandardError))
            {
                builder.AppendLine();
                builder.AppendLine("stderr:");
                builder.AppendLine(pythonResult.StandardError.TrimEnd());
            }

            txtDetails.Text = builder.ToString();
        }

        /// <summary>
        /// Fills the details box after a helper error with its code, message, exit code, the paths
        /// used and any stderr.
        /// </summary>
        private void ShowPythonRawDataSliceCsvWriteError(
            string pythonExePath,
            string helperScriptPath,
            PythonHelperException exception)
        {
            StringBuilder builder = new();

            builder.AppendLine("CSV Export Error");
            builder.AppendLine();
            builder.AppendLine("Backend: Python / npTDMS");
            builder.AppendLine($"ErrorCode: {exception.ErrorCode}");
            builder.AppendLine($"Message: {exception.Message}");
            builder.AppendLine($"ExitCode: {exception.ExitCode}");
            builder.AppendLine($"PythonExe: {pythonExePath}");
            builder.AppendLine($"HelperScript: {helperScriptPath}");

            if (!string.IsNullOrWhiteSpace(exception.StandardError))
            {
                builder.AppendLine();
                builder.AppendLine("stderr:");
                builder.AppendLine(exception.StandardError.TrimEnd());
            }

            txtDetails.Text = builder.ToString();
        }
        /// <summary>
        /// Intercepts only user closes during an export. The close is cancelled and remembered; the
        /// export's finally block closes the form later. A pending cancel or a finalizing export
        /// just updates the status, and otherwise the export is cancelled now.
        /// </summary>
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing || !_isPythonCsvWriteRunning)
            {
                return;
            }

            e.Cancel = true;
            _closeRequestedDuringPythonCsvWrite = true;

            if (_pythonCsvWriteCancellationTokenSource is null)
            {
                return;
            }

            if (_pythonCsvWriteCancellationTokenSource.IsCancellationRequested)
            {
                btnCancel.Enabled = false;
                tslStatus.Text = "Cancelling...";
                return;
            }

            // All rows are already written, so the export is left to finish rather than cancelled
            // at the last step.
            if (_isPythonCsvWriteFinalizing)
            {
                btnCancel.Enabled = false;
                tslStatus.Text = "Finalizing export...";
                return;
            }

            btnCancel.Enabled = false;
            tslStatus.Text = "Cancelling...";
            _pythonCsvWriteCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Saves a diagnostic report on request. The report holds the loaded metadata, the current
        /// tree selection and the last operation, with no error or failure stage. Known local paths
        /// are masked before the save dialog opens, and the dialog uses the same folder rules as
        /// the other outputs. Any failure becomes a message box.
        /// </summary>
        private void tsmiSaveDiagnosticReport_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_diagnosticSourceFilePath))
            {
                return;
            }

            try
            {
                TdmsDiagnosticReportDocument diagnosticDocument =
                    TdmsDiagnosticReportFactory.CreateBaseDocument(
                        TdmsDiagnosticReportJsonExporter.UserRequestedTrigger,
                        _diagnosticSourceFilePath,
                        _loadedPythonMetadataSummary);
                TdmsDiagnosticMetadataBuilder.PopulateMetadataAndSelection(
                    diagnosticDocument,
                    _loadedTdmsInfo,
                    _loadedPythonMetadataSummary,
                    treeTdms.SelectedNode?.Tag);
                diagnosticDocument.LastOperation = _lastDiagnosticOperation;
                diagnosticDocument.Error = null;
                diagnosticDocument.FailureStage = null;

                TdmsDiagnosticReportJsonExporter.MaskKnownLocalPaths(
                    diagnosticDocument,
                    _diagnosticSourceFilePath);

                using SaveFileDialog saveFileDialog = new();
                saveFileDialog.Title = "Save Diagnostic Report";
                saveFileDialog.Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = "json";
                saveFileDialog.FileName =
                    TdmsDiagnosticReportJsonExporter.CreateManualInitialFileName(diagnosticDocument);

                if (!string.IsNullOrWhiteSpace(_userFolderSettings.OutputDirectoryPath) &&
                    Directory.Exists(_userFolderSettings.OutputDirectoryPath))
                {
                    saveFileDialog.InitialDirectory = _userFolderSettings.OutputDirectoryPath;
                }
                else
                {
                    string? directory = Path.GetDirectoryName(_diagnosticSourceFilePath);
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    {
                        saveFileDialog.InitialDirectory = directory;
                    }
                }

                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                TdmsDiagnosticReportJsonExporter exporter = new();
                exporter.Write(saveFileDialog.FileName, diagnosticDocument);

                MessageBox.Show(
                    "Diagnostic report saved successfully." + Environment.NewLine + Environment.NewLine + saveFileDialog.FileName,
                    "Diagnostic Report",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "Failed to save the diagnostic report." + Environment.NewLine + Environment.NewLine + exception.Message,
                    "Diagnostic Report Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes an automatic report after a failure and returns whether it was saved. Besides
        /// building the document, it stores the given operation as the last operation, so a later
        /// manual report repeats it. The output path comes from the exporter; any exception while
        /// building or writing is caught, and its message is returned with false.
        /// </summary>
        private bool TrySaveAutomaticDiagnosticReport(
            Exception exception,
            string? failureStage,
            TdmsDiagnosticLastOperationInfo diagnosticOperation,
            out string? diagnosticReportPath,
            out string? diagnosticSaveErrorMessage,
            IReadOnlyList<TdmsDiagnosticValidationDifference>? validationDifferences = null)
        {
            diagnosticReportPath = null;
            diagnosticSaveErrorMessage = null;

            try
            {
                TdmsDiagnosticReportDocument diagnosticDocument =
                    TdmsDiagnosticReportFactory.CreateBaseDocument(
                        TdmsDiagnosticReportJsonExporter.AutomaticErrorTrigger,
                        _diagnosticSourceFilePath,
                        _loadedPythonMetadataSummary);
                TdmsDiagnosticMetadataBuilder.PopulateMetadataAndSelection(
                    diagnosticDocument,
                    _loadedTdmsInfo,
                    _loadedPythonMetadataSummary,
                    treeTdms.SelectedNode?.Tag);
                _lastDiagnosticOperation = diagnosticOperation;
                diagnosticDocument.LastOperation = diagnosticOperation;
                diagnosticDocument.Error =
                    TdmsDiagnosticErrorBuilder.Create(
                        exception,
                        validationDifferences);
                diagnosticDocument.FailureStage = failureStage;

                TdmsDiagnosticReportJsonExporter.MaskKnownLocalPaths(
                    diagnosticDocument,
                    _diagnosticSourceFilePath);

                diagnosticReportPath =
                    TdmsDiagnosticReportJsonExporter.CreateAutomaticOutputPath(diagnosticDocument);

                TdmsDiagnosticReportJsonExporter exporter = new();
                exporter.Write(diagnosticReportPath, diagnosticDocument);
                return true;
            }
            catch (Exception diagnosticException)
            {
                diagnosticReportPath = null;
                diagnosticSaveErrorMessage = diagnosticException.Message;
                return false;
            }
        }

        /// <summary>
        /// Shows the about dialog modally and disposes it when it closes.
        /// </summary>
        private void tsmiAboutTdmsSlice_Click(object? sender, EventArgs e)
        {
            using AboutForm aboutForm = new();
            aboutForm.ShowDialog(this);
        }

        /// <summary>
        /// components holds the tool tip, which is disposed with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree. The root table stacks header, content, utility bar and status
        /// strip at 58, fill, 54 and 24 pixels. Content has a 372-pixel tree column and a right
        /// column of details, preview and export cards at 170, fill and 272 pixels. The start and
        /// count box maxima set here are replaced by InitializeRawSliceControls, and colors and
        /// fonts by InitializeUiDesign.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new(typeof(MainForm));
            components = new System.ComponentModel.Container();
            rootLayout = new TableLayoutPanel();
            pnlFileHeader = new Panel();
            fileHeaderLayout = new TableLayoutPanel();
            btnBrowse = new Button();
            contentLayout = new TableLayoutPanel();
            pnlStructureCard = new Panel();
            structureLayout = new TableLayoutPanel();
            lblStructureTitle = new Label();
            treeTdms = new TreeView();
            rightLayout = new TableLayoutPanel();
            pnlDetailsCard = new Panel();
            detailsLayout = new TableLayoutPanel();
            lblDetailsTitle = new Label();
            txtDetails = new TextBox();
            pnlPreviewCard = new Panel();
            previewLayout = new TableLayoutPanel();
            lblPreviewTitle = new Label();
            formsPlotQuickPreview = new ScottPlot.WinForms.FormsPlot();
            pnlExportCard = new Panel();
            exportLayout = new TableLayoutPanel();
            lblExportRangeTitle = new Label();
            rangeLayout = new TableLayoutPanel();
            lblStartIndex = new Label();
            numStartIndex = new NumericUpDown();
            lblReadCount = new Label();
            numReadCount = new NumericUpDown();
            lblEndIndex = new Label();
            txtEndIndex = new TextBox();
            btnSelectEntireChannel = new Button();
            lblUserNote = new Label();
            txtUserNote = new TextBox();
            exportActionsFlow = new FlowLayoutPanel();
            btnWriteRawSliceCsv = new Button();
            btnCancel = new Button();
            pnlUtilityBar = new Panel();
            utilityFlow = new FlowLayoutPanel();
            btnWriteFileMetadataJson = new Button();
            statusStripMain = new StatusStrip();
            tslStatus = new ToolStripStatusLabel();
            tspbProgress = new ToolStripProgressBar();
            tslProgressRows = new ToolStripStatusLabel();
            tslSpring = new ToolStripStatusLabel();
            tsddbHelp = new ToolStripDropDownButton();
            tsmiAboutTdmsSlice = new ToolStripMenuItem();
            tsmiSaveDiagnosticReport = new ToolStripMenuItem();
            toolTipMain = new ToolTip(components);
            rootLayout.SuspendLayout();
            pnlFileHeader.SuspendLayout();
            fileHeaderLayout.SuspendLayout();
            contentLayout.SuspendLayout();
            pnlStructureCard.SuspendLayout();
            structureLayout.SuspendLayout();
            rightLayout.SuspendLayout();
            pnlDetailsCard.SuspendLayout();
            detailsLayout.SuspendLayout();
            pnlPreviewCard.SuspendLayout();
            previewLayout.SuspendLayout();
            pnlExportCard.SuspendLayout();
            exportLayout.SuspendLayout();
            rangeLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numStartIndex).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numReadCount).BeginInit();
            exportActionsFlow.SuspendLayout();
            pnlUtilityBar.SuspendLayout();
            utilityFlow.SuspendLayout();
            statusStripMain.SuspendLayout();
            SuspendLayout();

            rootLayout.ColumnCount = 1;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rootLayout.Controls.Add(pnlFileHeader, 0, 0);
            rootLayout.Controls.Add(contentLayout, 0, 1);
            rootLayout.Controls.Add(pnlUtilityBar, 0, 2);
            rootLayout.Controls.Add(statusStripMain, 0, 3);
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Location = new Point(0, 0);
            rootLayout.Margin = new Padding(0);
            rootLayout.Name = "rootLayout";
            rootLayout.RowCount = 4;
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            rootLayout.Size = new Size(1180, 840);
            rootLayout.TabIndex = 0;

            pnlFileHeader.Controls.Add(fileHeaderLayout);
            pnlFileHeader.Dock = DockStyle.Fill;
            pnlFileHeader.Location = new Point(0, 0);
            pnlFileHeader.Margin = new Padding(0);
            pnlFileHeader.Name = "pnlFileHeader";
            pnlFileHeader.Size = new Size(1180, 58);
            pnlFileHeader.TabIndex = 0;

            fileHeaderLayout.ColumnCount = 2;
            fileHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
            fileHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fileHeaderLayout.Controls.Add(btnBrowse, 0, 0);
            fileHeaderLayout.Dock = DockStyle.Fill;
            fileHeaderLayout.Location = new Point(0, 0);
            fileHeaderLayout.Margin = new Padding(0);
            fileHeaderLayout.Name = "fileHeaderLayout";
            fileHeaderLayout.Padding = new Padding(20, 11, 20, 11);
            fileHeaderLayout.RowCount = 1;
            fileHeaderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            fileHeaderLayout.Size = new Size(1180, 58);
            fileHeaderLayout.TabIndex = 0;

            btnBrowse.Dock = DockStyle.Fill;
            btnBrowse.Location = new Point(20, 11);
            btnBrowse.Margin = new Padding(0);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(136, 36);
            btnBrowse.TabIndex = 0;
            btnBrowse.Text = "Open TDMS...";
            btnBrowse.UseVisualStyleBackColor = false;
            btnBrowse.Click += btnBrowse_Click;

            contentLayout.ColumnCount = 2;
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 372F));
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            contentLayout.Controls.Add(pnlStructureCard, 0, 0);
            contentLayout.Controls.Add(rightLayout, 1, 0);
            contentLayout.Dock = DockStyle.Fill;
            contentLayout.Location = new Point(0, 58);
            contentLayout.Margin = new Padding(0);
            contentLayout.Name = "contentLayout";
            contentLayout.Padding = new Padding(20, 16, 20, 14);
            contentLayout.RowCount = 1;
            contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            contentLayout.Size = new Size(1180, 706);
            contentLayout.TabIndex = 1;

            pnlStructureCard.Controls.Add(structureLayout);
            pnlStructureCard.Dock = DockStyle.Fill;
            pnlStructureCard.Location = new Point(20, 16);
            pnlStructureCard.Margin = new Padding(0, 0, 16, 0);
            pnlStructureCard.Name = "pnlStructureCard";
            pnlStructureCard.Size = new Size(356, 636);
            pnlStructureCard.TabIndex = 0;

            structureLayout.ColumnCount = 1;
            structureLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            structureLayout.Controls.Add(lblStructureTitle, 0, 0);
            structureLayout.Controls.Add(treeTdms, 0, 1);
            structureLayout.Dock = DockStyle.Fill;
            structureLayout.Location = new Point(0, 0);
            structureLayout.Margin = new Padding(0);
            structureLayout.Name = "structureLayout";
            structureLayout.Padding = new Padding(12);
            structureLayout.RowCount = 2;
            structureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            structureLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            structureLayout.Size = new Size(356, 636);
            structureLayout.TabIndex = 0;

            lblStructureTitle.Dock = DockStyle.Fill;
            lblStructureTitle.Location = new Point(12, 12);
            lblStructureTitle.Margin = new Padding(0);
            lblStructureTitle.Name = "lblStructureTitle";
            lblStructureTitle.Size = new Size(332, 30);
            lblStructureTitle.TabIndex = 0;
            lblStructureTitle.Text = "TDMS structure";
            lblStructureTitle.TextAlign = ContentAlignment.MiddleLeft;

            treeTdms.BorderStyle = BorderStyle.None;
            treeTdms.Dock = DockStyle.Fill;
            treeTdms.HideSelection = false;
            treeTdms.ShowNodeToolTips = true;
            treeTdms.Location = new Point(12, 42);
            treeTdms.Margin = new Padding(0);
            treeTdms.Name = "treeTdms";
            treeTdms.Size = new Size(332, 582);
            treeTdms.TabIndex = 1;
            treeTdms.AfterSelect += treeTdms_AfterSelect;

            rightLayout.ColumnCount = 1;
            rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rightLayout.Controls.Add(pnlDetailsCard, 0, 0);
            rightLayout.Controls.Add(pnlPreviewCard, 0, 1);
            rightLayout.Controls.Add(pnlExportCard, 0, 2);
            rightLayout.Dock = DockStyle.Fill;
            rightLayout.Location = new Point(392, 16);
            rightLayout.Margin = new Padding(0);
            rightLayout.Name = "rightLayout";
            rightLayout.RowCount = 3;
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 170F));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 272F));
            rightLayout.Size = new Size(768, 676);
            rightLayout.TabIndex = 1;

            pnlDetailsCard.Controls.Add(detailsLayout);
            pnlDetailsCard.Dock = DockStyle.Fill;
            pnlDetailsCard.Location = new Point(0, 0);
            pnlDetailsCard.Margin = new Padding(0, 0, 0, 12);
            pnlDetailsCard.Name = "pnlDetailsCard";
            pnlDetailsCard.Size = new Size(768, 174);
            pnlDetailsCard.TabIndex = 0;

            detailsLayout.ColumnCount = 1;
            detailsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            detailsLayout.Controls.Add(lblDetailsTitle, 0, 0);
            detailsLayout.Controls.Add(txtDetails, 0, 1);
            detailsLayout.Dock = DockStyle.Fill;
            detailsLayout.Location = new Point(0, 0);
            detailsLayout.Margin = new Padding(0);
            detailsLayout.Name = "detailsLayout";
            detailsLayout.Padding = new Padding(12);
            detailsLayout.RowCount = 2;
            detailsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            detailsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            detailsLayout.Size = new Size(768, 174);
            detailsLayout.TabIndex = 0;

            lblDetailsTitle.Dock = DockStyle.Fill;
            lblDetailsTitle.Location = new Point(12, 12);
            lblDetailsTitle.Margin = new Padding(0);
            lblDetailsTitle.Name = "lblDetailsTitle";
            lblDetailsTitle.Size = new Size(744, 30);
            lblDetailsTitle.TabIndex = 0;
            lblDetailsTitle.Text = "Selection details";
            lblDetailsTitle.TextAlign = ContentAlignment.MiddleLeft;

            txtDetails.BorderStyle = BorderStyle.None;
            txtDetails.Dock = DockStyle.Fill;
            txtDetails.Location = new Point(12, 42);
            txtDetails.Margin = new Padding(0);
            txtDetails.Multiline = true;
            txtDetails.Name = "txtDetails";
            txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Vertical;
            txtDetails.Size = new Size(744, 120);
            txtDetails.TabIndex = 1;
            txtDetails.TabStop = false;

            pnlPreviewCard.Controls.Add(previewLayout);
            pnlPreviewCard.Dock = DockStyle.Fill;
            pnlPreviewCard.Location = new Point(0, 186);
            pnlPreviewCard.Margin = new Padding(0, 0, 0, 12);
            pnlPreviewCard.Name = "pnlPreviewCard";
            pnlPreviewCard.Size = new Size(768, 222);
            pnlPreviewCard.TabIndex = 1;

            previewLayout.ColumnCount = 1;
            previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            previewLayout.Controls.Add(lblPreviewTitle, 0, 0);
            previewLayout.Controls.Add(formsPlotQuickPreview, 0, 1);
            previewLayout.Dock = DockStyle.Fill;
            previewLayout.Location = new Point(0, 0);
            previewLayout.Margin = new Padding(0);
            previewLayout.Name = "previewLayout";
            previewLayout.Padding = new Padding(12, 10, 12, 10);
            previewLayout.RowCount = 2;
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            previewLayout.Size = new Size(768, 222);
            previewLayout.TabIndex = 0;

            lblPreviewTitle.Dock = DockStyle.Fill;
            lblPreviewTitle.Location = new Point(12, 10);
            lblPreviewTitle.Margin = new Padding(0);
            lblPreviewTitle.Name = "lblPreviewTitle";
            lblPreviewTitle.Size = new Size(744, 30);
            lblPreviewTitle.TabIndex = 0;
            lblPreviewTitle.Text = "Quick preview";
            lblPreviewTitle.TextAlign = ContentAlignment.MiddleLeft;

            formsPlotQuickPreview.Dock = DockStyle.Fill;
            formsPlotQuickPreview.Location = new Point(12, 40);
            formsPlotQuickPreview.Margin = new Padding(0);
            formsPlotQuickPreview.Name = "formsPlotQuickPreview";
            formsPlotQuickPreview.Size = new Size(744, 172);
            formsPlotQuickPreview.TabIndex = 1;
            formsPlotQuickPreview.TabStop = false;

            pnlExportCard.Controls.Add(exportLayout);
            pnlExportCard.Dock = DockStyle.Fill;
            pnlExportCard.Location = new Point(0, 420);
            pnlExportCard.Margin = new Padding(0);
            pnlExportCard.Name = "pnlExportCard";
            pnlExportCard.Size = new Size(768, 256);
            pnlExportCard.TabIndex = 2;

            exportLayout.ColumnCount = 1;
            exportLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            exportLayout.Controls.Add(lblExportRangeTitle, 0, 0);
            exportLayout.Controls.Add(rangeLayout, 0, 1);
            exportLayout.Controls.Add(lblUserNote, 0, 2);
            exportLayout.Controls.Add(txtUserNote, 0, 3);
            exportLayout.Controls.Add(exportActionsFlow, 0, 4);
            exportLayout.Dock = DockStyle.Fill;
            exportLayout.Location = new Point(0, 0);
            exportLayout.Margin = new Padding(0);
            exportLayout.Name = "exportLayout";
            exportLayout.Padding = new Padding(12, 10, 12, 10);
            exportLayout.RowCount = 5;
            exportLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            exportLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            exportLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            exportLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            exportLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            exportLayout.Size = new Size(768, 256);
            exportLayout.TabIndex = 0;

            lblExportRangeTitle.Dock = DockStyle.Fill;
            lblExportRangeTitle.Location = new Point(12, 10);
            lblExportRangeTitle.Margin = new Padding(0);
            lblExportRangeTitle.Name = "lblExportRangeTitle";
            lblExportRangeTitle.Size = new Size(744, 30);
            lblExportRangeTitle.TabIndex = 0;
            lblExportRangeTitle.Text = "Export range";
            lblExportRangeTitle.TextAlign = ContentAlignment.MiddleLeft;

            rangeLayout.ColumnCount = 7;
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rangeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            rangeLayout.Controls.Add(lblStartIndex, 0, 0);
            rangeLayout.Controls.Add(numStartIndex, 1, 0);
            rangeLayout.Controls.Add(lblReadCount, 3, 0);
            rangeLayout.Controls.Add(numReadCount, 4, 0);
            rangeLayout.Controls.Add(lblEndIndex, 0, 1);
            rangeLayout.Controls.Add(txtEndIndex, 1, 1);
            rangeLayout.Controls.Add(btnSelectEntireChannel, 6, 0);
            rangeLayout.Dock = DockStyle.Fill;
            rangeLayout.Location = new Point(12, 40);
            rangeLayout.Margin = new Padding(0);
            rangeLayout.Name = "rangeLayout";
            rangeLayout.RowCount = 2;
            rangeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            rangeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            rangeLayout.Size = new Size(744, 72);
            rangeLayout.TabIndex = 1;

            lblStartIndex.Dock = DockStyle.Fill;
            lblStartIndex.Location = new Point(0, 0);
            lblStartIndex.Margin = new Padding(0);
            lblStartIndex.Name = "lblStartIndex";
            lblStartIndex.Size = new Size(96, 38);
            lblStartIndex.TabIndex = 0;
            lblStartIndex.Text = "Start index";
            lblStartIndex.TextAlign = ContentAlignment.MiddleLeft;

            numStartIndex.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numStartIndex.Location = new Point(96, 5);
            numStartIndex.Margin = new Padding(0, 5, 0, 5);
            numStartIndex.Maximum = 1000000000;
            numStartIndex.Name = "numStartIndex";
            numStartIndex.Size = new Size(152, 25);
            numStartIndex.TabIndex = 1;
            numStartIndex.TextAlign = HorizontalAlignment.Right;
            numStartIndex.ThousandsSeparator = true;

            lblReadCount.Dock = DockStyle.Fill;
            lblReadCount.Location = new Point(272, 0);
            lblReadCount.Margin = new Padding(0);
            lblReadCount.Name = "lblReadCount";
            lblReadCount.Size = new Size(68, 36);
            lblReadCount.TabIndex = 2;
            lblReadCount.Text = "Count";
            lblReadCount.TextAlign = ContentAlignment.MiddleLeft;

            numReadCount.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            numReadCount.Location = new Point(340, 5);
            numReadCount.Margin = new Padding(0, 5, 0, 5);
            numReadCount.Maximum = 100000;
            numReadCount.Name = "numReadCount";
            numReadCount.Size = new Size(132, 25);
            numReadCount.TabIndex = 3;
            numReadCount.TextAlign = HorizontalAlignment.Right;
            numReadCount.ThousandsSeparator = true;

            lblEndIndex.Dock = DockStyle.Fill;
            lblEndIndex.Location = new Point(0, 38);
            lblEndIndex.Margin = new Padding(0);
            lblEndIndex.Name = "lblEndIndex";
            lblEndIndex.Size = new Size(96, 38);
            lblEndIndex.TabIndex = 4;
            lblEndIndex.Text = "End index";
            lblEndIndex.TextAlign = ContentAlignment.MiddleLeft;

            txtEndIndex.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtEndIndex.Location = new Point(96, 43);
            txtEndIndex.Margin = new Padding(0, 5, 0, 5);
            txtEndIndex.Name = "txtEndIndex";
            txtEndIndex.ReadOnly = true;
            txtEndIndex.Size = new Size(152, 25);
            txtEndIndex.TabIndex = 5;
            txtEndIndex.TabStop = false;
            txtEndIndex.Text = "-";
            txtEndIndex.TextAlign = HorizontalAlignment.Right;

            btnSelectEntireChannel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnSelectEntireChannel.Enabled = false;
            btnSelectEntireChannel.Location = new Point(612, 5);
            btnSelectEntireChannel.Margin = new Padding(0, 5, 0, 5);
            btnSelectEntireChannel.Name = "btnSelectEntireChannel";
            btnSelectEntireChannel.Size = new Size(132, 36);
            btnSelectEntireChannel.TabIndex = 6;
            btnSelectEntireChannel.Text = "Entire channel";
            btnSelectEntireChannel.UseVisualStyleBackColor = false;
            btnSelectEntireChannel.Click += btnSelectEntireChannel_Click;

            lblUserNote.Dock = DockStyle.Fill;
            lblUserNote.Location = new Point(12, 116);
            lblUserNote.Margin = new Padding(0);
            lblUserNote.Name = "lblUserNote";
            lblUserNote.Size = new Size(744, 22);
            lblUserNote.TabIndex = 2;
            lblUserNote.Text = "Note (optional)";
            lblUserNote.TextAlign = ContentAlignment.MiddleLeft;

            txtUserNote.AcceptsReturn = true;
            txtUserNote.Dock = DockStyle.Fill;
            txtUserNote.Location = new Point(12, 140);
            txtUserNote.Margin = new Padding(0, 0, 0, 4);
            txtUserNote.MaxLength = 1000;
            txtUserNote.Multiline = true;
            txtUserNote.Name = "txtUserNote";
            txtUserNote.ScrollBars = ScrollBars.Vertical;
            txtUserNote.Size = new Size(744, 52);
            txtUserNote.TabIndex = 3;

            exportActionsFlow.Controls.Add(btnWriteRawSliceCsv);
            exportActionsFlow.Controls.Add(btnCancel);
            exportActionsFlow.Dock = DockStyle.Fill;
            exportActionsFlow.FlowDirection = FlowDirection.RightToLeft;
            exportActionsFlow.Location = new Point(12, 202);
            exportActionsFlow.Margin = new Padding(0);
            exportActionsFlow.Name = "exportActionsFlow";
            exportActionsFlow.Padding = new Padding(0, 5, 0, 0);
            exportActionsFlow.Size = new Size(744, 44);
            exportActionsFlow.TabIndex = 4;
            exportActionsFlow.WrapContents = false;

            btnWriteRawSliceCsv.Enabled = false;
            btnWriteRawSliceCsv.Location = new Point(614, 5);
            btnWriteRawSliceCsv.Margin = new Padding(8, 0, 0, 0);
            btnWriteRawSliceCsv.Name = "btnWriteRawSliceCsv";
            btnWriteRawSliceCsv.Size = new Size(136, 36);
            btnWriteRawSliceCsv.TabIndex = 0;
            btnWriteRawSliceCsv.Text = "Export CSV...";
            btnWriteRawSliceCsv.UseVisualStyleBackColor = false;
            btnWriteRawSliceCsv.Click += btnWriteRawSliceCsv_Click;

            btnCancel.Enabled = false;
            btnCancel.Location = new Point(516, 5);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(124, 36);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "Cancel export";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += btnCancel_Click;

            pnlUtilityBar.Controls.Add(utilityFlow);
            pnlUtilityBar.Dock = DockStyle.Fill;
            pnlUtilityBar.Location = new Point(0, 764);
            pnlUtilityBar.Margin = new Padding(0);
            pnlUtilityBar.Name = "pnlUtilityBar";
            pnlUtilityBar.Padding = new Padding(20, 10, 20, 10);
            pnlUtilityBar.Size = new Size(1180, 54);
            pnlUtilityBar.TabIndex = 2;

            utilityFlow.Controls.Add(btnWriteFileMetadataJson);
            utilityFlow.Dock = DockStyle.Fill;
            utilityFlow.Location = new Point(20, 10);
            utilityFlow.Margin = new Padding(0);
            utilityFlow.Name = "utilityFlow";
            utilityFlow.Size = new Size(1140, 34);
            utilityFlow.TabIndex = 0;
            utilityFlow.WrapContents = false;

            btnWriteFileMetadataJson.Enabled = false;
            btnWriteFileMetadataJson.Location = new Point(0, 0);
            btnWriteFileMetadataJson.Margin = new Padding(0, 0, 8, 0);
            btnWriteFileMetadataJson.Name = "btnWriteFileMetadataJson";
            btnWriteFileMetadataJson.Size = new Size(176, 34);
            btnWriteFileMetadataJson.TabIndex = 0;
            btnWriteFileMetadataJson.Text = "Export file metadata...";
            btnWriteFileMetadataJson.UseVisualStyleBackColor = false;
            btnWriteFileMetadataJson.Click += btnWriteFileMetadataJson_Click;

            statusStripMain.Dock = DockStyle.Fill;
            statusStripMain.Items.AddRange(new ToolStripItem[] { tslStatus, tspbProgress, tslProgressRows, tslSpring, tsddbHelp });
            statusStripMain.Location = new Point(0, 816);
            statusStripMain.Name = "statusStripMain";
            statusStripMain.Padding = new Padding(12, 0, 12, 0);
            statusStripMain.Size = new Size(1180, 24);
            statusStripMain.SizingGrip = false;
            statusStripMain.TabIndex = 3;
            statusStripMain.Text = "statusStripMain";

            tslStatus.Name = "tslStatus";
            tslStatus.Size = new Size(39, 19);
            tslStatus.Text = "Ready";

            tspbProgress.Name = "tspbProgress";
            tspbProgress.Size = new Size(180, 16);
            tspbProgress.Visible = false;

            tslProgressRows.Name = "tslProgressRows";
            tslProgressRows.Size = new Size(0, 19);
            tslProgressRows.Visible = false;

            tslSpring.Name = "tslSpring";
            tslSpring.Size = new Size(967, 19);
            tslSpring.Spring = true;

            tsddbHelp.AutoToolTip = false;
            tsddbHelp.DisplayStyle = ToolStripItemDisplayStyle.Text;
            tsddbHelp.DropDownItems.AddRange(new ToolStripItem[] { tsmiAboutTdmsSlice, new ToolStripSeparator(), tsmiSaveDiagnosticReport });
            tsddbHelp.Name = "tsddbHelp";
            tsddbHelp.Size = new Size(49, 22);
            tsddbHelp.Text = "Help";

            tsmiAboutTdmsSlice.Name = "tsmiAboutTdmsSlice";
            tsmiAboutTdmsSlice.Size = new Size(216, 22);
            tsmiAboutTdmsSlice.Text = "About TdmsSlice";
            tsmiAboutTdmsSlice.Click += tsmiAboutTdmsSlice_Click;

            tsmiSaveDiagnosticReport.Enabled = false;
            tsmiSaveDiagnosticReport.Name = "tsmiSaveDiagnosticReport";
            tsmiSaveDiagnosticReport.Size = new Size(216, 22);
            tsmiSaveDiagnosticReport.Text = "Save diagnostic report...";
            tsmiSaveDiagnosticReport.ToolTipText = "Saves a diagnostic report you can send to the developer when reporting a bug or unexpected behavior.";
            tsmiSaveDiagnosticReport.Click += tsmiSaveDiagnosticReport_Click;

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1180, 840);
            Controls.Add(rootLayout);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimumSize = new Size(1080, 800);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TdmsSlice";
            FormClosing += MainForm_FormClosing;
            rootLayout.ResumeLayout(false);
            rootLayout.PerformLayout();
            pnlFileHeader.ResumeLayout(false);
            fileHeaderLayout.ResumeLayout(false);
            contentLayout.ResumeLayout(false);
            pnlStructureCard.ResumeLayout(false);
            structureLayout.ResumeLayout(false);
            rightLayout.ResumeLayout(false);
            pnlDetailsCard.ResumeLayout(false);
            detailsLayout.ResumeLayout(false);
            detailsLayout.PerformLayout();
            pnlPreviewCard.ResumeLayout(false);
            previewLayout.ResumeLayout(false);
            pnlExportCard.ResumeLayout(false);
            exportLayout.ResumeLayout(false);
            exportLayout.PerformLayout();
            rangeLayout.ResumeLayout(false);
            rangeLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numStartIndex).EndInit();
            ((System.ComponentModel.ISupportInitialize)numReadCount).EndInit();
            exportActionsFlow.ResumeLayout(false);
            pnlUtilityBar.ResumeLayout(false);
            utilityFlow.ResumeLayout(false);
            statusStripMain.ResumeLayout(false);
            statusStripMain.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Applies colors and fonts after InitializeComponent. It styles the cards and section
        /// titles, registers each action button with a role so its colors follow its Enabled state,
        /// sets the help tool tip, and hooks the Paint handlers that draw the header and utility
        /// dividers.
        /// </summary>
        private void InitializeUiDesign()
        {
            // The form's current font family is kept and only the size is changed.
            FontFamily segoeUiFamily = Font.FontFamily;
            Font = new Font(segoeUiFamily, 9.5f, FontStyle.Regular);
            BackColor = UiBackgroundColor;
            ForeColor = UiTextColor;

            pnlFileHeader.BackColor = UiHeaderColor;
            fileHeaderLayout.BackColor = UiHeaderColor;
            pnlUtilityBar.BackColor = UiBackgroundColor;

            ApplyCardStyle(pnlStructureCard);
            ApplyCardStyle(pnlDetailsCard);
            ApplyCardStyle(pnlPreviewCard);
            ApplyCardStyle(pnlExportCard);

            ApplySectionTitleStyle(lblStructureTitle);
            ApplySectionTitleStyle(lblDetailsTitle);
            ApplySectionTitleStyle(lblPreviewTitle);
            ApplySectionTitleStyle(lblExportRangeTitle);

            lblStartIndex.ForeColor = UiTextColor;
            lblReadCount.ForeColor = UiTextColor;
            lblEndIndex.ForeColor = UiTextColor;
            lblUserNote.ForeColor = UiSecondaryTextColor;
            // One font instance is shared by the three range labels.
            Font tableLabelFont = new("Segoe UI", 10.5f, FontStyle.Regular);
            lblStartIndex.Font = tableLabelFont;
            lblReadCount.Font = tableLabelFont;
            lblEndIndex.Font = tableLabelFont;
            lblUserNote.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            treeTdms.BackColor = UiSurfaceColor;
            treeTdms.ForeColor = UiTextColor;
            treeTdms.ItemHeight = 24;
            treeTdms.Font = new Font(segoeUiFamily, 10f, FontStyle.Regular);

            txtDetails.BackColor = UiSurfaceColor;
            txtDetails.ForeColor = UiTextColor;
            txtDetails.Font = new Font(segoeUiFamily, 10f, FontStyle.Regular);

            numStartIndex.BackColor = UiInputBackgroundColor;
            numStartIndex.ForeColor = UiTextColor;
            numStartIndex.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            numReadCount.BackColor = UiInputBackgroundColor;
            numReadCount.ForeColor = UiTextColor;
            numReadCount.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            txtEndIndex.BackColor = UiInputBackgroundColor;
            txtEndIndex.ForeColor = UiSecondaryTextColor;
            txtEndIndex.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            txtUserNote.BackColor = UiInputBackgroundColor;
            txtUserNote.ForeColor = UiTextColor;
            txtUserNote.Font = new Font(segoeUiFamily, 9.5f, FontStyle.Regular);

            RegisterUiButton(btnWriteRawSliceCsv, TdmsUiButtonRole.Primary);
            RegisterUiButton(btnBrowse, TdmsUiButtonRole.Secondary);
            RegisterUiButton(btnSelectEntireChannel, TdmsUiButtonRole.Secondary);
            RegisterUiButton(btnCancel, TdmsUiButtonRole.Cancel);
            RegisterUiButton(btnWriteFileMetadataJson, TdmsUiButtonRole.Utility);

            statusStripMain.BackColor = Color.FromArgb(242, 246, 248);
            statusStripMain.ForeColor = UiTextColor;
            statusStripMain.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            statusStripMain.RenderMode = ToolStripRenderMode.System;
            tslStatus.ForeColor = UiTextColor;
            tslProgressRows.ForeColor = UiTextColor;
            tsddbHelp.ForeColor = UiPrimaryColor;
            tsddbHelp.DropDown.BackColor = UiSurfaceColor;
            tsddbHelp.DropDown.ForeColor = UiTextColor;
            tsmiAboutTdmsSlice.ForeColor = UiTextColor;
            tsmiSaveDiagnosticReport.ForeColor = UiTextColor;

            toolTipMain.AutoPopDelay = 12000;
            toolTipMain.InitialDelay = 450;
            toolTipMain.ReshowDelay = 100;
            toolTipMain.ShowAlways = true;
            toolTipMain.SetToolTip(
                btnWriteFileMetadataJson,
                "Exports a JSON metadata summary for the entire TDMS file. Raw sample data is not included.");

            // Keeps the docked header layout off the divider drawn on the bottom pixel row.
            pnlFileHeader.Padding = new Padding(0, 0, 0, 1);
            pnlFileHeader.Paint += DrawHeaderDivider;
            pnlUtilityBar.Paint += DrawUtilityDivider;
        }

        /// <summary>
        /// Gives a panel the card background and hooks a Paint handler that draws its one-pixel
        /// border.
        /// </summary>
        private void ApplyCardStyle(Panel panel)
        {
            panel.BackColor = UiSurfaceColor;
            // Keeps the docked child layout off the 1 pixel border drawn in the Paint handler.
            panel.Padding = new Padding(1);
            panel.Paint += DrawCardBorder;
        }

        /// <summary>
        /// Bold title text on a tinted band, indented 8 pixels from the left.
        /// </summary>
        private static void ApplySectionTitleStyle(Label label)
        {
            label.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            label.ForeColor = UiTextColor;
            label.BackColor = UiSectionHeaderColor;
            label.Padding = new Padding(8, 0, 0, 0);
        }

        /// <summary>
        /// Records the button's role and styles it. Flat style is set because FlatAppearance colors
        /// take effect only in that mode. The EnabledChanged hook reapplies colors whenever code
        /// enables or disables the button.
        /// </summary>
        private void RegisterUiButton(Button button, TdmsUiButtonRole role)
        {
            _uiButtonRoles[button] = role;
            button.FlatStyle = FlatStyle.Flat;
            button.Cursor = Cursors.Hand;
            button.Font = role == TdmsUiButtonRole.Primary
                ? new Font("Segoe UI", 10F, FontStyle.Bold)
                : new Font("Segoe UI", 9.5F, FontStyle.Regular);
            button.EnabledChanged += UiButton_EnabledChanged;
            ApplyUiButtonVisualState(button, role);
        }

        /// <summary>
        /// Ignores senders that are not registered buttons.
        /// </summary>
        private void UiButton_EnabledChanged(object? sender, EventArgs e)
        {
            if (sender is not Button button || !_uiButtonRoles.TryGetValue(button, out TdmsUiButtonRole role))
            {
                return;
            }

            ApplyUiButtonVisualState(button, role);
        }

        /// <summary>
        /// A disabled button takes muted colors whatever its role, with a separate muted tint for
        /// Primary. Enabled Primary and Cancel buttons are filled, and Secondary and Utility
        /// buttons share the outlined style at the end.
        /// </summary>
        private static void ApplyUiButtonVisualState(Button button, TdmsUiButtonRole role)
        {
            if (!button.Enabled)
            {
                Color disabledBack = role == TdmsUiButtonRole.Primary
                    ? UiPrimaryDisabledColor
                    : Color.FromArgb(247, 249, 250);
                Color disabledBorder = role == TdmsUiButtonRole.Primary
                    ? UiPrimaryDisabledColor
                    : Color.FromArgb(226, 232, 236);

                button.BackColor = disabledBack;
                button.ForeColor = UiDisabledTextColor;
                button.FlatAppearance.BorderColor = disabledBorder;
                button.FlatAppearance.MouseOverBackColor = disabledBack;
                button.FlatAppearance.MouseDownBackColor = disabledBack;
                button.FlatAppearance.BorderSize = 1;
                return;
            }

            if (role == TdmsUiButtonRole.Primary)
            {
                button.BackColor = UiPrimaryColor;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = UiPrimaryColor;
                button.FlatAppearance.MouseOverBackColor = UiPrimaryHoverColor;
                button.FlatAppearance.MouseDownBackColor = UiPrimaryHoverColor;
                button.FlatAppearance.BorderSize = 1;
                return;
            }

            if (role == TdmsUiButtonRole.Cancel)
            {
                button.BackColor = UiCancelColor;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = UiCancelColor;
                button.FlatAppearance.MouseOverBackColor = UiCancelHoverColor;
                button.FlatAppearance.MouseDownBackColor = UiCancelHoverColor;
                button.FlatAppearance.BorderSize = 1;
                return;
            }

            button.BackColor = UiSurfaceColor;
            button.ForeColor = UiPrimaryColor;
            button.FlatAppearance.BorderColor = UiBorderColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 247, 251);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 241, 247);
            button.FlatAppearance.BorderSize = 1;
        }

        /// <summary>
        /// Draws the one-pixel card border. The rectangle is drawn one pixel smaller than the
        /// client area because GDI+ DrawRectangle covers width + 1 and height + 1 pixels. Panels
        /// too small for a border are skipped.
        /// </summary>
        private static void DrawCardBorder(object? sender, PaintEventArgs e)
        {
            if (sender is not Panel panel || panel.ClientSize.Width <= 1 || panel.ClientSize.Height <= 1)
            {
                return;
            }

            using Pen borderPen = new(UiBorderColor);
            e.Graphics.DrawRectangle(borderPen, 0, 0, panel.ClientSize.Width - 1, panel.ClientSize.Height - 1);
        }

        /// <summary>
        /// Draws the divider on the header's bottom pixel row, which the header's one-pixel bottom
        /// padding keeps free of the docked layout.
        /// </summary>
        private static void DrawHeaderDivider(object? sender, PaintEventArgs e)
        {
            if (sender is not Panel panel)
            {
                return;
            }

            using Pen dividerPen = new(UiBorderColor);
            e.Graphics.DrawLine(
                dividerPen,
                0,
                panel.ClientSize.Height - 1,
                panel.ClientSize.Width,
                panel.ClientSize.Height - 1);
        }

        /// <summary>
        /// Draws a line along the utility bar's top edge, inset 20 pixels on each side to match its
        /// padding. Math.Max keeps the end at 20 or more when the bar is narrower than 40 pixels.
        /// </summary>
        private static void DrawUtilityDivider(object? sender, PaintEventArgs e)
        {
            if (sender is not Panel panel)
            {
                return;
            }

            using Pen dividerPen = new(UiBorderColor);
            e.Graphics.DrawLine(
                dividerPen,
                20,
                0,
                Math.Max(20, panel.ClientSize.Width - 20),
                0);
        }
    }
}
