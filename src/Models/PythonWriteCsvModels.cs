using System.Text.Json.Serialization;

namespace TdmsLite.Models;

/// <summary>
/// Parsed from the helper script's JSON. The wire names are fixed by JsonPropertyName, so renaming
/// a C# property does not change the key it reads, and a key that changes on the helper side leaves
/// the default value.
/// </summary>
internal sealed class PythonWriteCsvResult
{
    [JsonPropertyName("csvSchemaVersion")]
    public string CsvSchemaVersion { get; set; } = string.Empty;

    [JsonPropertyName("helperBuildId")]
    public string HelperBuildId { get; set; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("fileSizeBytes")]
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// System.Text.Json only reads ISO 8601 text here. A missing key leaves
    /// default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("lastWriteTimeUtc")]
    public DateTimeOffset LastWriteTimeUtc { get; set; }

    [JsonPropertyName("pythonVersion")]
    public string PythonVersion { get; set; } = string.Empty;

    [JsonPropertyName("npTdmsVersion")]
    public string NpTdmsVersion { get; set; } = string.Empty;

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;

    [JsonPropertyName("channelName")]
    public string ChannelName { get; set; } = string.Empty;

    [JsonPropertyName("tdmsDataType")]
    public string TdmsDataType { get; set; } = string.Empty;

    [JsonPropertyName("channelNumpyDataType")]
    public string ChannelNumpyDataType { get; set; } = string.Empty;

    [JsonPropertyName("valueNumpyDataType")]
    public string ValueNumpyDataType { get; set; } = string.Empty;

    [JsonPropertyName("scalingState")]
    public string ScalingState { get; set; } = string.Empty;

    /// <summary>
    /// Unlike ScalingState, this may be null in the helper output.
    /// </summary>
    [JsonPropertyName("scalingSource")]
    public string? ScalingSource { get; set; }

    [JsonPropertyName("scaleTypes")]
    public List<string> ScaleTypes { get; set; } = new();

    [JsonPropertyName("sampleCount")]
    public long SampleCount { get; set; }

    [JsonPropertyName("startIndex")]
    public long StartIndex { get; set; }

    /// <summary>
    /// RequestedCount is int while StartIndex and WrittenRowCount are long. A single request
    /// therefore stays within int range even when the start index does not.
    /// </summary>
    [JsonPropertyName("requestedCount")]
    public int RequestedCount { get; set; }

    [JsonPropertyName("writtenRowCount")]
    public long WrittenRowCount { get; set; }

    /// <summary>
    /// Taken as reported by the helper; it is not recomputed from StartIndex and WrittenRowCount.
    /// </summary>
    [JsonPropertyName("endIndexInclusive")]
    public long EndIndexInclusive { get; set; }

    [JsonPropertyName("outputPath")]
    public string OutputPath { get; set; } = string.Empty;

    [JsonPropertyName("outputFileName")]
    public string OutputFileName { get; set; } = string.Empty;

    [JsonPropertyName("outputFileSizeBytes")]
    public long OutputFileSizeBytes { get; set; }

    [JsonPropertyName("csvFormat")]
    public string CsvFormat { get; set; } = string.Empty;

    [JsonPropertyName("encoding")]
    public string Encoding { get; set; } = string.Empty;

    [JsonPropertyName("lineEnding")]
    public string LineEnding { get; set; } = string.Empty;

    [JsonPropertyName("chunkSize")]
    public int ChunkSize { get; set; }

    [JsonPropertyName("chunkCount")]
    public int ChunkCount { get; set; }

    [JsonPropertyName("timeAxisKind")]
    public string TimeAxisKind { get; set; } = string.Empty;

    [JsonPropertyName("wfIncrement")]
    public double? WfIncrement { get; set; }

    [JsonPropertyName("wfStartOffset")]
    public double? WfStartOffset { get; set; }

    [JsonPropertyName("relativeTimeIncluded")]
    public bool RelativeTimeIncluded { get; set; }

    [JsonPropertyName("startTimestampUtc")]
    public string? StartTimestampUtc { get; set; }

    [JsonPropertyName("endTimestampUtc")]
    public string? EndTimestampUtc { get; set; }

    /// <summary>
    /// Timings default to NaN so that a timing the helper omits stays distinct from 0 ms. With
    /// default serializer options, writing NaN back out to JSON throws.
    /// </summary>
    [JsonPropertyName("preparationElapsedMilliseconds")]
    public double PreparationElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("readElapsedMilliseconds")]
    public double ReadElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("formatWriteElapsedMilliseconds")]
    public double FormatWriteElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("fastValueFormatElapsedMilliseconds")]
    public double FastValueFormatElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("fastTimeAxisFormatElapsedMilliseconds")]
    public double FastTimeAxisFormatElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("fastRowBuildElapsedMilliseconds")]
    public double FastRowBuildElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("fastStreamWriteElapsedMilliseconds")]
    public double FastStreamWriteElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("numericFastPathUsed")]
    public bool NumericFastPathUsed { get; set; }

    [JsonPropertyName("flushElapsedMilliseconds")]
    public double FlushElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("fsyncElapsedMilliseconds")]
    public double FsyncElapsedMilliseconds { get; set; } = double.NaN;

    [JsonPropertyName("writeElapsedMilliseconds")]
    public double WriteElapsedMilliseconds { get; set; } = double.NaN;
}

/// <summary>
/// Csv starts as an empty instance, so code that reads it after a failed run sees default values,
/// not null.
/// </summary>
internal sealed class PythonWriteCsvRunResult
{
    public int ExitCode { get; set; }

    public PythonWriteCsvResult Csv { get; set; } = new();

    public string StandardError { get; set; } = string.Empty;
}
