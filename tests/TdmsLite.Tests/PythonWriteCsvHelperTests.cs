/*
 * Runs the Python helper's CSV export end to end against TDMS files generated for each test, then
 * checks the written bytes, the returned result and what is left on disk. Each test builds its
 * input through TestTdmsFiles, calls WriteAsync, and reads the output back through ReadRows, which
 * also enforces the encoding and line-break format. The failure and cancellation tests check that
 * no *.tmp file remains and that the destination is left as it was. The first test also passes the
 * helper's result through MainForm's private converter into the metadata JSON exporter.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

using TdmsLite.Models;
using TdmsLite.Service;

using Xunit;

namespace TdmsLite.Tests;

public sealed class PythonWriteCsvHelperTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary
    /// folder, which Dispose deletes.
    /// </summary>
    private readonly TestTdmsFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which may post to a captured context, this runs the callback
    /// directly inside Report, so the test sees each report as soon as it is made.
    /// </summary>
    private sealed class InlineProgress(Action<PythonWriteCsvProgress> report) : IProgress<PythonWriteCsvProgress>
    {
        public void Report(PythonWriteCsvProgress value) => report(value);
    }

    /// <summary>
    /// Uses the interpreter and helper script that the program itself resolves; a null validate
    /// becomes a no-op, so every call supplies a validateBeforeCommit callback.
    /// </summary>
    private static Task<PythonWriteCsvRunResult> WriteAsync(
        string tdmsPath,
        string groupName,
        string channelName,
        long startIndex,
        int count,
        string outputPath,
        Action<PythonWriteCsvResult>? validate = null,
        IProgress<PythonWriteCsvProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return new PythonWriteCsvHelperClient().WriteCsvAsync(
            TestTdmsFiles.PythonExePath,
            TestTdmsFiles.HelperScriptPath,
            tdmsPath,
            groupName,
            channelName,
            startIndex,
            count,
            outputPath,
            cancellationToken,
            validateBeforeCommit: validate ?? (_ => { }),
            progress: progress);
    }

    /// <summary>
    /// Returns the data rows after asserting the exact byte format: a UTF-8 BOM, CRLF as the only
    /// line break, and a CRLF after the last row.
    /// </summary>
    private static string[] ReadRows(string csvPath)
    {
        var bytes = File.ReadAllBytes(csvPath);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        var text = new UTF8Encoding(false).GetString(bytes, 3, bytes.Length - 3);
        Assert.EndsWith("\r\n", text);
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        // The final CRLF is removed first so Split yields no trailing empty entry; for example
        // "a\r\nb\r\n" gives ["a", "b"].
        return text.Substring(0, text.Length - 2).Split(new[] { "\r\n" }, StringSplitOptions.None);
    }

    /// <summary>
    /// Only the test's own folder is searched; the failure and cancellation tests expect this to be
    /// empty.
    /// </summary>
    private string[] LeftoverTemporaryFiles() => Directory.GetFiles(_files.FolderPath, "*.tmp");

    [Fact]
    public async Task ExportCsv_WithStartTime_WritesAbsoluteUtcRowsProgressAndSidecarJson()
    {
        var tdmsPath = _files.WriteSampleFile();
        var summary = (await new PythonMetadataHelperClient().ReadSummaryAsync(
            TestTdmsFiles.PythonExePath, TestTdmsFiles.HelperScriptPath, tdmsPath)).Summary;
        var fileInfo = PythonMetadataSummaryConverter.ConvertToTdmsFileInfo(tdmsPath, summary);
        var csvPath = _files.PathOf("voltage.csv");
        var reported = new List<long>();

        // Indices 1498..1501 straddle the two 1500-sample segments: 1498 and 1499 come from the
        // first, and 1500 and 1501 from the second, which repeats the first one's layout. The
        // validate callback asserts that the source file's size and write time equal those from
        // the metadata summary.
        var result = await WriteAsync(
            tdmsPath, "Measurements", "Voltage", 1498, 4, csvPath,
            csv => Assert.True(csv.FileSizeBytes == summary.FileSizeBytes && csv.LastWriteTimeUtc == summary.LastWriteTimeUtc),
            new InlineProgress(progress => reported.Add(progress.WrittenRowCount)));

        var rows = ReadRows(csvPath);
        Assert.Equal("Index,TimestampUtc,Value", rows[0]);
        Assert.Equal(5, rows.Length);
        for (var row = 1; row < rows.Length; row++)
        {
            var cells = rows[row].Split(',');
            // Row 1 holds sample 1498, so index = 1497 + row.
            var index = 1497 + row;
            Assert.Equal(index.ToString(CultureInfo.InvariantCulture), cells[0]);
            Assert.Equal(TestTdmsFiles.VoltageAt(index), double.Parse(cells[2], CultureInfo.InvariantCulture));
        }

        // Timestamp = wf_start_time + wf_start_offset + index * wf_increment: 0.5 + 1498 * 0.001 =
        // 1.998 s after the start, and 0.5 + 1501 * 0.001 = 2.001 s.
        Assert.StartsWith("1498,2024-01-01T00:00:01.9980000Z,", rows[1]);
        Assert.StartsWith("1501,2024-01-01T00:00:02.0010000Z,", rows[4]);
        // A single progress report, covering all 4 rows, is expected for this short slice.
        Assert.Equal(new[] { 4L }, reported);
        var csv = result.Csv;
        Assert.Equal(("absoluteUtc", "2024-01-01T00:00:01.9980000Z", "2024-01-01T00:00:02.0010000Z"), (csv.TimeAxisKind, csv.StartTimestampUtc, csv.EndTimestampUtc));
        Assert.Equal(new FileInfo(csvPath).Length, csv.OutputFileSizeBytes);
        Assert.Empty(LeftoverTemporaryFiles());

        // The request mirrors the slice passed to WriteAsync. The converter below is reached
        // through reflection on a private static method, so renaming it or changing its signature
        // fails this test only at run time.
        var request = new TdmsRawDataSliceRequest { FilePath = tdmsPath, GroupName = "Measurements", ChannelName = "Voltage", StartIndex = 1498, Count = 4 };
        // MainForm's own conversion from the helper's result to the exporter's input.
        var csvWriteResult = (TdmsRawDataSliceCsvWriteResult)typeof(MainForm)
            .GetMethod("ConvertPythonCsvWriteResult", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [csv])!;
        // The metadata file sits beside the CSV, with .csv replaced by .metadata.json, as the next
        // assertion checks.
        var metadataPath = TdmsRawDataSliceMetadataJsonExporter.CreateMetadataOutputPath(csvPath);
        new TdmsRawDataSliceMetadataJsonExporter().WriteForCsv(metadataPath, fileInfo, request, csvWriteResult, "note");

        Assert.Equal(_files.PathOf("voltage.metadata.json"), metadataPath);
        using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
        var timeAxis = json.RootElement.GetProperty("timeAxis");
        Assert.Equal("absoluteUtc", timeAxis.GetProperty("kind").GetString());
        Assert.Equal("2024-01-01T00:00:01.9980000Z", timeAxis.GetProperty("startTimestampUtc").GetString());
        // The end relative time is that of the last exported index, 1501, and includes the 0.5 s
        // start offset.
        Assert.Equal(0.5 + 1501 * 0.001, timeAxis.GetProperty("endRelativeTimeSeconds").GetDouble());
        Assert.Equal("note", json.RootElement.GetProperty("userNote").GetString());
    }

    [Fact]
    public async Task ExportCsv_WithIncrementOnly_WritesRelativeSeconds()
    {
        var tdmsPath = _files.WriteSampleFile();
        var csvPath = _files.PathOf("counter.csv");

        // Counter has wf_increment 0.25 and no start offset or start time, so its times are
        // relative: index 2 → 0.5, 3 → 0.75, 4 → 1.
        var result = await WriteAsync(tdmsPath, "Measurements", "Counter", 2, 3, csvPath);

        // Values are CounterBase + index, which is above 2^53, so matching the exact integer text
        // shows the values did not pass through a double.
        Assert.Equal(
            new[] { "Index,RelativeTimeSeconds,Value", $"2,0.5,{TestTdmsFiles.CounterBase + 2}", $"3,0.75,{TestTdmsFiles.CounterBase + 3}", $"4,1,{TestTdmsFiles.CounterBase + 4}" },
            ReadRows(csvPath));
        Assert.Equal(("relativeTime", 0.25, 0.0), (result.Csv.TimeAxisKind, result.Csv.WfIncrement, result.Csv.WfStartOffset));
        Assert.Null(result.Csv.StartTimestampUtc);
    }

    [Fact]
    public async Task ExportCsv_OfStringChannel_QuotesCommasAndQuotes()
    {
        var tdmsPath = _files.WriteSampleFile();
        var csvPath = _files.PathOf("notes.csv");

        // Notes holds three strings in each segment, and the second segment repeats the first, so
        // index i holds NoteAt(i % 3); index 3 is the second segment's first string.
        var result = await WriteAsync(tdmsPath, "Measurements", "Notes", 1, 5, csvPath);

        // A field containing a comma or a quote is wrapped in quotes, with inner quotes doubled.
        // The header has no time column because the channel has no wf_increment.
        Assert.Equal(
            new[] { "Index,Value", "1,\"comma, inside\"", "2,\"say \"\"hi\"\"\"", "3,plain", "4,\"comma, inside\"", "5,\"say \"\"hi\"\"\"" },
            ReadRows(csvPath));
        Assert.Equal(("String", "object", "none"), (result.Csv.TdmsDataType, result.Csv.ValueNumpyDataType, result.Csv.TimeAxisKind));
    }

    [Fact]
    public async Task CancelExport_LeavesNoTemporaryFileAndKeepsTheExistingDestination()
    {
        // The progress callback cancels on its first report, so the test relies on at least one
        // report arriving before all two million rows are written.
        const int sampleCount = 2_000_000;
        var tdmsPath = _files.WriteLongFile(sampleCount);
        var csvPath = _files.PathOf("long.csv");
        // This existing destination must survive the cancelled run unchanged.
        File.WriteAllText(csvPath, "previous export");
        using var cancellation = new CancellationTokenSource();

        // ThrowsAnyAsync also accepts derived exception types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WriteAsync(
            tdmsPath, "Long", "Signal", 0, sampleCount, csvPath,
            progress: new InlineProgress(_ => cancellation.Cancel()),
            cancellationToken: cancellation.Token));

        Assert.Equal("previous export", File.ReadAllText(csvPath));
        Assert.Empty(LeftoverTemporaryFiles());
    }

    [Fact]
    public async Task ExportCsv_PastTheChannelEnd_FailsWithTheHelpersCode()
    {
        var tdmsPath = _files.WriteSampleFile();
        var csvPath = _files.PathOf("past.csv");

        // Voltage has 3000 samples (0..2999), so a 2-sample read starting at 2999 asks for index
        // 3000, and the helper rejects it.
        var exception = await Assert.ThrowsAsync<PythonHelperException>(
            () => WriteAsync(tdmsPath, "Measurements", "Voltage", 2999, 2, csvPath));

        Assert.Equal("RANGE_OUT_OF_BOUNDS", exception.ErrorCode);
        Assert.False(File.Exists(csvPath));
        Assert.Empty(LeftoverTemporaryFiles());
    }
}
