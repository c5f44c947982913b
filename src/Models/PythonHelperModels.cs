/*
 * Defines the JSON line protocol spoken with the external helper process. A PythonHelperRequest
 * wraps one command's parameter object, and each line the helper prints back is read as a
 * PythonHelperMessage whose Data holds a result type such as PythonMetadataSummary,
 * PythonQuickPreviewResult or PythonWriteCsvProgress. Both result types inherit the build and
 * source-file fields of PythonHelperFileIdentity, so a caller can compare the file the helper read
 * with the file on disk. The ProcessResult and RunResult classes have no wire names; they pair raw
 * output lines or a parsed result with the process's exit code and standard error.
 */
using System.Text.Json.Serialization;

namespace TdmsLite.Models;

/// <summary>
/// One JSON request line written to the helper's standard input. The wire names are fixed by
/// JsonPropertyName, as in PythonWriteCsvResult.
/// </summary>
internal sealed class PythonHelperRequest<T>
{
    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; set; } = string.Empty;

    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Serialized under "parameters" with the wire names of T. With T set to
    /// PythonWriteCsvParameters, for example, the object carries filePath, groupName, channelName,
    /// startIndex, count and outputPath.
    /// </summary>
    [JsonPropertyName("parameters")]
    public T? Parameters { get; set; }
}

/// <summary>
/// One JSON line read from the helper's standard output: a result, an error or a progress event.
/// </summary>
internal sealed class PythonHelperMessage<T>
{
    [JsonPropertyName("protocolVersion")]
    public string? ProtocolVersion { get; set; }

    [JsonPropertyName("requestId")]
    public string? RequestId { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("event")]
    public string? Event { get; set; }

    /// <summary>
    /// A line without an "ok" field deserializes as false, so it reads as not successful.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Stays null when the line omits "data"; T is the result type the caller expects for the
    /// command.
    /// </summary>
    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public PythonHelperError? Error { get; set; }
}

internal sealed class PythonHelperError
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("technicalMessage")]
    public string? TechnicalMessage { get; set; }
}

/// <summary>
/// Not read from the wire, since it has no JsonPropertyName attributes. It collects what a finished
/// helper process left: its exit code, its standard-output lines and its standard error as one
/// string.
/// </summary>
internal sealed class PythonHelperProcessResult
{
    public int ExitCode { get; set; }

    public List<string> StandardOutputLines { get; set; } = new();

    public string StandardError { get; set; } = string.Empty;
}

internal sealed class PythonMetadataSummaryParameters
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = string.Empty;
}

internal sealed class PythonQuickPreviewParameters
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = string.Empty;

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;

    [JsonPropertyName("channelName")]
    public string ChannelName { get; set; } = string.Empty;

    [JsonPropertyName("maxPointCount")]
    public int MaxPointCount { get; set; }
}

internal sealed class PythonWriteCsvParameters
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = string.Empty;

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;

    [JsonPropertyName("channelName")]
    public string ChannelName { get; set; } = string.Empty;

    /// <summary>
    /// startIndex is a long so a slice can start past int range in a long channel. count is an int,
    /// so one request asks for at most 2147483647 rows.
    /// </summary>
    [JsonPropertyName("startIndex")]
    public long StartIndex { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("outputPath")]
    public string OutputPath { get; set; } = string.Empty;
}

/// <summary>
/// The helper build and the source file as the helper saw it, sent with every metadata-summary
/// and quick-preview result.
/// </summary>
internal abstract class PythonHelperFileIdentity
{
    [JsonPropertyName("helperBuildId")]
    public string HelperBuildId { get; set; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Size and last write time let the caller tell whether the file changed after the helper read
    /// it; the tests pass both to TdmsSourceFileIdentityValidator.IsUnchanged.
    /// </summary>
    [JsonPropertyName("fileSizeBytes")]
    public long FileSizeBytes { get; set; }

    [JsonPropertyName("lastWriteTimeUtc")]
    public DateTimeOffset LastWriteTimeUtc { get; set; }

    [JsonPropertyName("pythonVersion")]
    public string PythonVersion { get; set; } = string.Empty;

    [JsonPropertyName("npTdmsVersion")]
    public string NpTdmsVersion { get; set; } = string.Empty;
}

/// <summary>
/// Data of a metadata-summary result. Lists stay null when the helper omits them, so the client
/// can tell a missing list from an empty one.
/// </summary>
internal sealed class PythonMetadataSummary : PythonHelperFileIdentity
{
    [JsonPropertyName("metadataSchemaVersion")]
    public string MetadataSchemaVersion { get; set; } = string.Empty;

    /// <summary>
    /// The null! initializer means the property stays null when "properties" is absent, because the
    /// deserializer sets only the members found in the JSON. Readers must check for null despite
    /// the non-nullable type.
    /// </summary>
    [JsonPropertyName("properties")]
    public Dictionary<string, PythonPropertyValue> Properties { get; set; } = null!;

    /// <summary>
    /// Sent apart from the dictionary, so the count is known even when Properties is null.
    /// </summary>
    [JsonPropertyName("propertyCount")]
    public int PropertyCount { get; set; }

    [JsonPropertyName("groups")]
    public List<PythonMetadataGroup> Groups { get; set; } = null!;

    [JsonPropertyName("groupCount")]
    public int GroupCount { get; set; }

    [JsonPropertyName("channelCount")]
    public int ChannelCount { get; set; }

    /// <summary>
    /// In the tests a complex-number file property yields exactly one warning, with scope "file",
    /// the property's name and type name "complex".
    /// </summary>
    [JsonPropertyName("warnings")]
    public List<PythonMetadataWarning> Warnings { get; set; } = null!;
}

internal sealed class PythonMetadataGroup
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("properties")]
    public Dictionary<string, PythonPropertyValue> Properties { get; set; } = null!;

    [JsonPropertyName("propertyCount")]
    public int PropertyCount { get; set; }

    [JsonPropertyName("channels")]
    public List<PythonMetadataChannel> Channels { get; set; } = null!;

    [JsonPropertyName("channelCount")]
    public int ChannelCount { get; set; }
}

internal sealed class PythonMetadataChannel
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("tdmsDataType")]
    public string TdmsDataType { get; set; } = string.Empty;

    /// <summary>
    /// A long, because a channel's sample count can exceed int range.
    /// </summary>
    [JsonPropertyName("sampleCount")]
    public long SampleCount { get; set; }

    [JsonPropertyName("properties")]
    public Dictionary<string, PythonPropertyValue> Properties { get; set; } = null!;

    [JsonPropertyName("propertyCount")]
    public int PropertyCount { get; set; }
}

/// <summary>
/// Pairs a parsed summary with the helper's exit code and standard error. Summary starts as an
/// empty object rather than null.
/// </summary>
internal sealed class PythonMetadataSummaryRunResult
{
    public PythonMetadataSummary Summary { get; set; } = new();

    public int ExitCode { get; set; }

    public string StandardError { get; set; } = string.Empty;
}

/// <summary>
/// One property value; ValueKind says which of the other fields carries it.
/// </summary>
internal sealed class PythonPropertyValue
{
    [JsonPropertyName("valueKind")]
    public string ValueKind { get; set; } = string.Empty;

    [JsonPropertyName("pythonTypeName")]
    public string PythonTypeName { get; set; } = string.Empty;

    [JsonPropertyName("stringValue")]
    public string? StringValue { get; set; }

    [JsonPropertyName("booleanValue")]
    public bool? BooleanValue { get; set; }

    /// <summary>
    /// Held as text rather than as a JSON number, so integers wider than double's 53-bit mantissa
    /// arrive exact. The tests read ulong.MaxValue, 18446744073709551615, back unchanged after
    /// conversion.
    /// </summary>
    [JsonPropertyName("integerValue")]
    public string? IntegerValue { get; set; }

    [JsonPropertyName("numberValue")]
    public double? NumberValue { get; set; }

    [JsonPropertyName("specialValue")]
    public string? SpecialValue { get; set; }

    [JsonPropertyName("timestampValue")]
    public PythonPropertyTimestampValue? TimestampValue { get; set; }

    [JsonPropertyName("displayText")]
    public string? DisplayText { get; set; }
}

internal sealed class PythonPropertyTimestampValue
{
    [JsonPropertyName("seconds")]
    public long? Seconds { get; set; }

    /// <summary>
    /// Held as text so the full unsigned 64-bit fraction survives. It counts units of 2^-64 second;
    /// the tests read 2^63 for a timestamp whose isoUtc ends in .5000000Z, which is half a second.
    /// </summary>
    [JsonPropertyName("secondFractions")]
    public string? SecondFractions { get; set; }

    [JsonPropertyName("isoUtc")]
    public string? IsoUtc { get; set; }
}

internal sealed class PythonMetadataWarning
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("scope")]
    public string Scope { get; set; } = string.Empty;

    [JsonPropertyName("propertyName")]
    public string PropertyName { get; set; } = string.Empty;

    [JsonPropertyName("pythonTypeName")]
    public string PythonTypeName { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Data of a quick-preview result. Lists stay null when the helper omits them.
/// </summary>
internal sealed class PythonQuickPreviewResult : PythonHelperFileIdentity
{
    [JsonPropertyName("previewSchemaVersion")]
    public string PreviewSchemaVersion { get; set; } = string.Empty;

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

    [JsonPropertyName("scalingSource")]
    public string? ScalingSource { get; set; }

    /// <summary>
    /// Unlike the lists further down, this one starts empty rather than null. The tests see it
    /// empty for an unscaled channel and as ["Linear"] for a linearly scaled one.
    /// </summary>
    [JsonPropertyName("scaleTypes")]
    public List<string> ScaleTypes { get; set; } = new();

    [JsonPropertyName("sampleCount")]
    public long SampleCount { get; set; }

    [JsonPropertyName("requestedMaxPointCount")]
    public int RequestedMaxPointCount { get; set; }

    /// <summary>
    /// For 3000 samples and a requested maximum of 1000, the tests see 1000 returned points with
    /// IsReduced true.
    /// </summary>
    [JsonPropertyName("returnedPointCount")]
    public int ReturnedPointCount { get; set; }

    [JsonPropertyName("isReduced")]
    public bool IsReduced { get; set; }

    [JsonPropertyName("selectionMethod")]
    public string SelectionMethod { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to NaN, so a result without timing reads as unknown rather than as zero
    /// milliseconds.
    /// </summary>
    [JsonPropertyName("pointReadElapsedMilliseconds")]
    public double PointReadElapsedMilliseconds { get; set; } = double.NaN;

    /// <summary>
    /// Holds the sample index of each returned point, parallel to whichever value list is filled.
    /// For 3000 samples reduced to 1000 points the tests see 0, 3, 6, … ending at 2999.
    /// </summary>
    [JsonPropertyName("indices")]
    public List<long> Indices { get; set; } = null!;

    /// <summary>
    /// Filled for float64 values, with null wherever a sample is not finite. It is empty for an
    /// int64 channel, whose values arrive in Int64Values so that numbers past 2^53 stay exact.
    /// </summary>
    [JsonPropertyName("values")]
    public List<double?> Values { get; set; } = null!;

    [JsonPropertyName("int64Values")]
    public List<long> Int64Values { get; set; } = null!;

    [JsonPropertyName("uint64Values")]
    public List<ulong> Uint64Values { get; set; } = null!;
}

/// <summary>
/// Same pairing as PythonMetadataSummaryRunResult, with Preview starting as an empty object.
/// </summary>
internal sealed class PythonQuickPreviewRunResult
{
    public PythonQuickPreviewResult Preview { get; set; } = new();

    public int ExitCode { get; set; }

    public string StandardError { get; set; } = string.Empty;
}

internal sealed class PythonWriteCsvProgress
{
    [JsonPropertyName("progressSchemaVersion")]
    public string ProgressSchemaVersion { get; set; } = string.Empty;

    [JsonPropertyName("requestedCount")]
    public int RequestedCount { get; set; }

    [JsonPropertyName("writtenRowCount")]
    public long WrittenRowCount { get; set; }
}
