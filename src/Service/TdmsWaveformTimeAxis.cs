using System.Globalization;
using System.Numerics;

using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// The time axis a channel's waveform properties describe. A channel has one only when
/// wf_increment holds a finite number greater than zero; wf_start_time, when it is a TDMS
/// timestamp, makes the axis absolute UTC, otherwise it is relative seconds. The helper's
/// write-csv follows the same rule.
/// </summary>
internal sealed class TdmsWaveformTimeAxis
{
    private static readonly DateTime TdmsEpochUtc = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private TdmsWaveformTimeAxis()
    {
    }

    public string TimeAxisKind { get; private set; } = "relativeTime";

    public string CsvColumnName { get; private set; } = "RelativeTimeSeconds";

    public double IncrementSeconds { get; private set; }

    public double StartOffsetSeconds { get; private set; }

    public DateTime? StartTimeUtc { get; private set; }

    public string? OriginalStartTimeText { get; private set; }

    public string? StartTimeSourceType { get; private set; }

    public static bool TryCreate(TdmsChannelInfo channelInfo, out TdmsWaveformTimeAxis? timeAxis)
    {
        timeAxis = null;

        if (!TryGetFiniteNumber(channelInfo.Properties, "wf_increment", out double increment) ||
            increment <= 0)
        {
            return false;
        }

        timeAxis = new TdmsWaveformTimeAxis
        {
            IncrementSeconds = increment,
            StartOffsetSeconds =
                TryGetFiniteNumber(channelInfo.Properties, "wf_start_offset", out double offset) ? offset : 0
        };

        if (channelInfo.Properties.TryGetValue("wf_start_time", out object? startTime) && startTime is not null)
        {
            timeAxis.OriginalStartTimeText = Convert.ToString(startTime, CultureInfo.InvariantCulture);
            timeAxis.StartTimeSourceType = startTime is TdmsTimestampPropertyValue
                ? "TdmsTimestamp"
                : startTime.GetType().Name;

            if (startTime is TdmsTimestampPropertyValue timestamp)
            {
                timeAxis.TimeAxisKind = "absoluteUtc";
                timeAxis.CsvColumnName = "TimestampUtc";
                timeAxis.StartTimeUtc = ToDateTimeUtc(timestamp);
            }
        }

        return true;
    }

    public double GetRelativeTimeSeconds(long sampleIndex)
    {
        return StartOffsetSeconds + sampleIndex * IncrementSeconds;
    }

    public static string FormatTimestampUtc(DateTime timestampUtc)
    {
        return timestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 1904-01-01T00:00:00Z plus Seconds plus SecondFractions / 2^64 seconds, to the nearest tick
    /// below.
    /// </summary>
    private static DateTime ToDateTimeUtc(TdmsTimestampPropertyValue timestamp)
    {
        long fractionTicks = (long)((new BigInteger(timestamp.SecondFractions) * TimeSpan.TicksPerSecond) >> 64);
        return TdmsEpochUtc.AddTicks(checked(timestamp.Seconds * TimeSpan.TicksPerSecond + fractionTicks));
    }

    /// <summary>
    /// Floating-point and integer values (as the metadata converter gives them) count; Booleans and
    /// text do not.
    /// </summary>
    private static bool TryGetFiniteNumber(
        IReadOnlyDictionary<string, object> properties,
        string propertyName,
        out double value)
    {
        value = 0;

        if (!properties.TryGetValue(propertyName, out object? rawValue))
        {
            return false;
        }

        switch (rawValue)
        {
            case double doubleValue:
                value = doubleValue;
                break;
            case long or ulong:
                value = Convert.ToDouble(rawValue, CultureInfo.InvariantCulture);
                break;
            default:
                return false;
        }

        return double.IsFinite(value);
    }
}
