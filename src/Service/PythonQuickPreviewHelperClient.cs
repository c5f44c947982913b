/*
 * Runs a quick-preview request through an external Python helper and accepts the answer only after
 * checking it end to end. ReadPreviewAsync validates the arguments, serializes one request tagged
 * with a fresh request id and hands it to PythonHelperProcessRunner. It then parses each stdout
 * line as a JSON message and keeps the last result or error event. That message must echo the
 * request, report success with exit code 0, and carry data whose schema version, file facts,
 * names, type pairing, point counts, evenly spaced indices and per-type values all agree with the
 * request. Every rejection is built by CreateException, so each PythonHelperException carries the
 * helper's exit code and stderr.
 */
using TdmsLite.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TdmsLite.Service
{
    /// <summary>
    /// Provides the Quick Preview feature that exchanges JSON Lines messages with the Python helper process.
    /// The C# side assembles a request, exchanges data with the external process through
    /// stdin/stdout JSON Lines, and treats response data as optional UI information.
    /// </summary>
    internal sealed class PythonQuickPreviewHelperClient
    {
        /// <summary>
        /// Sent in every request and required verbatim, by ordinal comparison, in every message
        /// read back. Changing it here without the helper changing too makes every response fail
        /// with PROTOCOL_VERSION_MISMATCH.
        /// </summary>
        private const string ProtocolVersion = "0.1";

        /// <summary>
        /// Preview schema version expected by the current TdmsLite, corresponding to the helper that only returns
        /// representative X/Y points.
        /// </summary>
        internal const string ExpectedPreviewSchemaVersion = "1.4";

        /// <summary>
        /// Used twice: as the command in the request and as the command every returned message must
        /// echo, so both sides have to use this exact string.
        /// </summary>
        private const string QuickPreviewCommand = "quick-preview";
        /// <summary>
        /// Upper bound for maxPointCount. Together with the lower bound of 2 in
        /// ValidateRequestArguments, requests stay within 2..1000 points. That in turn bounds the
        /// returned point count and the sizes of the lists checked in ValidatePreviewResult.
        /// </summary>
        private const int QuickPreviewMaximumPointCount = 1000;
        /// <summary>
        /// The only selection method accepted from the helper. ValidatePreviewResult recomputes the
        /// indices this method implies (first and last sample included, evenly spaced, floored) and
        /// rejects any other sequence.
        /// </summary>
        private const string ExpectedSelectionMethod = "evenly-spaced-inclusive";
        /// <summary>
        /// TDMS type names and NumPy dtype names, compared ordinally against the helper's
        /// tdmsDataType, channelNumpyDataType and valueNumpyDataType. The combinations that may
        /// appear together are defined in ValidatePreviewDataTypePair, and the per-value rules in
        /// ValidatePreviewValueForDataType.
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
        /// <summary>
        /// DaqMxRawData has no dtype name of its own. Its scaled dtype is an alias of the float64
        /// name, so such a channel passes only when both reported dtypes are float64.
        /// </summary>
        private const string DaqmxRawTdmsDataType = "DaqMxRawData";
        private const string DaqmxScaledNumpyDataType = DoubleNumpyDataType;

        /// <summary>
        /// One runner per client, reused for every ReadPreviewAsync call. The result it returns
        /// supplies the exit code, stderr and stdout lines that everything below works on.
        /// </summary>
        private readonly PythonHelperProcessRunner _processRunner = new PythonHelperProcessRunner();

        /// <summary>
        /// Asynchronously exchanges a Quick Preview request and result with the Python helper process.
        /// Operation result information such as stderr and exit code is passed through to
        /// PythonQuickPreviewRunResult for diagnostic logging. In response meta-information validation, run parsing,
        /// and validation of each point, file size, and elapsed time, conditions that are not satisfied
        /// throw PythonHelperException.
        /// </summary>
        /// <param name="pythonExePath">Path to python.exe.</param>
        /// <param name="helperScriptPath">Path to helpers/analytics.py.</param>
        /// <param name="tdmsFilePath">Target TDMS file.</param>
        /// <param name="groupName">Group name to read.</param>
        /// <param name="channelName">Channel name to read.</param>
        /// <param name="maxPointCount">Maximum number of representative X/Y points to return.</param>
        /// <param name="cancellationToken">Cancellation token for the request.</param>
        /// <returns>A Quick Preview result.</returns>
        public async Task<PythonQuickPreviewRunResult> ReadPreviewAsync(
            string pythonExePath,
            string helperScriptPath,
            string tdmsFilePath,
            string groupName,
            string channelName,
            int maxPointCount,
            CancellationToken cancellationToken)
        {
            // Bad arguments raise ArgumentException or ArgumentOutOfRangeException before any
            // process is started. They therefore never reach the helper and never surface as
            // PythonHelperException.
            ValidateRequestArguments(tdmsFilePath, groupName, channelName, maxPointCount);

            // A fresh id per call. Format "N" gives 32 hex digits without hyphens. Every message
            // read back must echo it, which ties the output to this request.
            var requestId = Guid.NewGuid().ToString("N");
            // The group, channel and point count placed here are the same values
            // ValidatePreviewResult later compares against what the helper echoes back.
            var request = new PythonHelperRequest<PythonQuickPreviewParameters>
            {
                ProtocolVersion = ProtocolVersion,
                RequestId = requestId,
                Command = QuickPreviewCommand,
                Parameters = new PythonQuickPreviewParameters
                {
                    FilePath = tdmsFilePath,
                    GroupName = groupName,
                    ChannelName = channelName,
                    MaxPointCount = maxPointCount
                }
            };

            // Default JsonSerializer options produce compact output without indentation, so the
            // request is a single JSON line, as a JSON Lines exchange needs.
            var requestJson = JsonSerializer.Serialize(request);
            // Parsing below starts only after this await returns a result that already holds the
            // exit code and all stdout lines. The cancellation token is used only by the runner.
            var processResult = await _processRunner.RunAsync(
                pythonExePath,
                helperScriptPath,
                requestJson,
                cancellationToken);

            // Holds the last result or error message seen. It stays null if the helper printed
            // neither, which is reported as FINAL_RESPONSE_NOT_FOUND.
            PythonHelperMessage<PythonQuickPreviewResult>? finalMessage = null;

            // Lines are handled in output order. If the helper prints more than one final message,
            // the later one replaces the earlier.
            foreach (var line in processResult.StandardOutputLines)
            {
                PythonHelperMessage<PythonQuickPreviewResult>? message;

                try
                {
                    // A single unparsable line aborts the whole call, even when a valid result
                    // appeared before it. The JsonException is kept as the inner exception for
                    // diagnosis.
                    message = JsonSerializer.Deserialize<PythonHelperMessage<PythonQuickPreviewResult>>(line);
                }
                catch (JsonException ex)
                {
                    throw CreateException(
                        "INVALID_JSON_RESPONSE",
                        "The Python helper returned a non-JSON response.",
                        processResult,
                        ex);
                }

                // A line holding the JSON literal null deserializes to null. It is skipped rather
                // than treated as an error.
                if (message is null)
                {
                    continue;
                }

                // Every non-null message is checked, not just the final one. A progress-style line
                // with a wrong request id, protocol version or command therefore fails the call
                // too.
                ValidateMessageEnvelope(message, requestId, processResult);

                // Only these two event values can end the exchange. Any other event passes the
                // envelope check and is otherwise ignored.
                if (message.Event is "result" or "error")
                {
                    finalMessage = message;
                }
            }

            // Reached when stdout held no result or error event at all, including when it was
            // empty.
            if (finalMessage is null)
            {
                throw CreateException(
                    "FINAL_RESPONSE_NOT_FOUND",
                    "The Python helper did not return a final response.",
                    processResult);
            }

            // Fails if either Ok is false or the event is error, so ok=true with event=error still
            // fails, as does ok=false with event=result. This runs before the exit-code check, so
            // the helper's own error code wins over NON_ZERO_EXIT_CODE.
            if (!finalMessage.Ok || finalMessage.Event == "error")
            {
                // Missing error details fall back to a generic code and text, so an error message
                // without an error object still yields a usable exception.
                var errorCode = finalMessage.Error?.Code ?? "PYTHON_HELPER_ERROR";
                var technicalMessage = finalMessage.Error?.TechnicalMessage ?? "The Python helper returned an error.";

                throw CreateException(errorCode, technicalMessage, processResult);
            }

            // Even a well-formed successful result is rejected when the process exit code is not
            // 0.
            if (processResult.ExitCode != 0)
            {
                throw CreateException(
                    "NON_ZERO_EXIT_CODE",
                    $"The Python helper exited with code {processResult.ExitCode}.",
                    processResult);
            }

            // A success without data is a protocol error here, not an empty preview; an empty
            // channel must still come back as data with zero points.
            if (finalMessage.Data is null)
            {
                throw CreateException(
                    "RESULT_DATA_NOT_FOUND",
                    "The successful response from the Python helper does not contain data.",
                    processResult);
            }

            var preview = finalMessage.Data;

            // Exact ordinal match, so "1.4" and "1.40" differ. Any change to the helper's schema
            // version requires updating ExpectedPreviewSchemaVersion.
            if (!string.Equals(preview.PreviewSchemaVersion, ExpectedPreviewSchemaVersion, StringComparison.Ordinal))
            {
                throw CreateException(
                    "PREVIEW_SCHEMA_VERSION_MISMATCH",
                    "The Python helper previewSchemaVersion does not match the supported version. " +
                        $"expected={ExpectedPreviewSchemaVersion}, actual={preview.PreviewSchemaVersion}",
                    processResult);
            }

            // Only presence is checked: any non-blank build id is accepted.
            if (string.IsNullOrWhiteSpace(preview.HelperBuildId))
            {
                throw CreateException(
                    "HELPER_BUILD_ID_NOT_FOUND",
                    "The Python helper quick-preview response does not contain helperBuildId.",
                    processResult);
            }

            // By this point the preview is a non-null successful result that echoes this request.
            // The remaining checks compare its content with the request and with itself.
            ValidatePreviewResult(
                preview,
                tdmsFilePath,
                groupName,
                channelName,
                maxPointCount,
                processResult);

            // The exit code and stderr travel with the preview even on success, so the caller can
            // log them.
            return new PythonQuickPreviewRunResult
            {
                Preview = preview,
                ExitCode = processResult.ExitCode,
                StandardError = processResult.StandardError
            };
        }

        /// <summary>
        /// Rejects null, empty or whitespace-only strings, and point counts outside
        /// 2..QuickPreviewMaximumPointCount. For example, maxPointCount 1 and 1001 both throw
        /// ArgumentOutOfRangeException, while 2 and 1000 pass.
        /// </summary>
        private static void ValidateRequestArguments(
            string tdmsFilePath,
            string groupName,
            string channelName,
            int maxPointCount)
        {
            if (string.IsNullOrWhiteSpace(tdmsFilePath))
            {
                throw new ArgumentException("The TDMS file path is empty.", nameof(tdmsFilePath));
            }

            if (string.IsNullOrWhiteSpace(groupName))
            {
                throw new ArgumentException("The Group name is empty.", nameof(groupName));
            }

            if (string.IsNullOrWhiteSpace(channelName))
            {
                throw new ArgumentException("The Channel name is empty.", nameof(channelName));
            }

            if (maxPointCount < 2)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxPointCount),
                    maxPointCount,
                    "MaxPointCount must be 2 or greater.");
            }

            if (maxPointCount > QuickPreviewMaximumPointCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxPointCount),
                    maxPointCount,
                    $"The maximum MaxPointCount is {QuickPreviewMaximumPointCount}.");
            }
        }

        /// <summary>
        /// Checks only the three echo fields that tie a message to this call; the event, ok flag
        /// and data are judged by the caller. All comparisons are ordinal, so a difference in case
        /// fails.
        /// </summary>
        private static void ValidateMessageEnvelope(
            PythonHelperMessage<PythonQuickPreviewResult> message,
            string requestId,
            PythonHelperProcessResult processResult)
        {
            if (!string.Equals(message.RequestId, requestId, StringComparison.Ordinal))
            {
                throw CreateException(
                    "REQUEST_ID_MISMATCH",
                    "The Python helper requestId does not match the request.",
                    processResult);
            }

            if (!string.Equals(message.ProtocolVersion, ProtocolVersion, StringComparison.Ordinal))
            {
                throw CreateException(
                    "PROTOCOL_VERSION_MISMATCH",
                    "The Python helper protocolVersion does not match the C# client.",
                    processResult);
            }

            if (!string.Equals(message.Command, QuickPreviewCommand, StringComparison.Ordinal))
            {
                throw CreateException(
                    "COMMAND_MISMATCH",
                    "The Python helper command does not match the request.",
                    processResult);
            }
        }

        /// <summary>
        /// Cross-checks the result in a fixed order: file facts, names, type pairing, counts,
        /// selection method, timing, list presence, list sizes, then each point. The first failing
        /// check throws. Later checks rely on earlier ones; for example, the point loop may index
        /// every list only because the list sizes were already matched to returnedPointCount.
        /// </summary>
        private static void ValidatePreviewResult(
            PythonQuickPreviewResult preview,
            string tdmsFilePath,
            string requestedGroupName,
            string requestedChannelName,
            int requestedMaxPointCount,
            PythonHelperProcessResult processResult)
        {
            // File facts come first, so a response about a different file fails with
            // FILE_NAME_MISMATCH before any data check.
            ValidateSourceFileInformation(preview, tdmsFilePath, processResult);

            // Names must match exactly (ordinal), with no trimming or case folding.
            if (!string.Equals(preview.GroupName, requestedGroupName, StringComparison.Ordinal))
            {
                throw CreateException(
                    "GROUP_NAME_MISMATCH",
                    "The Python helper Group name does not match the request. " +
                        $"expected={requestedGroupName}, actual={preview.GroupName}",
                    processResult);
            }

            if (!string.Equals(preview.ChannelName, requestedChannelName, StringComparison.Ordinal))
            {
                throw CreateException(
                    "CHANNEL_NAME_MISMATCH",
                    "The Python helper Channel name does not match the request. " +
                        $"expected={requestedChannelName}, actual={preview.ChannelName}",
                    processResult);
            }

            // The pairing is checked before any value check, because the later list routing and
            // per-value rules branch on valueNumpyDataType.
            ValidatePreviewDataTypePair(preview, processResult);

            // Zero is allowed, for an empty channel, and leads to an expected returned count of
            // zero.
            if (preview.SampleCount < 0)
            {
                throw CreateException(
                    "INVALID_SAMPLE_COUNT",
                    "The Python helper SampleCount is negative. " +
                        $"actual={preview.SampleCount}",
                    processResult);
            }

            // The helper must echo the requested limit. The expected returned count below is
            // derived from this requested value, not from anything the helper chose.
            if (preview.RequestedMaxPointCount != requestedMaxPointCount)
            {
                throw CreateException(
                    "REQUESTED_POINT_COUNT_MISMATCH",
                    "The Python helper requestedMaxPointCount does not match the request. " +
                        $"expected={requestedMaxPointCount}, " +
                        $"actual={preview.RequestedMaxPointCount}",
                    processResult);
            }

            // The returned count must be min(SampleCount, requested). For example, 50 samples with
            // 100 requested gives 50, and 5000 samples with 1000 requested gives 1000.
            // Convert.ToInt32 runs only when SampleCount is at most the requested count, which is
            // at most 1000, so it cannot overflow.
            var expectedReturnedPointCount = preview.SampleCount <= requestedMaxPointCount
                ? Convert.ToInt32(preview.SampleCount)
                : requestedMaxPointCount;

            if (preview.ReturnedPointCount != expectedReturnedPointCount)
            {
                throw CreateException(
                    "RETURNED_POINT_COUNT_MISMATCH",
                    "The Python helper returnedPointCount does not match the expected value. " +
                        $"expected={expectedReturnedPointCount}, " +
                        $"actual={preview.ReturnedPointCount}",
                    processResult);
            }

            // Reduced exactly when some samples were left out. 5000 samples into 1000 points gives
            // true, 50 samples into 50 points gives false, and 0 samples gives 0 points and false.
            var expectedIsReduced = preview.SampleCount > expectedReturnedPointCount;

            if (preview.IsReduced != expectedIsReduced)
            {
                throw CreateException(
                    "IS_REDUCED_MISMATCH",
                    "The Python helper isReduced value is inconsistent with SampleCount " +
                        "and the returned point count. " +
                        $"expected={expectedIsReduced}, actual={preview.IsReduced}",
                    processResult);
            }

            // The index sequence checked in the loop below is derived for this method only, so any
            // other method name is refused rather than validated under the wrong rule.
            if (!string.Equals(preview.SelectionMethod, ExpectedSelectionMethod, StringComparison.Ordinal))
            {
                throw CreateException(
                    "SELECTION_METHOD_MISMATCH",
                    "The Python helper selectionMethod does not match the supported method. " +
                        $"expected={ExpectedSelectionMethod}, actual={preview.SelectionMethod}",
                    processResult);
            }

            // NaN and both infinities fail double.IsFinite, and negatives fail the second test;
            // zero passes.
            if (!double.IsFinite(preview.PointReadElapsedMilliseconds)
                || preview.PointReadElapsedMilliseconds < 0)
            {
                throw CreateException(
                    "INVALID_PREVIEW_ELAPSED_TIME",
                    "The Python helper pointReadElapsedMilliseconds value is invalid. " +
                        $"actual={preview.PointReadElapsedMilliseconds:R}",
                    processResult);
            }

            // Each of the four lists must be present even when empty, so a missing list is told
            // apart from a list with no entries.
            if (preview.Indices is null)
            {
                throw CreateException(
                    "PREVIEW_INDEX_LIST_NOT_FOUND",
                    "The Python helper quick-preview response does not contain indices.",
                    processResult);
            }

            if (preview.Values is null)
            {
                throw CreateException(
                    "PREVIEW_VALUE_LIST_NOT_FOUND",
                    "The Python helper quick-preview response does not contain values.",
                    processResult);
            }

            if (preview.Int64Values is null)
            {
                throw CreateException(
                    "PREVIEW_INT64_VALUE_LIST_NOT_FOUND",
                    "The Python helper quick-preview response does not contain int64Values.",
                    processResult);
            }

            if (preview.Uint64Values is null)
            {
                throw CreateException(
                    "PREVIEW_UINT64_VALUE_LIST_NOT_FOUND",
                    "The Python helper quick-preview response does not contain uint64Values.",
                    processResult);
            }

            // Indices always has one entry per returned point, whatever the value dtype.
            if (preview.Indices.Count != preview.ReturnedPointCount)
            {
                throw CreateException(
                    "INDEX_COUNT_MISMATCH",
                    "The number of Python helper indices does not match returnedPointCount. " +
                        $"indices={preview.Indices.Count}, " +
                        $"returnedPointCount={preview.ReturnedPointCount}",
                    processResult);
            }

            // The value dtype decides which list carries the data. int64 data goes in Int64Values,
            // uint64 data in Uint64Values, and any other dtype in Values as doubles; the two
            // unused lists must be empty. For example, 1000 int64 points means sizes 0, 1000 and
            // 0.
            var usesInt64Values = string.Equals(
                preview.ValueNumpyDataType,
                Int64NumpyDataType,
                StringComparison.Ordinal);

            var usesUint64Values = string.Equals(
                preview.ValueNumpyDataType,
                Uint64NumpyDataType,
                StringComparison.Ordinal);

            var expectedDoubleValueCount = usesInt64Values || usesUint64Values
                ? 0
                : preview.ReturnedPointCount;

            var expectedInt64ValueCount = usesInt64Values
                ? preview.ReturnedPointCount
                : 0;

            var expectedUint64ValueCount = usesUint64Values
                ? preview.ReturnedPointCount
                : 0;

            // A stray entry in an unused list fails as well as a short or long used list.
            if (preview.Values.Count != expectedDoubleValueCount)
            {
                throw CreateException(
                    "VALUE_COUNT_MISMATCH",
                    "The number of Python helper values is inconsistent with the actual value dtype. " +
                        $"expected={expectedDoubleValueCount}, " +
                        $"actual={preview.Values.Count}, " +
                        $"valueNumpyDataType={preview.ValueNumpyDataType}",
                    processResult);
            }

            if (preview.Int64Values.Count != expectedInt64ValueCount)
            {
                throw CreateException(
                    "INT64_VALUE_COUNT_MISMATCH",
                    "The number of Python helper int64Values is inconsistent with the actual value dtype. " +
                        $"expected={expectedInt64ValueCount}, " +
                        $"actual={preview.Int64Values.Count}, " +
                        $"valueNumpyDataType={preview.ValueNumpyDataType}",
                    processResult);
            }

            if (preview.Uint64Values.Count != expectedUint64ValueCount)
            {
                throw CreateException(
                    "UINT64_VALUE_COUNT_MISMATCH",
                    "The number of Python helper uint64Values is inconsistent with the actual value dtype. " +
                        $"expected={expectedUint64ValueCount}, " +
                        $"actual={preview.Uint64Values.Count}, " +
                        $"valueNumpyDataType={preview.ValueNumpyDataType}",
                    processResult);
            }

            // Walks every returned point. With zero points the body never runs, so
            // BuildExpectedSampleIndex is never called with a point count of 0.
            for (var pointPosition = 0; pointPosition < preview.ReturnedPointCount; pointPosition += 1)
            {
                // Recomputes the sample index this position must hold; the helper's index has to
                // equal it exactly.
                var expectedSampleIndex = BuildExpectedSampleIndex(
                    preview.SampleCount,
                    preview.ReturnedPointCount,
                    pointPosition);

                if (preview.Indices[pointPosition] != expectedSampleIndex)
                {
                    throw CreateException(
                        "PREVIEW_INDEX_SEQUENCE_MISMATCH",
                        "The representative indices returned by the Python helper do not match " +
                            "the expected evenly spaced selection. " +
                            $"pointPosition={pointPosition}, " +
                            $"expected={expectedSampleIndex}, " +
                            $"actual={preview.Indices[pointPosition]}",
                        processResult);
                }

                // For int64 and uint64 dtypes only the index is checked here. The null, finiteness
                // and per-type checks below apply to the Values list alone.
                if (usesInt64Values || usesUint64Values)
                {
                    continue;
                }

                // Values entries are nullable, and whether null is acceptable depends on the value
                // dtype.
                var nullableValue = preview.Values[pointPosition];

                if (nullableValue is null)
                {
                    // A null entry passes only for float32 or float64. For any other value dtype,
                    // such as int16 or bool, it throws.
                    var allowsDouble = string.Equals(
                            preview.ValueNumpyDataType,
                            SingleNumpyDataType,
                            StringComparison.Ordinal) ||
                        string.Equals(
                            preview.ValueNumpyDataType,
                            DoubleNumpyDataType,
                            StringComparison.Ordinal);

                    if (!allowsDouble)
                    {
                        throw CreateException(
                            "MISSING_PREVIEW_VALUE_FOR_NON_FLOAT_DATA_TYPE",
                            "A non-floating-point Quick Preview value is null. " +
                                $"pointPosition={pointPosition}, " +
                                $"valueNumpyDataType={preview.ValueNumpyDataType}",
                            processResult);
                    }

                    continue;
                }

                // For float dtypes a missing value can pass only as null: a NaN or infinite number
                // is rejected here for every dtype.
                var doubleValue = nullableValue.Value;

                if (!double.IsFinite(doubleValue))
                {
                    throw CreateException(
                        "NON_FINITE_PREVIEW_VALUE",
                        "The Python helper values contain a non-finite number. " +
                            $"pointPosition={pointPosition}, " +
                            $"value={doubleValue}",
                        processResult);
                }

                // float64 has no case in that switch. For float64 values, including integer
                // channels widened to float64, finiteness is therefore the only value check.
                ValidatePreviewValueForDataType(
                    preview.ValueNumpyDataType,
                    doubleValue,
                    pointPosition,
                    processResult);
            }
        }

        /// <summary>
        /// Position p of n points maps to floor(p*(sampleCount-1)/(n-1)), so the first point is
        /// sample 0 and the last is sample sampleCount-1. For example, sampleCount 10 with n 4
        /// gives 0, 3, 6, 9; sampleCount 10 with n 3 gives 0, floor(4.5)=4, 9.
        /// </summary>
        private static long BuildExpectedSampleIndex(
            long sampleCount,
            int pointCount,
            int pointPosition)
        {
            // Zero or negative counts are rejected. ValidatePreviewResult never passes one, since
            // its loop runs only for positive counts.
            if (pointCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pointCount));
            }

            // With a single point there is no spacing to compute and n-1 would be 0. That point is
            // sample 0; SampleCount 1 is the case that produces it.
            if (pointCount == 1)
            {
                return 0;
            }

            // The product is formed in decimal, which holds it exactly where a long product of a
            // huge sample count and a position up to 999 could overflow. Floor then rounds down,
            // matching the expected selection.
            var numerator = (decimal)pointPosition * (sampleCount - 1);
            var denominator = pointCount - 1;

            return decimal.ToInt64(decimal.Floor(numerator / denominator));
        }

        /// <summary>
        /// Accepts a triple only if it satisfies one of the fourteen rules below, each built from
        /// ordinal string matches. Any other triple fails, including one with a null name, because
        /// string.Equals with null and a constant is false.
        /// </summary>
        private static void ValidatePreviewDataTypePair(
            PythonQuickPreviewResult preview,
            PythonHelperProcessResult processResult)
        {
            // DoubleFloat requires float64 for both the channel and the value dtype.
            var isDoublePair =
                string.Equals(
                    preview.TdmsDataType,
                    DoubleTdmsDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ChannelNumpyDataType,
                    DoubleNumpyDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ValueNumpyDataType,
                    DoubleNumpyDataType,
                    StringComparison.Ordinal);

            // SingleFloat allows float32 or float64 for the channel and value dtype independently,
            // so four triples pass.
            var isSinglePair =
                string.Equals(
                    preview.TdmsDataType,
                    SingleTdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     SingleNumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     SingleNumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            // DoubleFloatWithUnit follows the DoubleFloat rule: float64 for both dtypes.
            var isDoubleUnitPair =
                string.Equals(
                    preview.TdmsDataType,
                    DoubleWithUnitTdmsDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ChannelNumpyDataType,
                    DoubleNumpyDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ValueNumpyDataType,
                    DoubleNumpyDataType,
                    StringComparison.Ordinal);

            // SingleFloatWithUnit, unlike SingleFloat, accepts only float32 for both dtypes.
            var isSingleUnitPair =
                string.Equals(
                    preview.TdmsDataType,
                    SingleWithUnitTdmsDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ChannelNumpyDataType,
                    SingleNumpyDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ValueNumpyDataType,
                    SingleNumpyDataType,
                    StringComparison.Ordinal);

            // Each integer type follows one pattern: channel and value dtype may each be the
            // matching integer name or float64. For example, Int16 with channel int16 and value
            // float64 passes, while Int16 with value int32 fails.
            var isInt8Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Int8TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Int8NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Int8NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            var isInt16Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Int16TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Int16NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Int16NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            var isInt32Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Int32TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Int32NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Int32NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            // For Int64, value dtype int64 sends the values to Int64Values, while float64 sends
            // them to Values as doubles. The list-size checks in ValidatePreviewResult follow
            // whichever dtype the helper reports.
            var isInt64Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Int64TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Int64NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Int64NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            var isUint8Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Uint8TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Uint8NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Uint8NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            var isUint16Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Uint16TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Uint16NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Uint16NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            var isUint32Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Uint32TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Uint32NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Uint32NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            // For Uint64 the same split applies: value dtype uint64 means Uint64Values, and
            // float64 means Values.
            var isUint64Pair =
                string.Equals(
                    preview.TdmsDataType,
                    Uint64TdmsDataType,
                    StringComparison.Ordinal) &&
                (string.Equals(
                     preview.ChannelNumpyDataType,
                     Uint64NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ChannelNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal)) &&
                (string.Equals(
                     preview.ValueNumpyDataType,
                     Uint64NumpyDataType,
                     StringComparison.Ordinal) ||
                 string.Equals(
                     preview.ValueNumpyDataType,
                     DoubleNumpyDataType,
                     StringComparison.Ordinal));

            // Boolean allows no float64 widening: all three names must be the Boolean and bool
            // names.
            var isBooleanPair =
                string.Equals(
                    preview.TdmsDataType,
                    BooleanTdmsDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ChannelNumpyDataType,
                    BooleanNumpyDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ValueNumpyDataType,
                    BooleanNumpyDataType,
                    StringComparison.Ordinal);

            // DaqMxRawData requires the float64 name for both dtypes.
            var isDaqmxPair =
                string.Equals(
                    preview.TdmsDataType,
                    DaqmxRawTdmsDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ChannelNumpyDataType,
                    DaqmxScaledNumpyDataType,
                    StringComparison.Ordinal) &&
                string.Equals(
                    preview.ValueNumpyDataType,
                    DaqmxScaledNumpyDataType,
                    StringComparison.Ordinal);

            // Any one matching rule is enough to accept the triple.
            if (isDoublePair ||
                isSinglePair ||
                isDoubleUnitPair ||
                isSingleUnitPair ||
                isInt8Pair ||
                isInt16Pair ||
                isInt32Pair ||
                isInt64Pair ||
                isUint8Pair ||
                isUint16Pair ||
                isUint32Pair ||
                isUint64Pair ||
                isBooleanPair ||
                isDaqmxPair)
            {
                return;
            }

            // The message lists all three reported names so the rejected combination can be seen
            // in logs.
            throw CreateException(
                "PREVIEW_DATA_TYPE_PAIR_MISMATCH",
                "The TDMS and NumPy data type combination returned by the Python helper " +
                    "is not supported. " +
                    $"tdmsDataType={preview.TdmsDataType}, " +
                    $"channelNumpyDataType={preview.ChannelNumpyDataType}, " +
                    $"valueNumpyDataType={preview.ValueNumpyDataType},",
                processResult);
        }

        /// <summary>
        /// Checks a finite double against the value dtype it claims. Integer dtypes require a whole
        /// number within the type's range, float32 requires the value to survive a round trip
        /// through float, and bool requires 0 or 1. A dtype with no case, such as float64, returns
        /// without further checks.
        /// </summary>
        private static void ValidatePreviewValueForDataType(
            string valueNumpyDataType,
            double value,
            int pointPosition,
            PythonHelperProcessResult processResult)
        {
            switch (valueNumpyDataType)
            {
                case SingleNumpyDataType:
                    {
                        // Narrowing to float and comparing against the original (the float widens
                        // back to double) detects values float32 cannot hold exactly. 0.5 passes,
                        // while the double nearest 0.1 fails, because (float)0.1 widens to a
                        // slightly different double.
                        var singleValue = (float)value;

                        if (singleValue != value)
                        {
                            throw CreateException(
                                "SINGLE_VALUE_MISMATCH",
                                "The Python helper value cannot be restored exactly as SingleFloat. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Int8NumpyDataType:
                    {
                        // Whole numbers from -128 to 127 pass. 128 fails the range test, and 3.5
                        // fails because Math.Truncate gives 3.
                        if (value is < sbyte.MinValue or > sbyte.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "INT8_VALUE_MISMATCH",
                                "The Python helper value is not valid as Int8. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Int16NumpyDataType:
                    {
                        // Same rule as Int8, with the range -32768 to 32767.
                        if (value is < short.MinValue or > short.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "INT16_VALUE_MISMATCH",
                                "The Python helper value is not valid as Int16. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Int32NumpyDataType:
                    {
                        // Same rule with the Int32 range. Both bounds are exactly representable as
                        // doubles, so the range test is exact.
                        if (value is < int.MinValue or > int.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "INT32_VALUE_MISMATCH",
                                "The Python helper value is not valid as Int32. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Uint8NumpyDataType:
                    {
                        // The unsigned cases use 0 as the lower bound, so -1 fails; for Uint8 the
                        // upper bound is 255.
                        if (value is < byte.MinValue or > byte.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "UINT8_VALUE_MISMATCH",
                                "The Python helper value is not valid as Uint8. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Uint16NumpyDataType:
                    {
                        // Same rule with the range 0 to 65535.
                        if (value is < ushort.MinValue or > ushort.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "UINT16_VALUE_MISMATCH",
                                "The Python helper value is not valid as Uint16. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case Uint32NumpyDataType:
                    {
                        // Same rule with the range 0 to uint.MaxValue; values beyond it or with a
                        // fractional part fail.
                        if (value is < uint.MinValue or > uint.MaxValue
                            || value != Math.Truncate(value))
                        {
                            throw CreateException(
                                "UINT32_VALUE_MISMATCH",
                                "The Python helper value is not valid as Uint32. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }

                case BooleanNumpyDataType:
                    {
                        // Only exactly 0 or 1 passes; 0.5 or 2 throws.
                        if (value is not (0d or 1d))
                        {
                            throw CreateException(
                                "BOOLEAN_VALUE_MISMATCH",
                                "The Python helper Boolean value is neither 0 nor 1. " +
                                    $"pointPosition={pointPosition}, " +
                                    $"value={value:R}",
                                processResult);
                        }

                        return;
                    }
            }
        }

        /// <summary>
        /// Checks the facts the helper reports about the file it opened. Only the name is compared
        /// with the request; size and timestamp are checked for plausibility, not against the file
        /// on disk.
        /// </summary>
        private static void ValidateSourceFileInformation(
            PythonQuickPreviewResult preview,
            string tdmsFilePath,
            PythonHelperProcessResult processResult)
        {
            // Only the final path component is compared, so the directory part of the requested
            // path plays no role: for C:\data\run1.tdms the expected name is run1.tdms.
            var expectedFileName = Path.GetFileName(tdmsFilePath);

            if (!string.Equals(preview.FileName, expectedFileName, StringComparison.Ordinal))
            {
                throw CreateException(
                    "FILE_NAME_MISMATCH",
                    "The Python helper fileName does not match the requested file. " +
                        $"expected={expectedFileName}, actual={preview.FileName}",
                    processResult);
            }

            // A size of zero is accepted; only negative sizes fail.
            if (preview.FileSizeBytes < 0)
            {
                throw CreateException(
                    "INVALID_FILE_SIZE",
                    "The Python helper fileSizeBytes value is negative. " +
                        $"actual={preview.FileSizeBytes}",
                    processResult);
            }

            // The default value of its type is treated as a missing timestamp and rejected.
            if (preview.LastWriteTimeUtc == default)
            {
                throw CreateException(
                    "LAST_WRITE_TIME_NOT_FOUND",
                    "The Python helper quick-preview response does not contain lastWriteTimeUtc.",
                    processResult);
            }

            // Presence only: any non-blank version string is accepted, as is any non-blank
            // npTdmsVersion below.
            if (string.IsNullOrWhiteSpace(preview.PythonVersion))
            {
                throw CreateException(
                    "PYTHON_VERSION_NOT_FOUND",
                    "The Python helper quick-preview response does not contain pythonVersion.",
                    processResult);
            }

            if (string.IsNullOrWhiteSpace(preview.NpTdmsVersion))
            {
                throw CreateException(
                    "NPTDMS_VERSION_NOT_FOUND",
                    "The Python helper quick-preview response does not contain npTdmsVersion.",
                    processResult);
            }
        }

        /// <summary>
        /// Every helper failure in this class is built here, so each exception carries the process
        /// exit code and stderr alongside its code and message. Only the JSON parse failure
        /// supplies an inner exception.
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
}
