/*
 * Sends a metadata-summary command to the Python helper through PythonHelperProcessRunner and
 * turns the JSON Lines it prints into a checked PythonMetadataSummary. ReadSummaryAsync builds a
 * request with a fresh requestId, parses every stdout line, rejects any line whose requestId,
 * protocol version or command differ, and keeps the last result or error event. It then checks the
 * helper's ok flag, the exit code, the presence of data, the schema version and the build id,
 * after which ValidateMetadataSummary walks the file, group and channel levels, comparing declared
 * counts with list sizes and checking each property value. Every failure becomes a
 * PythonHelperException built by CreateException.
 */
using System.Text.Json;

using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Python helperへ metadata-summary requestを送り、
/// 標準出力の JSON Lines から最終応答を読み取るクライアントです。
/// このクラスではmetadata取得だけを行います。
/// </summary>
internal sealed class PythonMetadataHelperClient
{
    /// <summary>
    /// Written into the request and required to come back unchanged in every parsed message.
    /// </summary>
    private const string MetadataSummaryCommand = "metadata-summary";
    /// <summary>
    /// The runner holds no fields, so each ReadSummaryAsync call starts its own helper process.
    /// </summary>
    private readonly PythonHelperProcessRunner _processRunner = new();

    /// <summary>
    /// .NET側が現在理解している通信規約のバージョンです。
    /// Pythonヘルパーから返された値を照合するために使います。
    /// </summary>
    internal const string ProtocolVersion = "0.1";

    /// <summary>
    /// .NET側が現在受け付けるmetadata取得結果のスキーマバージョンです。
    /// Python helperが返したmetadataSchemaVersionと照合します。
    /// </summary>
    internal const string ExpectedMetadataSchemaVersion = "1.0";

    /// <summary>
    /// Only the TDMS path is checked here, and only for being blank, not for existing; the
    /// executable and helper paths are checked by the runner.
    /// </summary>
    public async Task<PythonMetadataSummaryRunResult> ReadSummaryAsync(
        string pythonExePath,
        string helperScriptPath,
        string tdmsFilePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tdmsFilePath))
        {
            throw new ArgumentException(
                "The TDMS file path is empty.",
                nameof(tdmsFilePath));
        }

        // Format "N" gives 32 hex digits without hyphens; a new id per call lets replies be tied
        // to this request alone.
        var requestId = Guid.NewGuid().ToString("N");

        var request =
            new PythonHelperRequest<PythonMetadataSummaryParameters>
            {
                ProtocolVersion = ProtocolVersion,
                RequestId = requestId,
                Command = MetadataSummaryCommand,
                Parameters =
                    new PythonMetadataSummaryParameters
                    {
                        FilePath = tdmsFilePath
                    }
            };

        var requestJson = JsonSerializer.Serialize(request);

        // No line callback is passed, so progress lines are examined here only after the process
        // has exited.
        var processResult = await _processRunner.RunAsync(
            pythonExePath,
            helperScriptPath,
            requestJson,
            cancellationToken);

        PythonHelperMessage<PythonMetadataSummary>? finalMessage =
            null;

        // Every kept line must be valid JSON; a single non-JSON line fails the whole call rather
        // than being skipped.
        foreach (var outputLine in processResult.StandardOutputLines)
        {
            PythonHelperMessage<PythonMetadataSummary>? message;

            try
            {
                message =
                    JsonSerializer.Deserialize<
                        PythonHelperMessage<PythonMetadataSummary>>(outputLine);
            }
            catch (JsonException jsonException)
            {
                throw CreateException(
                    "INVALID_JSON_RESPONSE",
                    "The Python helper returned a non-JSON response.",
                    processResult,
                    jsonException);
            }

            // A line holding the JSON literal null deserializes to null and is skipped.
            if (message == null)
            {
                continue;
            }

            // .NET側が送信したrequestIdとPython helper側のrequestIdが一致するか必ず確認します。
            // 古い応答や別requestの応答が混入しても、採用しないようにします。
            if (!string.Equals(
                    message.RequestId,
                    requestId,
                    StringComparison.Ordinal))
            {
                throw CreateException(
                    "REQUEST_ID_MISMATCH",
                    "The Python helper requestId does not match the request.",
                    processResult);
            }

            // .NET側とPython helper側の通信規約バージョンが一致するか必ず確認します。
            if (!string.Equals(
                    message.ProtocolVersion,
                    ProtocolVersion,
                    StringComparison.Ordinal))
            {
                throw CreateException(
                    "PROTOCOL_VERSION_MISMATCH",
                    "The Python helper protocolVersion does not match the C# client.",
                    processResult);
            }

            // These checks apply to every line, so a progress or log line carrying another command
            // fails the call just as a final reply would.
            if (!string.Equals(
                    message.Command,
                    MetadataSummaryCommand,
                    StringComparison.Ordinal))
            {
                throw CreateException(
                    "COMMAND_MISMATCH",
                    "The Python helper command does not match the request.",
                    processResult);
            }

            // result・errorはそれぞれPythonヘルパーが標準化した最終応答なので、
            // 途中通知(progress)や診断(log)が含まれていた場合は、それらを最終応答として
            // 扱わず、最後のresultまたはerrorだけをこの要求の結果として採用します。
            if (message.Event is
                "result" or
                "error")
            {
                // Later result or error lines replace earlier ones; if a result is followed by an
                // error, the error is what gets judged.
                finalMessage = message;
            }
        }

        if (finalMessage == null)
        {
            throw CreateException(
                "FINAL_RESPONSE_NOT_FOUND",
                "The Python helper did not return a final response.",
                processResult);
        }

        // An error event fails even when ok is true, and ok false fails even on a result event.
        // The helper's own code and message are used when present, otherwise generic fallbacks.
        // This runs before the exit-code check, so a helper that reports an error and exits
        // nonzero surfaces its own code.
        if (!finalMessage.Ok ||
            finalMessage.Event == "error")
        {
            var errorCode =
                finalMessage.Error?.Code
                ?? "PYTHON_HELPER_ERROR";

            var technicalMessage =
                finalMessage.Error?.TechnicalMessage
                ?? "The Python helper returned an error.";

            throw CreateException(
                errorCode,
                technicalMessage,
                processResult);
        }

        // A successful result is still rejected when the process exit code is not zero.
        if (processResult.ExitCode != 0)
        {
            throw CreateException(
                "NON_ZERO_EXIT_CODE",
                $"The Python helper exited with code {processResult.ExitCode}.",
                processResult);
        }

        if (finalMessage.Data == null)
        {
            throw CreateException(
                "RESULT_DATA_NOT_FOUND",
                "The successful response from the Python helper does not contain data.",
                processResult);
        }

        // metadataSchemaVersionが.NET側の対応バージョンと一致するか確認します。
        if (!string.Equals(
                finalMessage.Data.MetadataSchemaVersion,
                ExpectedMetadataSchemaVersion,
                StringComparison.Ordinal))
        {
            throw CreateException(
                "METADATA_SCHEMA_VERSION_MISMATCH",
                "The Python helper metadataSchemaVersion does not match the supported version. " +
                $"expected={ExpectedMetadataSchemaVersion}, actual={finalMessage.Data.MetadataSchemaVersion}",
                processResult);
        }

        // A blank build id is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(finalMessage.Data.HelperBuildId))
        {
            throw CreateException(
                "HELPER_BUILD_ID_NOT_FOUND",
                "The Python helper metadata response does not contain helperBuildId.",
                processResult);
        }

        // Structural checks run only once the envelope has passed, so Data is known to be non-null
        // here.
        ValidateMetadataSummary(
            finalMessage.Data,
            processResult);

        // Stdout lines are not carried into the result; stderr is kept even on success.
        return new PythonMetadataSummaryRunResult
        {
            Summary = finalMessage.Data,
            ExitCode = processResult.ExitCode,
            StandardError = processResult.StandardError
        };
    }

    /// <summary>
    /// Order matters: each list is null-checked before its Count is compared or it is iterated, and
    /// Warnings is null-checked before the property loops so the final warning pass can rely on it.
    /// For example, a propertyCount of 3 with two dictionary entries fails at the first count
    /// comparison.
    /// </summary>
    private static void ValidateMetadataSummary(
        PythonMetadataSummary summary,
        PythonHelperProcessResult processResult)
    {
        if (summary.Properties == null)
        {
            throw CreateException(
                "FILE_PROPERTY_LIST_NOT_FOUND",
                "The Python helper metadata response does not contain File Properties.",
                processResult);
        }

        if (summary.PropertyCount != summary.Properties.Count)
        {
            throw CreateException(
                "FILE_PROPERTY_COUNT_MISMATCH",
                "The Python helper File propertyCount does not match the number of properties.",
                processResult);
        }

        if (summary.Groups == null)
        {
            throw CreateException(
                "GROUP_LIST_NOT_FOUND",
                "The Python helper metadata response does not contain groups.",
                processResult);
        }

        if (summary.Warnings == null)
        {
            throw CreateException(
                "WARNING_LIST_NOT_FOUND",
                "The Python helper metadata response does not contain warnings.",
                processResult);
        }

        ValidatePropertyValues(
            "File",
            summary.Properties,
            processResult);

        if (summary.GroupCount != summary.Groups.Count)
        {
            throw CreateException(
                "GROUP_COUNT_MISMATCH",
                "The Python helper groupCount does not match the number of items in the groups array.",
                processResult);
        }

        // Accumulated as long across all groups and compared with the file-level channelCount at
        // the end; groups with 2 and 3 channels require channelCount 5.
        var totalChannelCount = 0L;

        foreach (var group in summary.Groups)
        {
            if (group.Properties == null)
            {
                throw CreateException(
                    "GROUP_PROPERTY_LIST_NOT_FOUND",
                    $"Group '{group.Name}' does not contain properties.",
                    processResult);
            }

            if (group.PropertyCount != group.Properties.Count)
            {
                throw CreateException(
                    "GROUP_PROPERTY_COUNT_MISMATCH",
                    $"Group '{group.Name}' propertyCount " +
                    "does not match the number of properties.",
                    processResult);
            }

            if (group.Channels == null)
            {
                throw CreateException(
                    "CHANNEL_LIST_NOT_FOUND",
                    $"Group '{group.Name}' does not contain channels.",
                    processResult);
            }

            ValidatePropertyValues(
                $"Group '{group.Name}'",
                group.Properties,
                processResult);

            if (group.ChannelCount != group.Channels.Count)
            {
                throw CreateException(
                    "GROUP_CHANNEL_COUNT_MISMATCH",
                    $"Group '{group.Name}' channelCount " +
                    "does not match the number of items in its channels array.",
                    processResult);
            }

            totalChannelCount += group.Channels.Count;

            foreach (var channel in group.Channels)
            {
                // Zero samples are allowed; only negative counts are rejected.
                if (channel.SampleCount < 0)
                {
                    throw CreateException(
                        "INVALID_SAMPLE_COUNT",
                        $"Channel '{group.Name}/{channel.Name}' " +
                        "has a negative SampleCount.",
                        processResult);
                }

                if (channel.Properties == null)
                {
                    throw CreateException(
                        "CHANNEL_PROPERTY_LIST_NOT_FOUND",
                        $"Channel '{group.Name}/{channel.Name}' " +
                        "does not contain properties.",
                        processResult);
                }

                if (channel.PropertyCount != channel.Properties.Count)
                {
                    throw CreateException(
                        "CHANNEL_PROPERTY_COUNT_MISMATCH",
                        $"Channel '{group.Name}/{channel.Name}' " +
                        "propertyCount does not match the number of properties.",
                        processResult);
                }

                ValidatePropertyValues(
                    $"Channel '{group.Name}/{channel.Name}'",
                    channel.Properties,
                    processResult);
            }
        }

        if (summary.ChannelCount != totalChannelCount)
        {
            throw CreateException(
                "CHANNEL_COUNT_MISMATCH",
                "The Python helper channelCount does not match " +
                "the total number of Channels in all Groups.",
                processResult);
        }

        ValidateMetadataWarnings(
            summary.Warnings,
            processResult);
    }

    /// <summary>
    /// Checks each property of one container: the value object, valueKind and pythonTypeName must
    /// be present, and the field that matches valueKind must hold a usable value. An empty
    /// dictionary passes; targetName only labels the error message.
    /// </summary>
    private static void ValidatePropertyValues(
        string targetName,
        IReadOnlyDictionary<string, PythonPropertyValue> properties,
        PythonHelperProcessResult processResult)
    {
        foreach (var property in properties)
        {
            var propertyName = property.Key;
            var propertyValue = property.Value;

            if (propertyValue == null)
            {
                throw CreateException(
                    "PROPERTY_VALUE_NOT_FOUND",
                    $"{targetName} Property '{propertyName}' " +
                    "does not contain a value.",
                    processResult);
            }

            if (string.IsNullOrWhiteSpace(propertyValue.ValueKind))
            {
                throw CreateException(
                    "PROPERTY_VALUE_KIND_NOT_FOUND",
                    $"{targetName} Property '{propertyName}' " +
                    "does not contain valueKind.",
                    processResult);
            }

            if (string.IsNullOrWhiteSpace(propertyValue.PythonTypeName))
            {
                throw CreateException(
                    "PROPERTY_PYTHON_TYPE_NOT_FOUND",
                    $"{targetName} Property '{propertyName}' " +
                    "does not contain pythonTypeName.",
                    processResult);
            }

            switch (propertyValue.ValueKind)
            {
                case "string":
                    if (propertyValue.StringValue == null)
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "boolean":
                    if (propertyValue.BooleanValue == null)
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "integer":
                    // The integer arrives as text so that values above long.MaxValue survive; it
                    // passes if it parses as either long or ulong, so 18446744073709551615 passes
                    // only as ulong and -1 only as long. Null or non-numeric text fails both
                    // parses.
                    var isInt64 =
                        long.TryParse(
                            propertyValue.IntegerValue,
                            out _);

                    var isUint64 =
                        ulong.TryParse(
                            propertyValue.IntegerValue,
                            out _);

                    if (!isInt64 && !isUint64)
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "floatingPoint":
                    // Only finite doubles are accepted here; NaN and infinities have to arrive as
                    // specialFloatingPoint instead.
                    if (propertyValue.NumberValue == null ||
                        double.IsNaN(propertyValue.NumberValue.Value) ||
                        double.IsInfinity(propertyValue.NumberValue.Value))
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "specialFloatingPoint":
                    if (propertyValue.SpecialValue is not
                        ("NaN" or
                         "PositiveInfinity" or
                         "NegativeInfinity"))
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "timestamp":
                    // Seconds must be present and SecondFractions must parse as an unsigned 64-bit
                    // integer; the ISO text is not checked.
                    if (propertyValue.TimestampValue == null ||
                        propertyValue.TimestampValue.Seconds == null ||
                        !ulong.TryParse(
                            propertyValue.TimestampValue.SecondFractions,
                            out _))
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                case "unsupported":
                    if (propertyValue.DisplayText == null)
                    {
                        throw CreateInvalidPropertyException(
                            targetName,
                            propertyName,
                            propertyValue.ValueKind,
                            processResult);
                    }

                    break;

                // A null kind needs no value field.
                case "null":
                    break;

                // Matching is ordinal and case-sensitive, so any other spelling, such as a
                // different casing, counts as an unknown kind.
                default:
                    throw CreateException(
                        "UNKNOWN_PROPERTY_VALUE_KIND",
                        $"{targetName} Property '{propertyName}' " +
                        $"has an undefined valueKind '{propertyValue.ValueKind}'.",
                        processResult);
            }
        }
    }

    /// <summary>
    /// Shared wording for any kind whose matching field is missing or invalid.
    /// </summary>
    private static PythonHelperException CreateInvalidPropertyException(
        string targetName,
        string propertyName,
        string valueKind,
        PythonHelperProcessResult processResult)
    {
        return CreateException(
            "INVALID_PROPERTY_VALUE",
            $"{targetName} Property '{propertyName}' " +
            $"does not contain the value required for valueKind '{valueKind}'.",
            processResult);
    }

    private static void ValidateMetadataWarnings(
        IReadOnlyList<PythonMetadataWarning> warnings,
        PythonHelperProcessResult processResult)
    {
        foreach (var warning in warnings)
        {
            // A null entry in the list, or any of the five text fields being blank, fails the
            // whole response.
            if (warning == null ||
                string.IsNullOrWhiteSpace(warning.Code) ||
                string.IsNullOrWhiteSpace(warning.Scope) ||
                string.IsNullOrWhiteSpace(warning.PropertyName) ||
                string.IsNullOrWhiteSpace(warning.PythonTypeName) ||
                string.IsNullOrWhiteSpace(warning.Message))
            {
                throw CreateException(
                    "INVALID_METADATA_WARNING",
                    "The Python helper returned an incomplete metadata warning.",
                    processResult);
            }

            // Scope matching is case-sensitive and limited to file, group or channel.
            if (warning.Scope is not
                ("file" or "group" or "channel"))
            {
                throw CreateException(
                    "UNKNOWN_WARNING_SCOPE",
                    $"The Python helper returned an undefined warning scope '{warning.Scope}'.",
                    processResult);
            }
        }
    }

    /// <summary>
    /// Copies the exit code and stderr from the process result so that every thrown error carries
    /// the helper's diagnostics.
    /// </summary>
    private static PythonHelperException CreateException(
        string errorCode,
        string message,
        PythonHelperProcessResult processResult,
        Exception? innerException = null)
    {
        return new PythonHelperException(
            errorCode,
            message,
            processResult.ExitCode,
            processResult.StandardError,
            innerException);
    }
}

/// <summary>
/// Python helper 由来のエラーを標準化して例外として扱います。
/// </summary>
internal sealed class PythonHelperException : Exception
{
    /// <summary>
    /// Message and inner exception go to the base Exception; the other three values are read-only
    /// after construction.
    /// </summary>
    public PythonHelperException(
        string errorCode,
        string message,
        int exitCode,
        string standardError,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        ExitCode = exitCode;
        StandardError = standardError;
    }

    public string ErrorCode { get; }
    public int ExitCode { get; }
    public string StandardError { get; }
}
