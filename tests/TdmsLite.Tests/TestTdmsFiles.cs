/*
 * Creates the TDMS inputs the tests read, in a folder unique to each instance, and exposes the
 * formulas used to write the values so tests compute their expected values from the same source.
 * WriteSampleFile and WriteLongFile pass objects and raw blocks to TdmsTestFileWriter. Dispose
 * removes the folder and everything in it.
 */
using System.Numerics;

using TdmsLite.Models;
using TdmsLite.Service;

namespace TdmsLite.Tests;

/// <summary>
/// Test inputs written by TdmsTestFileWriter into a fresh temporary folder, and the runtime and
/// helper paths the program itself uses.
/// </summary>
internal sealed class TestTdmsFiles : IDisposable
{
    /// <summary>
    /// Samples per channel in each segment; the sample file has two segments, so each numeric
    /// channel holds 3000.
    /// </summary>
    internal const int SegmentSampleCount = 1500;
    internal const long StartSeconds = 3786912000; // 2024-01-01T00:00:00Z
    /// <summary>
    /// 2^60 + 1 is above 2^53, so a double cannot hold it exactly, and any conversion through a
    /// double would change the value.
    /// </summary>
    internal const long CounterBase = (1L << 60) + 1;

    internal TestTdmsFiles()
    {
        // FolderPath's initializer runs before this body, so the directory name is already set
        // here.
        Directory.CreateDirectory(FolderPath);
    }

    internal string FolderPath { get; } = Path.Combine(Path.GetTempPath(), "TdmsLiteTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Resolved again on every access.
    /// </summary>
    internal static string PythonExePath => PythonRuntimeLocator.ResolvePythonExecutablePath();

    internal static string HelperScriptPath => Path.Combine(AppContext.BaseDirectory, "PythonHelper", "tdms_helper.py");

    internal string PathOf(string fileName) => Path.Combine(FolderPath, fileName);

    /// <summary>
    /// NaN at index 10 and infinity at index 999 put non-finite values into the data; tests use
    /// this same function for their expected values.
    /// </summary>
    internal static double VoltageAt(int index) => index switch
    {
        10 => double.NaN,
        999 => double.PositiveInfinity,
        _ => Math.Sin(index / 100.0)
    };

    /// <summary>
    /// Two segments of 1500 samples per channel; the second repeats the first one's layout.
    /// Group "Measurements": Voltage (DoubleFloat, wf_start_time and wf_increment), Counter (Int64
    /// past 2^53, wf_increment only), Raw (Int16, Linear scale), Notes (String) and Empty (no data).
    /// </summary>
    internal string WriteSampleFile(string fileName = "sample.tdms")
    {
        // Root properties exercise the string, int, ulong, double (including NaN), bool, timestamp
        // and complex property encodings.
        var objects = new List<TdmsTestObject>
        {
            TdmsTestObject.Root()
                .Property("title", "Demo")
                .Property("count", 7)
                .Property("big", ulong.MaxValue)
                .Property("ratio", 0.25)
                .Property("nanProperty", double.NaN)
                .Property("flag", true)
                .Property("created", new TdmsTimestampPropertyValue { Seconds = StartSeconds, SecondFractions = 1UL << 63 })
                .Property("impedance", new Complex(1, 2)),
            TdmsTestObject.Group("Measurements").Property("description", "group one"),
            TdmsTestObject.Channel("Measurements", "Voltage")
                .Data(TdmsTestFileWriter.DoubleFloat, SegmentSampleCount)
                .Property("wf_increment", 0.001)
                .Property("wf_start_offset", 0.5)
                .Property("wf_start_time", new TdmsTimestampPropertyValue { Seconds = StartSeconds, SecondFractions = 0 })
                .Property("unit_string", "V"),
            TdmsTestObject.Channel("Measurements", "Counter")
                .Data(TdmsTestFileWriter.Int64, SegmentSampleCount)
                .Property("wf_increment", 0.25),
            TdmsTestObject.Channel("Measurements", "Raw")
                .Data(TdmsTestFileWriter.Int16, SegmentSampleCount)
                .Property("NI_Scaling_Status", "unscaled")
                .Property("NI_Number_Of_Scales", 1)
                .Property("NI_Scale[0]_Scale_Type", "Linear")
                .Property("NI_Scale[0]_Linear_Slope", 0.5)
                .Property("NI_Scale[0]_Linear_Y_Intercept", 1.0),
            TdmsTestObject.Channel("Measurements", "Notes")
                .Data(TdmsTestFileWriter.String, 3, NotesRaw().Length),
            TdmsTestObject.Channel("Measurements", "Empty").Property("wf_increment", 1.0)
        };

        // SegmentRaw's blocks follow the order of the objects with data (Voltage, Counter, Raw,
        // Notes); Empty carries none. The second segment starts at index 1500, so values run
        // unbroken from 0 to 2999.
        var path = PathOf(fileName);
        new TdmsTestFileWriter()
            .Segment(objects, SegmentRaw(0))
            .Segment(null, SegmentRaw(SegmentSampleCount))
            .Save(path);
        return path;
    }

    /// <summary>
    /// One DoubleFloat channel "Long/Signal" of the given length with wf_increment only.
    /// </summary>
    internal string WriteLongFile(int sampleCount)
    {
        // The file name is fixed, so a second call on the same instance overwrites the file.
        // 2,000,000 samples make 16,000,000 raw bytes in one segment.
        var path = PathOf("long.tdms");
        new TdmsTestFileWriter()
            .Segment(
                [TdmsTestObject.Channel("Long", "Signal").Data(TdmsTestFileWriter.DoubleFloat, sampleCount).Property("wf_increment", 0.5)],
                TdmsTestFileWriter.Raw(Enumerable.Range(0, sampleCount).Select(index => index * 0.5).ToArray()))
            .Save(path);
        return path;
    }

    /// <summary>
    /// Cycles through three strings; for example, index 4 → 4 % 3 = 1 → "comma, inside".
    /// </summary>
    internal static string NoteAt(int index) => (index % 3) switch
    {
        0 => "plain",
        1 => "comma, inside",
        _ => "say \"hi\""
    };

    private static byte[] NotesRaw() => TdmsTestFileWriter.Strings(NoteAt(0), NoteAt(1), NoteAt(2));

    private static byte[] SegmentRaw(int first)
    {
        // Int16 values are index − 1000, so indices 0..2999 map to −1000..1999, within short
        // range. Each segment gets its own copy of the three notes.
        var indices = Enumerable.Range(first, SegmentSampleCount).ToArray();
        return TdmsTestFileWriter.Raw(
            indices.Select(VoltageAt).ToArray(),
            indices.Select(index => CounterBase + index).ToArray(),
            indices.Select(index => (short)(index - 1000)).ToArray(),
            NotesRaw());
    }

    public void Dispose()
    {
        try
        {
            // Only IOException is swallowed, for example when a file is still open; the folder is
            // then left behind, and other exceptions still fail the test.
            Directory.Delete(FolderPath, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
