using System.Text.Json;
using System.Text.Json.Serialization;

namespace TdmsLite.Models;

/// <summary>
/// Root of the diagnostic report. Its properties carry no JsonPropertyName, so their JSON names
/// depend on the serializer options used to write it.
/// </summary>
internal sealed class TdmsDiagnosticReportDocument
{
    public string SchemaVersion { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ReportId { get; set; } = "";
    public string GeneratedAtUtc { get; set; } = "";
    public string ReportTrigger { get; set; } = "";
    public TdmsDiagnosticApplicationInfo Application { get; set; } = new();
    public TdmsDiagnosticBackendInfo Backend { get; set; } = new();
    public TdmsDiagnosticSourceFileInfo? SourceFile { get; set; }
    /// <summary>
    /// MetadataState and Privacy start as instances and are not null unless replaced. Metadata,
    /// Selection, LastOperation and Error stay null until a caller fills them.
    /// </summary>
    public TdmsDiagnosticMetadataState MetadataState { get; set; } = new();
    public TdmsDiagnosticMetadataInfo? Metadata { get; set; }
    public TdmsDiagnosticSelectionInfo? Selection { get; set; }
    public TdmsDiagnosticLastOperationInfo? LastOperation { get; set; }
    public TdmsDiagnosticErrorInfo? Error { get; set; }
    public string? FailureStage { get; set; }
    public TdmsDiagnosticPrivacyInfo Privacy { get; set; } = new();
}

internal sealed class TdmsDiagnosticApplicationInfo
{
    public string? Version { get; set; }
    public string? Build { get; set; }
    public string? OperatingSystem { get; set; }
    public string? OperatingSystemArchitecture { get; set; }
    public string? ProcessArchitecture { get; set; }
    public string? DotNetRuntime { get; set; }
}

internal sealed class TdmsDiagnosticBackendInfo
{
    public string? ProtocolVersion { get; set; }
    public string? MetadataSchemaVersion { get; set; }
    public string? QuickPreviewSchemaVersion { get; set; }
    public string? CsvSchemaVersion { get; set; }
    public string? ProgressSchemaVersion { get; set; }
    public string? HelperBuildId { get; set; }
    public string? HelperSha256 { get; set; }
    public string? PythonVersion { get; set; }
    public string? NumpyVersion { get; set; }
    public string? NpTdmsVersion { get; set; }
}

internal sealed class TdmsDiagnosticSourceFileInfo
{
    public string? FileName { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? LastWriteTimeUtc { get; set; }
}

internal sealed class TdmsDiagnosticMetadataState
{
    public bool MetadataSummarySucceeded { get; set; }
    /// <summary>
    /// These counts are nullable so that "not loaded" stays distinct from a loaded file with zero
    /// groups or channels.
    /// </summary>
    public int? LoadedGroupCount { get; set; }
    public int? LoadedChannelCount { get; set; }
}

internal sealed class TdmsDiagnosticMetadataInfo
{
    public Dictionary<string, TdmsDiagnosticPropertyInfo> FileProperties { get; set; } = new();
    /// <summary>
    /// FileProperties starts as an empty map, while group and channel maps stay null. This tells
    /// "no properties" apart from "not collected".
    /// </summary>
    public Dictionary<string, TdmsDiagnosticPropertyInfo>? GroupProperties { get; set; }
    public Dictionary<string, TdmsDiagnosticPropertyInfo>? ChannelProperties { get; set; }
}

internal sealed class TdmsDiagnosticPropertyInfo
{
    public string Type { get; set; } = "";
    /// <summary>
    /// Value is typed object, so System.Text.Json writes it using its runtime type.
    /// </summary>
    public object? Value { get; set; }
}

internal sealed class TdmsDiagnosticSelectionInfo
{
    public int? GroupIndex { get; set; }
    public string? GroupName { get; set; }
    public int? ChannelIndex { get; set; }
    public string? ChannelName { get; set; }
    public string? TdmsDataType { get; set; }
    public long? SampleCount { get; set; }
}

internal sealed class TdmsDiagnosticLastOperationInfo
{
    public string Operation { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string? GroupName { get; set; }
    public string? ChannelName { get; set; }
    public int? GroupCount { get; set; }
    public int? ChannelCount { get; set; }
    public int? RequestedMaxPointCount { get; set; }
    public int? ReturnedPointCount { get; set; }
    public int? NonFiniteSkippedCount { get; set; }
    public string? TdmsDataType { get; set; }
    public string? ChannelNumpyDataType { get; set; }
    public string? ValueNumpyDataType { get; set; }
    public string? ScalingState { get; set; }
    public string? ScalingSource { get; set; }
    public List<string>? ScaleTypes { get; set; }
    public string? TimeAxisKind { get; set; }
    public double? WfIncrement { get; set; }
    public double? WfStartOffset { get; set; }
    public string? StartTimestampUtc { get; set; }
    public string? EndTimestampUtc { get; set; }
    public long? StartIndex { get; set; }
    public int? RequestedCount { get; set; }
    public long? WrittenRowCount { get; set; }
    public int? ChunkSize { get; set; }
    public int? ChunkCount { get; set; }
    public string? CsvFormat { get; set; }
    public string? OutputFileName { get; set; }
    public long? OutputFileSizeBytes { get; set; }
}

internal sealed class TdmsDiagnosticErrorInfo
{
    public string? ErrorCode { get; set; }
    public string? ExceptionType { get; set; }
    public string? TechnicalMessage { get; set; }
    public string? CSharpStackTrace { get; set; }
    public int? PythonExitCode { get; set; }
    public string? StandardError { get; set; }
    /// <summary>
    /// Each flag marks that the matching text field above was cut short, so a reader does not take
    /// partial text as the full value.
    /// </summary>
    public bool TechnicalMessageTruncated { get; set; }
    public bool CSharpStackTraceTruncated { get; set; }
    public bool StandardErrorTruncated { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can add to them without a null check.
    /// </summary>
    public List<TdmsDiagnosticInnerExceptionInfo> InnerExceptions { get; set; } = new();
    public List<TdmsDiagnosticValidationDifference> ValidationDifferences { get; set; } = new();
}

internal sealed class TdmsDiagnosticInnerExceptionInfo
{
    public string? ExceptionType { get; set; }
    public string? Message { get; set; }
    public string? StackTrace { get; set; }
}

internal sealed class TdmsDiagnosticValidationDifference
{
    public string FieldName { get; set; } = "";
    /// <summary>
    /// Like Value above, these are serialized by their runtime type.
    /// </summary>
    public object? ExpectedValue { get; set; }
    public object? ActualValue { get; set; }
}

internal sealed class TdmsDiagnosticPrivacyInfo
{
    /// <summary>
    /// All flags default to false. Each one states whether the report holds that kind of data, and
    /// they are only true once set.
    /// </summary>
    public bool RawSampleValuesIncluded { get; set; }
    public bool SourceFullPathIncluded { get; set; }
    public bool LocalPathsMasked { get; set; }
    public bool FullFileHashCalculated { get; set; }
}
