/*
 * Writes one sample file per test and asks the helper, through PythonQuickPreviewHelperClient, for
 * previews of the Measurements group's channels. The tests check point selection, value types,
 * scaling and the error raised for a text channel.
 */
using TdmsLite.Models;
using TdmsLite.Service;

using Xunit;

namespace TdmsLite.Tests;

public sealed class PythonQuickPreviewHelperTests : IDisposable
{
    private readonly TestTdmsFiles _files = new();
    private readonly string _path;

    public PythonQuickPreviewHelperTests()
    {
        _path = _files.WriteSampleFile();
    }

    public void Dispose() => _files.Dispose();

    private async Task<PythonQuickPreviewResult> PreviewAsync(string channelName, int maxPointCount = 1000)
    {
        var result = await new PythonQuickPreviewHelperClient().ReadPreviewAsync(
            TestTdmsFiles.PythonExePath,
            TestTdmsFiles.HelperScriptPath,
            _path,
            "Measurements",
            channelName,
            maxPointCount,
            CancellationToken.None);
        return result.Preview;
    }

    [Fact]
    public async Task FloatChannel_GivesEvenlySpacedPointsWithNullForNonFinite()
    {
        var preview = await PreviewAsync("Voltage");

        Assert.Equal(3000, preview.SampleCount);
        Assert.Equal(1000, preview.ReturnedPointCount);
        Assert.True(preview.IsReduced);
        Assert.Equal(("float64", "float64", "none"), (preview.ChannelNumpyDataType, preview.ValueNumpyDataType, preview.ScalingState));
        Assert.Empty(preview.ScaleTypes);
        // These indices fit floor(i × 2999 / 999): a step of about 3.002 gives 0, 3, 6, 9, 12 and
        // ends at 2999.
        Assert.Equal(new long[] { 0, 3, 6, 9, 12 }, preview.Indices.Take(5));
        Assert.Equal(2999, preview.Indices[999]);
        for (var position = 0; position < preview.ReturnedPointCount; position++)
        {
            var expected = TestTdmsFiles.VoltageAt((int)preview.Indices[position]);
            Assert.Equal(double.IsFinite(expected) ? expected : null, preview.Values[position]);
        }

        // Sample index 999 is 333 steps of 3, so it sits at position 333.
        Assert.Null(preview.Values[333]); // index 999 holds +Infinity
        Assert.Empty(preview.Int64Values);
    }

    [Fact]
    public async Task Int64Channel_KeepsValuesPast2Pow53Exact()
    {
        var preview = await PreviewAsync("Counter", maxPointCount: 4);

        Assert.Equal("int64", preview.ValueNumpyDataType);
        // The same rule with 4 points uses a step of 2999 / 3 ≈ 999.67, giving 0, 999, 1999 and
        // 2999.
        Assert.Equal(new long[] { 0, 999, 1999, 2999 }, preview.Indices);
        // Compared as long values, so any loss past double's 53-bit precision would show as a
        // mismatch.
        Assert.Equal(preview.Indices.Select(index => TestTdmsFiles.CounterBase + index), preview.Int64Values);
        Assert.Empty(preview.Values);
    }

    [Fact]
    public async Task LinearlyScaledInt16Channel_GivesScaledFloat64Values()
    {
        // With 3 points the indices are 0, 1499 and 2999. The scaling then gives (0 - 1000) × 0.5
        // + 1 = -499, (1499 - 1000) × 0.5 + 1 = 250.5 and (2999 - 1000) × 0.5 + 1 = 1000.5.
        var preview = await PreviewAsync("Raw", maxPointCount: 3);

        Assert.Equal(("Int16", "float64", "float64"), (preview.TdmsDataType, preview.ChannelNumpyDataType, preview.ValueNumpyDataType));
        Assert.Equal("scaled", preview.ScalingState);
        Assert.Equal(new[] { "Linear" }, preview.ScaleTypes);
        // Raw value index - 1000, scaled by 0.5 and shifted by 1.
        Assert.Equal(new double?[] { -499, 250.5, 1000.5 }, preview.Values);
    }

    [Fact]
    public async Task StringChannel_IsRefusedWithUnsupportedPreviewDataType()
    {
        var exception = await Assert.ThrowsAsync<PythonHelperException>(() => PreviewAsync("Notes"));

        Assert.Equal("UNSUPPORTED_PREVIEW_DATA_TYPE", exception.ErrorCode);
        Assert.Contains("String", exception.Message);
    }
}
