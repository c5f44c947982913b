/*
 * Runs the helper on sample files through PythonMetadataHelperClient and converts each summary
 * with PythonMetadataSummaryConverter. The tests check the counts, typed property values and
 * warnings that come through. They also check the JSON metadata export built from the converted
 * file and the helper's error for a file that is not TDMS.
 */
using System.Text.Json;

using TdmsLite.Models;
using TdmsLite.Service;

using Xunit;

namespace TdmsLite.Tests;

public sealed class PythonMetadataHelperTests : IDisposable
{
    private readonly TestTdmsFiles _files = new();

    public void Dispose() => _files.Dispose();

    private static async Task<(PythonMetadataSummary Summary, TdmsFileInfo FileInfo)> OpenAsync(string path)
    {
        var result = await new PythonMetadataHelperClient().ReadSummaryAsync(
            TestTdmsFiles.PythonExePath, TestTdmsFiles.HelperScriptPath, path);
        return (result.Summary, PythonMetadataSummaryConverter.ConvertToTdmsFileInfo(path, result.Summary));
    }

    [Fact]
    public async Task OpenTdms_ShowsGroupsChannelsCountsAndTypedProperties()
    {
        // Umlauts in the name check that a non-ASCII file name survives the round trip through the
        // helper unchanged.
        var path = _files.WriteSampleFile("Messung_äöü.tdms");

        var (summary, fileInfo) = await OpenAsync(path);

        Assert.Equal("Messung_äöü.tdms", summary.FileName);
        Assert.Equal(new FileInfo(path).Length, summary.FileSizeBytes);
        Assert.True(TdmsSourceFileIdentityValidator.IsUnchanged(path, summary.FileSizeBytes, summary.LastWriteTimeUtc));
        Assert.Equal(1, summary.GroupCount);
        Assert.Equal(5, summary.ChannelCount);

        var group = Assert.Single(fileInfo.Groups);
        Assert.Equal("Measurements", group.Name);
        Assert.Equal("group one", group.Properties["description"]);
        // The data type is written blank for the zero-sample channel, so only its name and count
        // are compared.
        Assert.Equal(
            new[] { "Voltage:System.Double:3000", "Counter:System.Int64:3000", "Raw:System.Int16:3000", "Notes:System.String:6", "Empty::0" },
            group.Channels.Select(channel => $"{channel.Name}:{(channel.SampleCount == 0 ? "" : channel.DataType)}:{channel.SampleCount}"));
        Assert.All(group.Channels, channel => Assert.Equal("Measurements", channel.GroupName));

        var properties = fileInfo.Properties;
        Assert.Equal("Demo", properties["title"]);
        // A fitting integer arrives as a long and one too big for long arrives as a ulong, while
        // the ratio stays a double.
        Assert.Equal(7L, properties["count"]);
        Assert.Equal(ulong.MaxValue, properties["big"]);
        Assert.Equal(0.25, properties["ratio"]);
        Assert.True(double.IsNaN((double)properties["nanProperty"]));
        Assert.Equal(true, properties["flag"]);
        var created = Assert.IsType<TdmsTimestampPropertyValue>(properties["created"]);
        Assert.Equal(TestTdmsFiles.StartSeconds, created.Seconds);
        // 2^63 is half of 2^64, which matches the .5 seconds in IsoUtc.
        Assert.Equal(1UL << 63, created.SecondFractions);
        Assert.Equal("2024-01-01T00:00:00.5000000Z", created.IsoUtc);
        // The complex value arrives as display text and is the one property that also raises a
        // warning.
        Assert.Equal("(1+2j)", properties["impedance"]);

        var warning = Assert.Single(summary.Warnings);
        Assert.Equal(("file", "impedance", "complex"), (warning.Scope, warning.PropertyName, warning.PythonTypeName));
    }

    [Fact]
    public async Task ExportFileMetadata_WritesEveryGroupChannelAndProperty()
    {
        var path = _files.WriteSampleFile();
        var (_, fileInfo) = await OpenAsync(path);
        var outputPath = TdmsFileMetadataJsonExporter.CreateMetadataOutputPath(path);

        var result = new TdmsFileMetadataJsonExporter().Write(outputPath, fileInfo);

        // The expected path swaps the .tdms extension for .metadata.json next to the source file.
        Assert.Equal(_files.PathOf("sample.metadata.json"), result.OutputPath);
        Assert.Equal(new FileInfo(outputPath).Length, result.FileSizeBytes);
        using var json = JsonDocument.Parse(File.ReadAllText(outputPath));
        var root = json.RootElement;
        Assert.Equal("tdmsFileMetadata", root.GetProperty("kind").GetString());
        Assert.Equal("sample.tdms", root.GetProperty("sourceFile").GetProperty("fileName").GetString());
        // Eight file properties: title, count, big, ratio, nanProperty, flag, created and
        // impedance, the same ones the test above reads.
        Assert.Equal(8, root.GetProperty("sourceFile").GetProperty("properties").EnumerateObject().Count());
        var channels = root.GetProperty("groups")[0].GetProperty("channels");
        Assert.Equal(5, channels.GetArrayLength());
        Assert.Equal("Voltage", channels[0].GetProperty("name").GetString());
        Assert.Equal(0.001, channels[0].GetProperty("properties").GetProperty("wf_increment").GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task OpenTdms_OnNonTdmsFile_ThrowsTheHelpersOwnCode()
    {
        var path = _files.PathOf("notes.tdms");
        File.WriteAllText(path, "this is plain text, not TDMS");

        var exception = await Assert.ThrowsAsync<PythonHelperException>(() => OpenAsync(path));

        Assert.Equal("NOT_TDMS_FILE", exception.ErrorCode);
        // Checks that the helper's own text reaches the exception message and that the helper
        // exited with a nonzero code.
        Assert.Contains("TDSm", exception.Message);
        Assert.NotEqual(0, exception.ExitCode);
    }
}
