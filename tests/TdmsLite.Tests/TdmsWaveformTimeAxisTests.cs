/*
 * Tests the rules TdmsWaveformTimeAxis.TryCreate applies to a channel's wf_increment,
 * wf_start_offset and wf_start_time properties, using channels that contain nothing but a property
 * dictionary. The tests cover rejected increments, a relative axis when the start time is text,
 * and an absolute UTC axis when it is a TDMS timestamp.
 */
using TdmsLite.Models;
using TdmsLite.Service;

using Xunit;

namespace TdmsLite.Tests;

public sealed class TdmsWaveformTimeAxisTests
{
    /// <summary>
    /// Builds a channel that has only properties; a repeated name would make ToDictionary throw.
    /// </summary>
    private static TdmsChannelInfo Channel(params (string Name, object Value)[] properties) =>
        new() { Properties = properties.ToDictionary(property => property.Name, property => property.Value) };

    [Fact]
    public void TryCreate_WithoutUsableIncrement_GivesNoAxis()
    {
        // Rejected cases: a missing, zero or infinite increment, and bool or string values even
        // when the text looks numeric. In the first case the out axis is also checked to be null.
        Assert.False(TdmsWaveformTimeAxis.TryCreate(Channel(), out var missing));
        Assert.Null(missing);
        Assert.False(TdmsWaveformTimeAxis.TryCreate(Channel(("wf_increment", 0.0)), out _));
        Assert.False(TdmsWaveformTimeAxis.TryCreate(Channel(("wf_increment", double.PositiveInfinity)), out _));
        Assert.False(TdmsWaveformTimeAxis.TryCreate(Channel(("wf_increment", true)), out _));
        Assert.False(TdmsWaveformTimeAxis.TryCreate(Channel(("wf_increment", "0.1")), out _));
    }

    [Fact]
    public void TryCreate_WithIncrementAndTextStartTime_IsRelative()
    {
        // An integer increment is accepted as 2.0, a NaN offset becomes 0, and a text start time
        // keeps the axis relative while its original text is preserved.
        Assert.True(TdmsWaveformTimeAxis.TryCreate(
            Channel(("wf_increment", 2L), ("wf_start_offset", double.NaN), ("wf_start_time", "yesterday")),
            out var axis));

        Assert.Equal("relativeTime", axis!.TimeAxisKind);
        Assert.Equal("RelativeTimeSeconds", axis.CsvColumnName);
        Assert.Equal(2.0, axis.IncrementSeconds);
        Assert.Equal(0.0, axis.StartOffsetSeconds);
        Assert.Null(axis.StartTimeUtc);
        Assert.Equal("yesterday", axis.OriginalStartTimeText);
        Assert.Equal("String", axis.StartTimeSourceType);
        // Index 10 gives 0 + 10 * 2 = 20 seconds.
        Assert.Equal(20.0, axis.GetRelativeTimeSeconds(10));
    }

    [Fact]
    public void TryCreate_WithTimestampStartTime_IsAbsoluteUtc()
    {
        // Seconds equals TestTdmsFiles.StartSeconds; SecondFractions = 2^62 is a quarter of 2^64,
        // so 0.25 s, which matches the IsoUtc text.
        var start = new TdmsTimestampPropertyValue { Seconds = 3786912000, SecondFractions = 1UL << 62, IsoUtc = "2024-01-01T00:00:00.2500000Z" };

        Assert.True(TdmsWaveformTimeAxis.TryCreate(
            Channel(("wf_increment", 0.5), ("wf_start_offset", 1.5), ("wf_start_time", start)),
            out var axis));

        Assert.Equal("absoluteUtc", axis!.TimeAxisKind);
        Assert.Equal("TimestampUtc", axis.CsvColumnName);
        Assert.Equal("TdmsTimestamp", axis.StartTimeSourceType);
        Assert.Equal(start.ToString(), axis.OriginalStartTimeText);
        Assert.Equal("2024-01-01T00:00:00.2500000Z", TdmsWaveformTimeAxis.FormatTimestampUtc(axis.StartTimeUtc!.Value));
        // The start offset is included: 1.5 + 4 * 0.5 = 3.5 seconds.
        Assert.Equal(3.5, axis.GetRelativeTimeSeconds(4));
    }
}
