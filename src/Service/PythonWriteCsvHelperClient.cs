/*
 * Runs a Python helper that exports a range of samples from one TDMS channel to CSV, then checks
 * its JSON reply before the file is put in place. WriteCsvAsync checks the arguments, builds a
 * one-line request with a fresh request id, and passes it to the process runner. Each stdout line
 * is parsed as a helper message. Progress lines can be forwarded through TryReportProgressLine,
 * and the last result or error line decides the outcome. The helper's data goes to a temporary
 * file next to the destination. After all checks and the caller's validateBeforeCommit callback
 * pass, the temporary file is moved over the destination; on any failure it is deleted.
 */
using System.IO;
using System.Text.Json;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Calls python-helper/write_tdms_csv.py and handles the TDMSSLICE-JSON CSV export response.
/// </summary>
internal sealed class PythonWriteCsvHelperClient
{
    /// <summary>
    /// Sent in every request, and every reply line must echo it exactly, or the reply is rejected
    /// (or, for progress, ignored).
    /// </summary>
    private const string ProtocolVersion = "0.1";
    /// <summary>
    /// Compared ordinally against csvSchemaVersion in the final result, so "1.5" and "1.50" do not
    /// match. Internal, so other classes in the assembly can read the same value.
    /// </summary>
    internal const string ExpectedCsvSchemaVersion = "1.5";
    /// <summary>
    /// A progress line with any other progressSchemaVersion is dropped silently rather than failing
    /// the export.
    /// </summary>
    internal const string ExpectedProgressSchemaVersion = "1.0";
    /// <summary>
    /// Used as the request command and required as the command on every reply line.
    /// </summary>
    private const string WriteCsvCommand = "write-csv";
    /// <summary>
    /// Expected csvFormat header texts. ValidateCsvFormat picks one by time-axis kind and by
    /// whether the channel is complex. Complex layouts replace the Value column with Real and
    /// Imaginary.
    /// </summary>
    private const string IndexValueCsvFormat = "Index,Value";
    private const string RelativeTimeCsvFormat = "Index,RelativeTimeSeconds,Value";
    private const string AbsoluteUtcCsvFormat = "Index,TimestampUtc,Value";
    private const string ComplexIndexValueCsvFormat = "Index,Real,Imaginary";
    private const string ComplexRelativeTimeCsvFormat = "Index,RelativeTimeSeconds,Real,Imaginary";
    private const string ComplexAbsoluteUtcCsvFormat = "Index,TimestampUtc,Real,Imaginary";
    /// <summary>
    /// The helper must report this encoding name and the CRLF line ending exactly. No other
    /// encoding or line-ending value is accepted.
    /// </summary>
    private const string ExpectedEncoding = "utf-8-sig";
    private const string ExpectedLineEnding = "CRLF";
    /// <summary>
    /// Each TDMS data type name below is paired with the NumPy dtype names that
    /// ValidateCsvDataTypePair accepts for the channel and for its values.
    /// </summary>
    private const string DoubleTdmsDataType = "DoubleFloat";
    private const string DoubleWithUnitTdmsDataType = "DoubleFloatWithUnit";
    private const string DoubleNumpyDataType = "float64";
    private const string SingleTdmsDataType = "SingleFloat";
    private const string SingleWithUnitTdmsDataType = "SingleFloatWithUnit";
    private const string SingleNumpyDataType = "float32";
    private const string Int8TdmsDataType = "Int8";
    private const string Int8NumpyDataType = "int8";
    private const string Int16TdmsDataType = "Int16";
    private const string Int16NumpyDataType = "int16";
    private const string Int32TdmsDataType = "Int32";
    private const string Int32NumpyDataType = "int32";
    private const string Int64TdmsDataType = "Int64";
    private const string Int64NumpyDataType = "int64";
    private const string Uint8TdmsDataType = "Uint8";
    private const string Uint8NumpyDataType = "uint8";
    private const string Uint16TdmsDataType = "Uint16";
    private const string Uint16NumpyDataType = "uint16";
    private const string Uint32TdmsDataType = "Uint32";
    private const string Uint32NumpyDataType = "uint32";
    private const string Uint64TdmsDataType = "Uint64";
    private const string Uint64NumpyDataType = "uint64";
    private const string BooleanTdmsDataType = "Boolean";
    private const string BooleanNumpyDataType = "bool";
    private const string StringTdmsDataType = "String";
    private const string StringNumpyDataType = "object";
    private const string TimestampTdmsDataType = "TimeStamp";
    /// <summary>
    /// Channel-level dtype for TimeStamp channels. The per-value dtype is one of the two structured
    /// forms below.
    /// </summary>
    private const string TimestampChannelNumpyDataType = "datetime64[us]";
    /// <summary>
    /// little-endian structured scalar values preserve the NumPy dtype reported by the Python helper.
    /// </summary>
    private const string TimestampLittleEndianValueNumpyDataType =
        "[('second_fractions', '<u8'), ('seconds', '<i8')]";
    /// <summary>
    /// NumPy may include the source-byte-order specifier when TDMS produces a big-endian timestamp buffer.
    /// </summary>
    private const string TimestampBigEndianValueNumpyDataType =
        "[('seconds', '>i8'), ('second_fractions', '>u8')]";
    /// <summary>
    /// The two complex TDMS types also switch the CSV layout to the Real,Imaginary column variants.
    /// </summary>
    private const string ComplexSingleTdmsDataType = "ComplexSingleFloat";
    private const string ComplexSingleNumpyDataType = "complex64";
    private const string ComplexDoubleTdmsDataType = "ComplexDoubleFloat";
    private const string ComplexDoubleNumpyDataType = "complex128";
    /// <summary>
    /// The helper must report DaqMxRawData with both channel and value dtypes equal to
    /// DaqmxScaledNumpyDataType.
    /// </summary>
    private const string DaqmxRawTdmsDataType = "DaqMxRawData";
    /// <summary>
    /// DaqMxRawData channels are accepted only as float64 values.
    /// </summary>
    private const string DaqmxScaledNumpyDataType = DoubleNumpyDataType;

    /// <summary>
    /// One runner per client instance, used for each WriteCsvAsync call.
    /// </summary>
    private readonly PythonHelperProcessRunner _processRunner = new();

    /// <summary>
    /// Directly converts TDMS raw data into a CSV file and returns its sample count and actual output path.
    /// </summary>
    public async Task<PythonWriteCsvRunResult> WriteCsvAsync(
        string pythonExePath,
        string helperScriptPath,
        string tdmsFilePath,
        string groupName,
        string channelName,
        long startIndex,
        int count,
        string outputPath,
        CancellationToken cancellationToken,
        Action<PythonWriteCsvResult> validateBeforeCommit,
        IProgress<PythonWriteCsvProgress>? progress = null)
    {
        // Runs before any path or process work, so bad arguments fail with argument exceptions and
        // no temporary file name is ever created.
        ValidateRequestArguments(
            tdmsFilePath,
            groupName,
            channelName,
            startIndex,
            count,
            outputPath);

        // Checked here, not at the point of use, so a missing callback fails before the helper
        // process runs and writes anything.
        if (validateBeforeCommit is null)
        {
            throw new ArgumentNullException(nameof(validateBeforeCommit));
        }

        // Inclusive last index the helper must report. For example, startIndex 100 and count 50
        // give 149.
        long expectedEndIndexInclusive;

        try
        {
            // Evaluated left to right as (startIndex + count) - 1, so the addition itself must fit
            // in Int64. A start of long.MaxValue therefore throws even with count 1.
            expectedEndIndexInclusive = checked(startIndex + count - 1);
        }
        catch (OverflowException exception)
        {
            // Overflow is reported as an out-of-range count, keeping the original
            // OverflowException as the inner exception.
            throw new ArgumentOutOfRangeException(
                nameof(count),
                exception,
                "The end index calculated from StartIndex and Count exceeds the Int64 range.");
        }

        // The absolute destination is sent to the helper and later compared with the path the
        // helper reports, so both sides use the same resolved form.
        var fullOutputPath = Path.GetFullPath(outputPath);
        // Format "N" gives 32 hex digits without hyphens. The same id tags every reply line and is
        // built into the temporary file name, so the pieces of one run can be matched.
        var requestId = Guid.NewGuid().ToString("N");
        // Built before the request is sent, so the cleanup paths below can always name the file
        // the helper is expected to produce.
        var temporaryOutputPath = CreateCsvTemporaryOutputPath(
            fullOutputPath,
            requestId);

        // The request carries the final destination, not the temporary path. The temporary name is
        // recomputed here from the destination and request id, and the helper is expected to
        // produce a file at it.
        var requestJson = JsonSerializer.Serialize(new PythonHelperRequest<PythonWriteCsvParameters>
        {
            ProtocolVersion = ProtocolVersion,
            RequestId = requestId,
            Command = WriteCsvCommand,
            Parameters = new PythonWriteCsvParameters
            {
                FilePath = tdmsFilePath,
                GroupName = groupName,
                ChannelName = channelName,
                StartIndex = startIndex,
                Count = count,
                OutputPath = fullOutputPath
            }
        });

        // Stays null when the caller wants no progress, so the runner receives no per-line
        // callback.
        Action<string>? helperOutputCallback = null;

        if (progress is not null)
        {
            helperOutputCallback = outputLine =>
            {
                // Captures requestId and count so each streamed line can be checked against this
                // request before it is reported.
                TryReportProgressLine(
                    outputLine,
                    requestId,
                    count,
                    progress);
            };
        }

        PythonHelperProcessResult processResult;

        try
        {
            // The helper's stdout lines, exit code and stderr come back in processResult. Every
            // later check reads from it.
            processResult = await _processRunner.RunAsync(
                pythonExePath,
                helperScriptPath,
                requestJson,
                cancellationToken,
                helperOutputCallback);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the run can leave a partly written temporary file. It is removed
            // before the cancellation is rethrown unchanged.
            DeleteUncommittedTemporaryCsv(temporaryOutputPath);

            throw;
        }

        try
        {
            // Holds the most recent result or error message. Because later lines overwrite it, the
            // last final line in stdout is the one that decides the outcome.
            PythonHelperMessage<PythonWriteCsvResult>? finalMessage = null;

            // Each stdout line is handled as one complete JSON message. Progress lines seen here
            // were already reported live and are only envelope-checked now.
            foreach (var outputLine in processResult.StandardOutputLines)
            {
                PythonHelperMessage<PythonWriteCsvResult>? outputMessage;

                try
                {
                    // Any line that is not valid JSON stops the whole run with
                    // INVALID_JSON_RESPONSE, even if a valid result follows.
                    outputMessage =
                        JsonSerializer.Deserialize<
                            PythonHelperMessage<PythonWriteCsvResult>>(outputLine);
                }
                catch (JsonException exception)
                {
                    throw CreateException(
                        "INVALID_JSON_RESPONSE",
                        "The Python helper returned a non-JSON response.",
                        processResult,
                        exception);
                }

                // A line that deserializes to null, such as the JSON literal null, is skipped
                // rather than treated as an error.
                if (outputMessage is null)
                {
                    continue;
                }

                // Applied to every line, including progress. A stray line for another request id,
                // protocol or command fails the export here, whereas TryReportProgressLine only
                // ignores it.
                ValidateMessageEnvelope(
                    outputMessage,
                    requestId,
                    processResult);

                // Only result and error events can become final. The envelope check has already
                // thrown on any other event except progress.
                if (outputMessage.Event is "result" or "error")
                {
                    finalMessage = outputMessage;
                }
            }

            if (finalMessage is null)
            {
                throw CreateException(
                    "FINAL_RESPONSE_NOT_FOUND",
                    "The Python helper did not return a final response.",
                    processResult);
            }

            // Either signal counts as failure, so Ok false with event "result" is still an error.
            // This check comes before the exit-code check, so the helper's own error code takes
            // precedence over NON_ZERO_EXIT_CODE.
            if (!finalMessage.Ok || finalMessage.Event == "error")
            {
                // Falls back to generic code and message texts when the error object or its fields
                // are absent.
                var errorCode = finalMessage.Error?.Code
                    ?? "PYTHON_HELPER_ERROR";

                var errorMessage = finalMessage.Error?.TechnicalMessage
                    ?? "The Python helper returned an error.";

                throw CreateException(
                    errorCode,
                    errorMessage,
                    processResult);
            }

            // A success message is not enough on its own; the process must also exit with 0.
            if (processResult.ExitCode != 0)
            {
                throw CreateException(
                    "NON_ZERO_EXIT_CODE",
                    $"The Python helper exited with code {processResult.ExitCode}.",
                    processResult);
            }

            // Ok and event "result" with no data is treated as a malformed reply rather than an
            // empty export.
            if (finalMessage.Data is null)
            {
                throw CreateException(
                    "RESULT_DATA_NOT_FOUND",
                    "The successful response from the Python helper does not contain data.",
                    processResult);
            }

            var csv = finalMessage.Data;

            // Ordinal comparison: the helper's csvSchemaVersion must equal "1.5" character for
            // character. A null value also fails.
            if (!string.Equals(
                csv.CsvSchemaVersion,
                ExpectedCsvSchemaVersion,
                StringComparison.Ordinal))
            {
                throw CreateException(
                    "CSV_SCHEMA_VERSION_MISMATCH",
                    "The Python helper csvSchemaVersion does not match the supported version. " +
                    $"expected={ExpectedCsvSchemaVersion}, actual={csv.CsvSchemaVersion}",
                    processResult);
            }

            // An empty or whitespace-only helperBuildId counts as missing.
            if (string.IsNullOrWhiteSpace(csv.HelperBuildId))
            {
                throw CreateException(
                    "HELPER_BUILD_ID_NOT_FOUND",
                    "The Python helper write-csv response does not contain helperBuildId.",
                    processResult);
            }

            // Cross-checks the reply against the original request and the temporary file on disk.
            // Each failing check throws before anything is committed.
            ValidateCsvResult(
                csv,
                tdmsFilePath,
                groupName,
                channelName,
                startIndex,
                count,
                expectedEndIndexInclusive,
                fullOutputPath,
                temporaryOutputPath,
                processResult);

            // Runs only after every built-in check has passed. If it throws, the catch below
            // deletes the temporary file and the destination is left untouched.
            validateBeforeCommit(csv);
            // A last cancellation check before the destination is replaced. Cancellation here is
            // caught by the same handler, so the temporary file is removed.
            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite true, an existing file at the destination is replaced by the
            // validated temporary file. Until this point the destination is left untouched.
            File.Move(
                temporaryOutputPath,
                fullOutputPath,
                overwrite: true);

            // StandardError is passed back even on success, so callers can see any diagnostics the
            // helper wrote.
            return new PythonWriteCsvRunResult
            {
                Csv = csv,
                ExitCode = processResult.ExitCode,
                StandardError = processResult.StandardError
            };
        }
        catch
        {
            // Catches every failure after the process ends: JSON errors, validation errors,
            // callback exceptions, cancellation and a failed move. Each deletes the uncommitted
            // temporary file and rethrows the original exception.
            DeleteUncommittedTemporaryCsv(temporaryOutputPath);

            throw;
        }
    }

    /// <summary>
    /// Puts the temporary file in the same directory as the destination, so the final File.Move
    /// stays within one directory. The leading dot and request id keep concurrent runs from
    /// clashing.
    /// </summary>
    private static string CreateCsvTemporaryOutputPath(
        string outputPath,
        string requestId)
    {
        var outputDirectory = Path.GetDirectoryName(outputPath);

        // GetDirectoryName yields null or empty when the path has no parent directory, such as a
        // drive root. There is then nowhere to place the temporary file.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new InvalidOperationException(
                "Could not determine the CSV output directory.");
        }

        var outputFileName = Path.GetFileName(outputPath);
        // For destination C:\out\data.csv and request id abc, this gives
        // C:\out\.data.csv.tdmsslice-partial-abc.tmp.
        var temporaryFileName = $".{outputFileName}.tdmsslice-partial-{requestId}.tmp";

        return Path.Combine(
            outputDirectory,
            temporaryFileName);
    }

    /// <summary>
    /// Does nothing when the file is absent, for example if the helper failed before creating it.
    /// Cleanup in the catch blocks therefore only fails on a real delete error.
    /// </summary>
    private static void DeleteUncommittedTemporaryCsv(string temporaryOutputPath)
    {
        if (!File.Exists(temporaryOutputPath))
        {
            return;
        }

        File.Delete(temporaryOutputPath);
    }

    /// <summary>
    /// Best-effort progress forwarding: every line that is malformed, unrelated or out of range is
    /// silently dropped, so progress can never fail the export. Final-result lines also end up here
    /// and are dropped by the event check.
    /// </summary>
    private static void TryReportProgressLine(
        string outputLine,
        string requestId,
        int requestedCount,
        IProgress<PythonWriteCsvProgress> progress)
    {
        PythonHelperMessage<PythonWriteCsvProgress>? message;

        try
        {
            message =
                JsonSerializer.Deserialize<
                    PythonHelperMessage<PythonWriteCsvProgress>>(outputLine);
        }
        catch (JsonException)
        {
            // Non-JSON lines are ignored here. The post-run parse in WriteCsvAsync is where they
            // become fatal.
            return;
        }

        if (message is null || !string.Equals(
            message.Event,
            "progress",
            StringComparison.Ordinal))
        {
            return;
        }

        // The same envelope rules as ValidateMessageEnvelope, but a mismatch only suppresses this
        // report instead of throwing.
        if (!string.Equals(
            message.RequestId,
            requestId,
            StringComparison.Ordinal) ||
            !string.Equals(
                message.ProtocolVersion,
                ProtocolVersion,
                StringComparison.Ordinal) ||
            !string.Equals(
                message.Command,
                WriteCsvCommand,
                StringComparison.Ordinal))
        {
            return;
        }

        // A progress message with Ok false or no data carries nothing reportable.
        if (!message.Ok || message.Data is null)
        {
            return;
        }

        var progressData = message.Data;

        if (!string.Equals(
            progressData.ProgressSchemaVersion,
            ExpectedProgressSchemaVersion,
            StringComparison.Ordinal))
        {
            return;
        }

        // Reports only plausible counts: the helper must echo the requested count, and
        // WrittenRowCount must lie in 0 through requestedCount. For count 1000, values 0 and 1000
        // pass but 1001 does not.
        if (progressData.RequestedCount != requestedCount ||
            progressData.WrittenRowCount < 0L ||
            progressData.WrittenRowCount > requestedCount)
        {
            return;
        }

        progress.Report(progressData);
    }

    /// <summary>
    /// Checks the caller's arguments in a fixed order and throws on the first problem. It throws
    /// ArgumentException for blank text and ArgumentOutOfRangeException for the numeric range.
    /// </summary>
    private static void ValidateRequestArguments(
        string tdmsFilePath,
        string groupName,
        string channelName,
        long startIndex,
        int count,
        string outputPath)
    {
        if (string.IsNullOrWhiteSpace(tdmsFilePath))
        {
            throw new ArgumentException(
                "The TDMS file path is empty.",
                nameof(tdmsFilePath));
        }

        if (string.IsNullOrWhiteSpace(groupName))
        {
            throw new ArgumentException(
                "The Group name is empty.",
                nameof(groupName));
        }

        if (string.IsNullOrWhiteSpace(channelName))
        {
            throw new ArgumentException(
                "The Channel name is empty.",
                nameof(channelName));
        }

        // StartIndex 0 is the first sample. Count must be at least 1, so an empty export is never
        // requested.
        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(startIndex),
                startIndex,
                "StartIndex must be 0 or greater.");
        }

        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(count),
                count,
                "Count must be 1 or greater.");
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException(
                "The CSV output path is empty.",
                nameof(outputPath));
        }

        // Both paths are resolved to absolute form so that relative and absolute spellings of the
        // same file compare equal.
        var fullTdmsFilePath = Path.GetFullPath(tdmsFilePath);
        var fullOutputPath = Path.GetFullPath(outputPath);

        // The comparison ignores case, so C:\Data\A.tdms and c:\data\a.tdms are treated as the
        // same file, and the source can never be chosen as the destination.
        if (string.Equals(
            fullTdmsFilePath,
            fullOutputPath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The CSV output path cannot be the source TDMS file itself.",
                nameof(outputPath));
        }
    }

    /// <summary>
    /// Checks that a reply line belongs to this request, protocol and command and carries a known
    /// event. Any mismatch throws, so one foreign line fails the whole run.
    /// </summary>
    private static void ValidateMessageEnvelope(
        PythonHelperMessage<PythonWriteCsvResult> message,
        string requestId,
        PythonHelperProcessResult processResult)
    {
        // A null requestId in the reply fails this ordinal comparison as well.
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

        if (!string.Equals(
            message.ProtocolVersion,
            ProtocolVersion,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "PROTOCOL_VERSION_MISMATCH",
                "The Python helper protocolVersion does not match the request. " +
                $"expected={ProtocolVersion}, actual={message.ProtocolVersion}",
                processResult);
        }

        if (!string.Equals(
            message.Command,
            WriteCsvCommand,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "COMMAND_MISMATCH",
                "The Python helper command is not write-csv. " +
                $"actual={message.Command}",
                processResult);
        }

        // Progress is allowed here so streamed progress lines pass the post-run scan. Any other
        // event name, or a missing one, is rejected.
        if (message.Event is not ("result" or "error" or "progress"))
        {
            throw CreateException(
                "UNKNOWN_EVENT",
                "The Python helper returned an unsupported event. " +
                $"event={message.Event}",
                processResult);
        }
    }

    /// <summary>
    /// Compares the successful result field by field with what was asked and with the temporary
    /// file. Order matters only in which error code is reported first.
    /// </summary>
    private static void ValidateCsvResult(
        PythonWriteCsvResult csv,
        string tdmsFilePath,
        string requestedGroupName,
        string requestedChannelName,
        long requestedStartIndex,
        int requestedCount,
        long expectedEndIndexInclusive,
        string requestedOutputPath,
        string temporaryOutputPath,
        PythonHelperProcessResult processResult)
    {
        // Runs first so source-file metadata problems are reported before range or format
        // mismatches.
        ValidateSourceFileInformation(
            csv,
            tdmsFilePath,
            processResult);

        // Names are compared ordinally, so a reply that differs only in case is still a mismatch.
        if (!string.Equals(
            csv.GroupName,
            requestedGroupName,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "GROUP_NAME_MISMATCH",
                "The Python helper Group name does not match the request. " +
                $"expected={requestedGroupName}, actual={csv.GroupName}",
                processResult);
        }

        if (!string.Equals(
            csv.ChannelName,
            requestedChannelName,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "CHANNEL_NAME_MISMATCH",
                "The Python helper Channel name does not match the request. " +
                $"expected={requestedChannelName}, actual={csv.ChannelName}",
                processResult);
        }

        ValidateCsvDataTypePair(
            csv,
            processResult);

        // SampleCount is the channel's total length; it is checked against the requested range
        // further down.
        if (csv.SampleCount <= 0)
        {
            throw CreateException(
                "INVALID_SAMPLE_COUNT",
                "The Python helper SampleCount is less than 1. " +
                $"actual={csv.SampleCount}",
                processResult);
        }

        // Both the requested count and the rows actually written must equal count, so a partial
        // export is never accepted.
        if (csv.StartIndex != requestedStartIndex)
        {
            throw CreateException(
                "START_INDEX_MISMATCH",
                "The Python helper StartIndex does not match the request. " +
                $"expected={requestedStartIndex}, " +
                $"actual={csv.StartIndex}",
                processResult);
        }

        if (csv.RequestedCount != requestedCount)
        {
            throw CreateException(
                "REQUESTED_COUNT_MISMATCH",
                "The Python helper RequestedCount does not match the request. " +
                $"expected={requestedCount}, " +
                $"actual={csv.RequestedCount}",
                processResult);
        }

        if (csv.WrittenRowCount != requestedCount)
        {
            throw CreateException(
                "WRITTEN_ROW_COUNT_MISMATCH",
                "The Python helper WrittenRowCount does not match the requested count. " +
                $"expected={requestedCount}, " +
                $"actual={csv.WrittenRowCount}",
                processResult);
        }

        // Compared with the value computed before the run. For start 100 and count 50 the helper
        // must report 149.
        if (csv.EndIndexInclusive != expectedEndIndexInclusive)
        {
            throw CreateException(
                "END_INDEX_MISMATCH",
                "The Python helper EndIndexInclusive does not match the requested range. " +
                $"expected={expectedEndIndexInclusive}, " +
                $"actual={csv.EndIndexInclusive}",
                processResult);
        }

        // This sum cannot overflow here, because the same startIndex + count was already computed
        // under checked in WriteCsvAsync. For start 100 and count 50 it is 150.
        var endExclusive = checked(requestedStartIndex + requestedCount);

        // The range must fit inside the channel: start 100, count 50 needs SampleCount of at least
        // 150.
        if (endExclusive > csv.SampleCount)
        {
            throw CreateException(
                "RESULT_RANGE_OUT_OF_BOUNDS",
                "The successful response from the Python helper is outside the SampleCount range. " +
                $"endExclusive={endExclusive}, " +
                $"sampleCount={csv.SampleCount}",
                processResult);
        }

        // Checks the reported destination and the temporary file on disk before the CSV layout
        // fields are checked.
        ValidateOutputFileInformation(
            csv,
            requestedOutputPath,
            temporaryOutputPath,
            processResult);

        ValidateCsvFormat(
            csv,
            processResult);

        // Checked before the chunk-count formula so that it never divides by zero or a negative
        // size.
        if (csv.ChunkSize <= 0)
        {
            throw CreateException(
                "INVALID_CHUNK_SIZE",
                "The Python helper ChunkSize is less than 1. " +
                $"actual={csv.ChunkSize}",
                processResult);
        }

        // Ceiling division by integer arithmetic. Count 1000 with ChunkSize 256 gives 999/256 = 3,
        // plus 1 = 4. Count 1024 also gives 4, and count 1 gives 1.
        var expectedChunkCount = ((requestedCount - 1) / csv.ChunkSize) + 1;

        if (csv.ChunkCount != expectedChunkCount)
        {
            throw CreateException(
                "CHUNK_COUNT_MISMATCH",
                "The Python helper ChunkCount does not match the value calculated from " +
                "the requested count and ChunkSize. " +
                $"expected={expectedChunkCount}, " +
                $"actual={csv.ChunkCount}",
                processResult);
        }

        // Each timing field from the helper goes through the same finite, non-negative rule. The
        // values themselves are not compared with one another.
        ValidateElapsedMilliseconds(
            csv.PreparationElapsedMilliseconds,
            nameof(csv.PreparationElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.ReadElapsedMilliseconds,
            nameof(csv.ReadElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FormatWriteElapsedMilliseconds,
            nameof(csv.FormatWriteElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FastValueFormatElapsedMilliseconds,
            nameof(csv.FastValueFormatElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FastTimeAxisFormatElapsedMilliseconds,
            nameof(csv.FastTimeAxisFormatElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FastRowBuildElapsedMilliseconds,
            nameof(csv.FastRowBuildElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FastStreamWriteElapsedMilliseconds,
            nameof(csv.FastStreamWriteElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FlushElapsedMilliseconds,
            nameof(csv.FlushElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.FsyncElapsedMilliseconds,
            nameof(csv.FsyncElapsedMilliseconds),
            processResult);

        ValidateElapsedMilliseconds(
            csv.WriteElapsedMilliseconds,
            nameof(csv.WriteElapsedMilliseconds),
            processResult);
    }

    private static void ValidateElapsedMilliseconds(
        double value,
        string fieldName,
        PythonHelperProcessResult processResult)
    {
        // Rejects NaN, positive and negative infinity, and negative values. Zero is accepted.
        if (!double.IsFinite(value) || value < 0)
        {
            throw CreateException(
                "INVALID_ELAPSED_TIME",
                $"The Python helper {fieldName} value is invalid. " +
                $"actual={value}",
                processResult);
        }
    }

    /// <summary>
    /// Checks encoding, line ending, the column header for the time-axis kind, and which time
    /// fields may or must be present for that kind.
    /// </summary>
    private static void ValidateCsvFormat(
        PythonWriteCsvResult csv,
        PythonHelperProcessResult processResult)
    {
        if (!string.Equals(
            csv.Encoding,
            ExpectedEncoding,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "CSV_ENCODING_MISMATCH",
                "The Python helper CSV encoding does not match the supported value. " +
                $"expected={ExpectedEncoding}, actual={csv.Encoding}",
                processResult);
        }

        if (!string.Equals(
            csv.LineEnding,
            ExpectedLineEnding,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "CSV_LINE_ENDING_MISMATCH",
                "The Python helper CSV line ending does not match the supported value. " +
                $"expected={ExpectedLineEnding}, actual={csv.LineEnding}",
                processResult);
        }

        // Only the two complex TDMS types switch the expected header to the Real,Imaginary
        // variants.
        var isComplexTdmsDataType =
            string.Equals(
                csv.TdmsDataType,
                ComplexSingleTdmsDataType,
                StringComparison.Ordinal) ||
            string.Equals(
                csv.TdmsDataType,
                ComplexDoubleTdmsDataType,
                StringComparison.Ordinal);

        // Matched case-sensitively. Any value other than the three cases, including null, ends in
        // UNSUPPORTED_TIME_AXIS_KIND.
        switch (csv.TimeAxisKind)
        {
            case "absoluteUtc":
                // Both time-based kinds need a valid waveform increment and start offset before
                // the header is checked.
                ValidateTimeAxisValues(csv, processResult);

                var absoluteUtcCsvFormat = isComplexTdmsDataType
                    ? ComplexAbsoluteUtcCsvFormat
                    : AbsoluteUtcCsvFormat;

                if (!string.Equals(
                    csv.CsvFormat,
                    absoluteUtcCsvFormat,
                    StringComparison.Ordinal))
                {
                    throw CreateException(
                        "CSV_FORMAT_MISMATCH",
                        "The CSV format for absolute UTC output does not match the supported value. " +
                        $"actual={csv.CsvFormat}",
                        processResult);
                }

                // Absolute output needs both start and end timestamps in UTC text form.
                if (!IsUtcTimestampText(csv.StartTimestampUtc) ||
                    !IsUtcTimestampText(csv.EndTimestampUtc))
                {
                    throw CreateException(
                        "INVALID_ABSOLUTE_TIMESTAMP",
                        "The absoluteUtc response does not contain valid start and end UTC Timestamps.",
                        processResult);
                }

                break;

            case "relativeTime":
                ValidateTimeAxisValues(csv, processResult);

                var relativeTimeCsvFormat = isComplexTdmsDataType
                    ? ComplexRelativeTimeCsvFormat
                    : RelativeTimeCsvFormat;

                if (!string.Equals(
                    csv.CsvFormat,
                    relativeTimeCsvFormat,
                    StringComparison.Ordinal))
                {
                    throw CreateException(
                        "CSV_FORMAT_MISMATCH",
                        "The CSV format for relative-time output does not match the supported value. " +
                        $"actual={csv.CsvFormat}",
                        processResult);
                }

                // Relative-time output may carry waveform values, but not absolute timestamps.
                if (csv.StartTimestampUtc is not null ||
                    csv.EndTimestampUtc is not null)
                {
                    throw CreateException(
                        "UNEXPECTED_ABSOLUTE_TIMESTAMP",
                        "The relativeTime response unexpectedly contains absolute UTC Timestamps.",
                        processResult);
                }

                break;

            case "none":
                var indexValueCsvFormat = isComplexTdmsDataType
                    ? ComplexIndexValueCsvFormat
                    : IndexValueCsvFormat;

                if (!string.Equals(
                    csv.CsvFormat,
                    indexValueCsvFormat,
                    StringComparison.Ordinal))
                {
                    throw CreateException(
                        "CSV_FORMAT_MISMATCH",
                        "The CSV format for output without a time column does not match the supported value. " +
                        $"actual={csv.CsvFormat}",
                        processResult);
                }

                // With no time column, all four time-axis fields must be absent. A zero or empty
                // value still counts as present.
                if (csv.WfIncrement is not null ||
                    csv.WfStartOffset is not null ||
                    csv.StartTimestampUtc is not null ||
                    csv.EndTimestampUtc is not null)
                {
                    throw CreateException(
                        "UNEXPECTED_TIME_AXIS_VALUES",
                        "A response without a time column unexpectedly contains time-axis values.",
                        processResult);
                }

                break;

            default:
                throw CreateException(
                    "UNSUPPORTED_TIME_AXIS_KIND",
                    "The Python helper timeAxisKind is not supported. " +
                    $"actual={csv.TimeAxisKind}",
                    processResult);
        }
    }

    /// <summary>
    /// Resolves the reported outputPath, checks that it names the requested destination, and checks
    /// that the temporary file exists with the reported size.
    /// </summary>
    private static void ValidateOutputFileInformation(
        PythonWriteCsvResult csv,
        string requestedOutputPath,
        string temporaryOutputPath,
        PythonHelperProcessResult processResult)
    {
        string fullResponseOutputPath;

        try
        {
            // A null path makes GetFullPath throw ArgumentNullException, which is an
            // ArgumentException and so is caught here as well.
            fullResponseOutputPath = Path.GetFullPath(csv.OutputPath);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw CreateException(
                "INVALID_OUTPUT_PATH_RESPONSE",
                "The Python helper outputPath could not be converted to an absolute path.",
                processResult,
                exception);
        }

        // Compared without regard to case, just like the source-versus-destination check in
        // ValidateRequestArguments.
        if (!string.Equals(
            fullResponseOutputPath,
            requestedOutputPath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw CreateException(
                "OUTPUT_PATH_MISMATCH",
                "The Python helper outputPath does not match the requested destination. " +
                $"expected={requestedOutputPath}, " +
                $"actual={fullResponseOutputPath}",
                processResult);
        }

        // Unlike the full path, the bare file name must match exactly, including case.
        var expectedOutputFileName = Path.GetFileName(requestedOutputPath);

        if (!string.Equals(
            csv.OutputFileName,
            expectedOutputFileName,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "OUTPUT_FILE_NAME_MISMATCH",
                "The Python helper outputFileName does not match the requested destination. " +
                $"expected={expectedOutputFileName}, " +
                $"actual={csv.OutputFileName}",
                processResult);
        }

        // Success is judged by the temporary file, not the destination, since the destination is
        // only written by the later move.
        if (!File.Exists(temporaryOutputPath))
        {
            throw CreateException(
                "TEMPORARY_OUTPUT_FILE_NOT_FOUND",
                "The Python helper reported success, but the temporary CSV file does not exist.",
                processResult);
        }

        var outputFileInfo = new FileInfo(temporaryOutputPath);

        // The reported size must be positive and equal the on-disk length of the temporary file,
        // so an empty or truncated file is rejected.
        if (csv.OutputFileSizeBytes <= 0 ||
            outputFileInfo.Length != csv.OutputFileSizeBytes)
        {
            throw CreateException(
                "OUTPUT_FILE_SIZE_MISMATCH",
                "The CSV file size reported by the Python helper does not match the actual file. " +
                $"response={csv.OutputFileSizeBytes}, " +
                $"actual={outputFileInfo.Length}",
                processResult);
        }
    }

    /// <summary>
    /// The increment must be a finite number above zero. The start offset must be finite but may be
    /// zero or negative.
    /// </summary>
    private static void ValidateTimeAxisValues(
        PythonWriteCsvResult csv,
        PythonHelperProcessResult processResult)
    {
        if (csv.WfIncrement is null ||
            !double.IsFinite(csv.WfIncrement.Value) ||
            csv.WfIncrement.Value <= 0)
        {
            throw CreateException(
                "INVALID_WF_INCREMENT",
                "The response with a time column does not contain a valid wf_increment.",
                processResult);
        }

        if (csv.WfStartOffset is null ||
            !double.IsFinite(csv.WfStartOffset.Value))
        {
            throw CreateException(
                "INVALID_WF_START_OFFSET",
                "The response with a time column does not contain a valid wf_start_offset.",
                processResult);
        }
    }

    /// <summary>
    /// A light format check, not a parse: the text only needs to contain 'T' and end with an
    /// uppercase 'Z'. Text ending in a numeric offset or a lowercase z fails.
    /// </summary>
    private static bool IsUtcTimestampText(string? timestampText)
    {
        if (string.IsNullOrWhiteSpace(timestampText))
        {
            return false;
        }

        return timestampText.EndsWith("Z", StringComparison.Ordinal) &&
               timestampText.Contains('T');
    }

    /// <summary>
    /// Accepts the reply only if its TDMS type and both NumPy dtype names form one of the pairings
    /// below; otherwise throws CSV_DATA_TYPE_PAIR_MISMATCH listing all three values.
    /// </summary>
    private static void ValidateCsvDataTypePair(
        PythonWriteCsvResult csv,
        PythonHelperProcessResult processResult)
    {
        // DoubleFloat requires float64 for both the channel and the values.
        var doubleMatches =
            string.Equals(
                csv.TdmsDataType,
                DoubleTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal);

        // SingleFloat allows float32 or float64 for the channel and for the values, each chosen on
        // its own, so a float32 channel with float64 values passes.
        var singleMatches =
            string.Equals(
                csv.TdmsDataType,
                SingleTdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                SingleNumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                SingleNumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        // The WithUnit variants are strict: DoubleFloatWithUnit needs float64 on both, and
        // SingleFloatWithUnit needs float32 on both, unlike plain SingleFloat.
        var doubleWithUnitMatches =
            string.Equals(
                csv.TdmsDataType,
                DoubleWithUnitTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal);

        var singleWithUnitMatches =
            string.Equals(
                csv.TdmsDataType,
                SingleWithUnitTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                SingleNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                SingleNumpyDataType,
                StringComparison.Ordinal);

        // Each integer type accepts its own dtype or float64, independently for the channel and
        // the values. For example, Int16 with an int16 channel and float64 values passes.
        var int8Matches =
            string.Equals(
                csv.TdmsDataType,
                Int8TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Int8NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Int8NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var int16Matches =
            string.Equals(
                csv.TdmsDataType,
                Int16TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Int16NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Int16NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var int32Matches =
            string.Equals(
                csv.TdmsDataType,
                Int32TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Int32NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Int32NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var int64Matches =
            string.Equals(
                csv.TdmsDataType,
                Int64TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Int64NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Int64NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var uint8Matches =
            string.Equals(
                csv.TdmsDataType,
                Uint8TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Uint8NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Uint8NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var uint16Matches =
            string.Equals(
                csv.TdmsDataType,
                Uint16TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Uint16NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Uint16NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var uint32Matches =
            string.Equals(
                csv.TdmsDataType,
                Uint32TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Uint32NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Uint32NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        var uint64Matches =
            string.Equals(
                csv.TdmsDataType,
                Uint64TdmsDataType,
                StringComparison.Ordinal) &&
            (string.Equals(
                csv.ChannelNumpyDataType,
                Uint64NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ChannelNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal)) &&
            (string.Equals(
                csv.ValueNumpyDataType,
                Uint64NumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                DoubleNumpyDataType,
                StringComparison.Ordinal));

        // Boolean and String each accept only their own single dtype name on both sides.
        var booleanMatches =
            string.Equals(
                csv.TdmsDataType,
                BooleanTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                BooleanNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                BooleanNumpyDataType,
                StringComparison.Ordinal);

        var stringMatches =
            string.Equals(
                csv.TdmsDataType,
                StringTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                StringNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                StringNumpyDataType,
                StringComparison.Ordinal);

        // Complex types need matching complex dtype names on both sides, with no float64 fallback.
        var complexSingleMatches =
        string.Equals(
            csv.TdmsDataType,
            ComplexSingleTdmsDataType,
            StringComparison.Ordinal) &&
        string.Equals(
            csv.ChannelNumpyDataType,
            ComplexSingleNumpyDataType,
            StringComparison.Ordinal) &&
        string.Equals(
            csv.ValueNumpyDataType,
            ComplexSingleNumpyDataType,
            StringComparison.Ordinal);

        var complexDoubleMatches =
            string.Equals(
                csv.TdmsDataType,
                ComplexDoubleTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                ComplexDoubleNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                ComplexDoubleNumpyDataType,
                StringComparison.Ordinal);

        // Both dtypes must equal DaqmxScaledNumpyDataType.
        var daqmxRawMatches =
            string.Equals(
                csv.TdmsDataType,
                DaqmxRawTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                DaqmxScaledNumpyDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ValueNumpyDataType,
                DaqmxScaledNumpyDataType,
                StringComparison.Ordinal);

        // The channel must be microsecond datetime64, and the value dtype must be exactly one of
        // the two structured texts, compared character for character.
        var timestampMatches =
            string.Equals(
                csv.TdmsDataType,
                TimestampTdmsDataType,
                StringComparison.Ordinal) &&
            string.Equals(
                csv.ChannelNumpyDataType,
                TimestampChannelNumpyDataType,
                StringComparison.Ordinal) &&
            // TDMS native byte order determines structured scalar value field order.
            (string.Equals(
                csv.ValueNumpyDataType,
                TimestampLittleEndianValueNumpyDataType,
                StringComparison.Ordinal) ||
             string.Equals(
                csv.ValueNumpyDataType,
                TimestampBigEndianValueNumpyDataType,
                StringComparison.Ordinal));

        // Only one pairing can be true at a time, since each requires a different TDMS type name.
        if (doubleMatches ||
            doubleWithUnitMatches ||
            singleMatches ||
            singleWithUnitMatches ||
            int8Matches ||
            int16Matches ||
            int32Matches ||
            int64Matches ||
            uint8Matches ||
            uint16Matches ||
            uint32Matches ||
            uint64Matches ||
            booleanMatches ||
            stringMatches ||
            timestampMatches ||
            complexSingleMatches ||
            complexDoubleMatches ||
            daqmxRawMatches)
        {
            return;
        }

        throw CreateException(
            "CSV_DATA_TYPE_PAIR_MISMATCH",
            "The TDMS and NumPy data type combination returned by the Python helper is not supported. " +
            $"tdmsDataType={csv.TdmsDataType}, " +
            $"channelNumpyDataType={csv.ChannelNumpyDataType}, " +
            $"valueNumpyDataType={csv.ValueNumpyDataType}",
            processResult);
    }

    /// <summary>
    /// Compares only the bare file name with the requested TDMS path and checks the reported
    /// metadata for plausible values. The file's contents are not inspected.
    /// </summary>
    private static void ValidateSourceFileInformation(
        PythonWriteCsvResult csv,
        string tdmsFilePath,
        PythonHelperProcessResult processResult)
    {
        // Only the name part is compared, so the helper's copy of the directory path is never
        // checked here.
        var expectedFileName = Path.GetFileName(tdmsFilePath);

        if (!string.Equals(
            csv.FileName,
            expectedFileName,
            StringComparison.Ordinal))
        {
            throw CreateException(
                "FILE_NAME_MISMATCH",
                "The Python helper fileName does not match the requested file. " +
                $"expected={expectedFileName}, actual={csv.FileName}",
                processResult);
        }

        // A size of zero is accepted; only a negative size is rejected.
        if (csv.FileSizeBytes < 0)
        {
            throw CreateException(
                "INVALID_FILE_SIZE",
                "The Python helper fileSizeBytes value is negative. " +
                $"actual={csv.FileSizeBytes}",
                processResult);
        }

        // A lastWriteTimeUtc equal to its type's default is treated as missing, which is the value
        // left when the field is absent from the reply.
        if (csv.LastWriteTimeUtc == default)
        {
            throw CreateException(
                "LAST_WRITE_TIME_NOT_FOUND",
                "The Python helper write-csv response does not contain lastWriteTimeUtc.",
                processResult);
        }

        // Version texts are only required to be non-blank; no particular version is enforced.
        if (string.IsNullOrWhiteSpace(csv.PythonVersion))
        {
            throw CreateException(
                "PYTHON_VERSION_NOT_FOUND",
                "The Python helper write-csv response does not contain pythonVersion.",
                processResult);
        }

        if (string.IsNullOrWhiteSpace(csv.NpTdmsVersion))
        {
            throw CreateException(
                "NPTDMS_VERSION_NOT_FOUND",
                "The Python helper write-csv response does not contain npTdmsVersion.",
                processResult);
        }
    }

    /// <summary>
    /// Every helper failure passes through here, so each exception carries the process exit code
    /// and captured stderr next to its error code and message.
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
