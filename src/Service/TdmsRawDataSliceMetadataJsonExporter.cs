/*
 * Writes a JSON sidecar that describes one channel slice exported to CSV. WriteForCsv checks its
 * arguments and finds the requested group and channel by exact name in the loaded TDMS metadata.
 * It then assembles a TdmsSliceCsvMetadataJsonDocument through CreateDocument and
 * CreateTimeAxisJson, serializes it with WriteJson, and reports the written path and size. File,
 * group and channel properties pass through ConvertProperties, which tags each value with a type
 * name and turns values that JSON can't hold natively into strings or objects. It runs after the
 * CSV write, because the CSV file name, format, row count, time-axis kind and timestamps all come
 * from that write's result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TdmsLite.Models;

namespace TdmsLite.Service
{
    internal sealed class TdmsRawDataSliceMetadataJsonExporter
    {
        /// <summary>
        /// Derives the sidecar path by replacing the CSV path's last extension, so "out/slice.csv"
        /// becomes "out/slice.metadata.json". A path with no extension gets ".metadata.json"
        /// appended.
        /// </summary>
        internal static string CreateMetadataOutputPath(string csvOutputPath)
        {
            if (string.IsNullOrWhiteSpace(csvOutputPath))
            {
                throw new ArgumentException("Csv output path is required.", nameof(csvOutputPath));
            }

            return Path.ChangeExtension(csvOutputPath, ".metadata.json");
        }

        /// <summary>
        /// Arguments are checked first and the group and channel are resolved next, so a bad name
        /// throws before any file is written. An existing file at outputPath is overwritten.
        /// FileSizeBytes is read back from disk after the write and is 0 if the file isn't found
        /// then.
        /// </summary>
        internal TdmsRawDataSliceMetadataJsonWriteResult WriteForCsv(
            string outputPath,
            TdmsFileInfo tdmsFileInfo,
            TdmsRawDataSliceRequest request,
            TdmsRawDataSliceCsvWriteResult csvWriteResult,
            string? userNote = null)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path is required.", nameof(outputPath));
            }

            if (tdmsFileInfo == null)
            {
                throw new ArgumentNullException(nameof(tdmsFileInfo));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (csvWriteResult == null)
            {
                throw new ArgumentNullException(nameof(csvWriteResult));
            }

            // The channel is searched only inside the matched group, so a channel name that exists
            // only under another group still fails.
            TdmsGroupInfo groupInfo = FindGroup(tdmsFileInfo, request.GroupName);
            TdmsChannelInfo channelInfo = FindChannel(groupInfo, request.ChannelName);

            TdmsSliceCsvMetadataJsonDocument document = CreateDocument(
                tdmsFileInfo,
                groupInfo,
                channelInfo,
                request,
                csvWriteResult,
                userNote);

            WriteJson(outputPath, document);

            FileInfo outputFileInfo = new FileInfo(outputPath);

            return new TdmsRawDataSliceMetadataJsonWriteResult
            {
                OutputPath = outputPath,
                FileSizeBytes = outputFileInfo.Exists ? outputFileInfo.Length : 0
            };
        }

        /// <summary>
        /// Builds the whole document in memory without writing anything, and includes only the
        /// selected group and channel, each as a one-element list. Source and CSV file sizes are
        /// looked up on disk at this moment, and a source file that no longer exists is reported
        /// with size 0.
        /// </summary>
        private static TdmsSliceCsvMetadataJsonDocument CreateDocument(
            TdmsFileInfo tdmsFileInfo,
            TdmsGroupInfo groupInfo,
            TdmsChannelInfo channelInfo,
            TdmsRawDataSliceRequest request,
            TdmsRawDataSliceCsvWriteResult csvWriteResult,
            string? userNote)
        {
            FileInfo sourceFileInfo = new FileInfo(tdmsFileInfo.FilePath);
            FileInfo csvFileInfo = new FileInfo(csvWriteResult.OutputPath);

            TdmsSliceCsvSourceFileJson sourceFileJson = new TdmsSliceCsvSourceFileJson
            {
                FileName = Path.GetFileName(tdmsFileInfo.FilePath),
                FileSizeBytes = sourceFileInfo.Exists ? sourceFileInfo.Length : 0,
                Properties = ConvertProperties(tdmsFileInfo.Properties)
            };

            // The CSV description always declares zero-based indexing.
            TdmsSliceCsvFileJson csvFileJson = new TdmsSliceCsvFileJson
            {
                FileName = csvFileInfo.Name,
                Format = csvWriteResult.CsvFormat,
                IndexBase = 0
            };

            // Stores the requested count from the request next to the row count the CSV writer
            // reports, so any difference between them stays visible.
            TdmsSliceCsvSelectionJson selectionJson = new TdmsSliceCsvSelectionJson
            {
                GroupName = request.GroupName,
                ChannelName = request.ChannelName,
                StartIndex = request.StartIndex,
                RequestedCount = request.Count,
                WrittenRowCount = csvWriteResult.WrittenRowCount
            };

            TdmsSliceCsvTimeAxisJson timeAxisJson = CreateTimeAxisJson(
                channelInfo,
                request,
                csvWriteResult);

            TdmsSliceCsvChannelJson channelJson = new TdmsSliceCsvChannelJson
            {
                Name = channelInfo.Name,
                DataType = channelInfo.DataType,
                SampleCount = channelInfo.SampleCount,
                Properties = ConvertProperties(channelInfo.Properties)
            };

            TdmsSliceCsvGroupJson groupJson = new TdmsSliceCsvGroupJson
            {
                Name = groupInfo.Name,
                Properties = ConvertProperties(groupInfo.Properties),
                Channels = new List<TdmsSliceCsvChannelJson> { channelJson }
            };

            // SchemaVersion and Kind are fixed strings for this document layout. ExportedAt is
            // local time with its UTC offset in the round-trip "O" format. An empty note becomes
            // null, and because the serializer options don't ignore nulls, it is still written as
            // "userNote": null.
            return new TdmsSliceCsvMetadataJsonDocument
            {
                SchemaVersion = "1.2",
                Kind = "tdmsSliceCsvMetadata",
                ExportedAt = DateTimeOffset.Now.ToString("O"),
                UserNote = string.IsNullOrEmpty(userNote) ? null : userNote,
                SourceFile = sourceFileJson,
                CsvFile = csvFileJson,
                Selection = selectionJson,
                TimeAxis = timeAxisJson,
                Groups = new List<TdmsSliceCsvGroupJson> { groupJson }
            };
        }

        /// <summary>
        /// When TimeAxisKind is "none", this returns early with IncludedInCsv false and a reason.
        /// Otherwise it rebuilds the axis from the channel's waveform properties, and that axis
        /// must agree with the kind the CSV writer used. On any mismatch it throws
        /// InvalidOperationException instead of returning contradictory metadata.
        /// </summary>
        private static TdmsSliceCsvTimeAxisJson CreateTimeAxisJson(
            TdmsChannelInfo channelInfo,
            TdmsRawDataSliceRequest request,
            TdmsRawDataSliceCsvWriteResult csvWriteResult)
        {
            if (csvWriteResult.TimeAxisKind == "none")
            {
                return new TdmsSliceCsvTimeAxisJson
                {
                    IncludedInCsv = false,
                    Reason = "waveform time axis was not included in the CSV."
                };
            }

            if (!TdmsWaveformTimeAxis.TryCreate(channelInfo, out TdmsWaveformTimeAxis? axis) ||
                axis == null)
            {
                throw new InvalidOperationException(
                    "The CSV contains a time column, but the time axis cannot be reconstructed from the metadata.");
            }

            // The comparison is ordinal, so the kinds must match exactly, including case.
            if (!string.Equals(
                csvWriteResult.TimeAxisKind,
                axis.TimeAxisKind,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The time-axis kind does not match between the CSV and metadata JSON.");
            }

            // Both indices start at StartIndex, so when zero rows were written the start and end
            // relative times are equal. Otherwise lastIndex is the final written row: StartIndex
            // 100 with 50 rows gives 100 + 50 - 1 = 149.
            long endIndexExclusive = request.StartIndex;
            long lastIndex = request.StartIndex;

            if (csvWriteResult.WrittenRowCount > 0)
            {
                // checked makes a long overflow throw OverflowException instead of wrapping to a
                // negative index.
                lastIndex = checked(
                    request.StartIndex +
                    csvWriteResult.WrittenRowCount -
                    1);
            }

            double startRelativeTimeSeconds =
                axis.GetRelativeTimeSeconds(endIndexExclusive);

            double endRelativeTimeSeconds =
                axis.GetRelativeTimeSeconds(lastIndex);

            // Unit is set only for the relativeTime kind and is null for any other kind. The Wf
            // fields copy the increment, offset and start-time values held by the rebuilt axis.
            TdmsSliceCsvTimeAxisJson timeAxisJson = new TdmsSliceCsvTimeAxisJson
            {
                IncludedInCsv = true,
                Kind = axis.TimeAxisKind,
                CsvColumnName = axis.CsvColumnName,
                Unit = axis.TimeAxisKind == "relativeTime" ? "seconds" : null,
                Source = "waveformProperties",
                WfIncrement = axis.IncrementSeconds,
                WfStartOffset = axis.StartOffsetSeconds,
                WfStartTime = axis.OriginalStartTimeText,
                WfStartTimeType = axis.StartTimeSourceType,
                StartRelativeTimeSeconds = startRelativeTimeSeconds,
                EndRelativeTimeSeconds = endRelativeTimeSeconds
            };

            // An absolute UTC axis also carries the first and last timestamps exactly as the CSV
            // writer formatted them, and a missing one throws.
            if (axis.TimeAxisKind == "absoluteUtc")
            {
                if (string.IsNullOrWhiteSpace(csvWriteResult.StartTimestampUtc) ||
                    string.IsNullOrWhiteSpace(csvWriteResult.EndTimestampUtc))
                {
                    throw new InvalidOperationException(
                        "The start and end Timestamps for the absoluteUtc CSV are missing.");
                }

                timeAxisJson.StartTimestampUtc =
                    csvWriteResult.StartTimestampUtc;

                timeAxisJson.EndTimestampUtc =
                    csvWriteResult.EndTimestampUtc;
            }

            return timeAxisJson;
        }

        /// <summary>
        /// Linear search using ordinal, case-sensitive == on names. With repeated names the first
        /// match wins, and no match throws with the group name in the message.
        /// </summary>
        private static TdmsGroupInfo FindGroup(TdmsFileInfo tdmsFileInfo, string groupName)
        {
            foreach (TdmsGroupInfo groupInfo in tdmsFileInfo.Groups)
            {
                if (groupInfo.Name == groupName)
                {
                    return groupInfo;
                }
            }

            throw new InvalidOperationException(
                "The selected group was not found in loaded TDMS metadata. Group: " +
                groupName);
        }

        /// <summary>
        /// Uses the same matching and failure rules as FindGroup, applied to one group's channels.
        /// </summary>
        private static TdmsChannelInfo FindChannel(
            TdmsGroupInfo groupInfo,
            string channelName)
        {
            foreach (TdmsChannelInfo channelInfo in groupInfo.Channels)
            {
                if (channelInfo.Name == channelName)
                {
                    return channelInfo;
                }
            }

            throw new InvalidOperationException(
                "The selected channel was not found in loaded TDMS metadata. Channel: " +
                channelName);
        }

        /// <summary>
        /// Copies each entry under the same key, pairing a type label from GetPropertyTypeName with
        /// a JSON-friendly value from ConvertPropertyValue. An empty input gives an empty
        /// dictionary, which serializes as {}.
        /// </summary>
        private static Dictionary<string, TdmsMetadataJsonProperty> ConvertProperties(
            Dictionary<string, object> properties)
        {
            Dictionary<string, TdmsMetadataJsonProperty> convertedProperties =
                new Dictionary<string, TdmsMetadataJsonProperty>();

            foreach (KeyValuePair<string, object> property in properties)
            {
                string propertyTypeName = GetPropertyTypeName(property.Value);
                object? propertyValue = ConvertPropertyValue(property.Value);

                convertedProperties[property.Key] = new TdmsMetadataJsonProperty
                {
                    Type = propertyTypeName,
                    Value = propertyValue
                };
            }

            return convertedProperties;
        }

        /// <summary>
        /// The label is the runtime type's short name, e.g. "Int32" for an int or "String" for
        /// text. Null gives "Null", and TDMS timestamps give "TdmsTimestamp".
        /// </summary>
        private static string GetPropertyTypeName(object? value)
        {
            if (value == null)
            {
                return "Null";
            }

            if (value is TdmsTimestampPropertyValue)
            {
                return "TdmsTimestamp";
            }

            return value.GetType().Name;
        }

        /// <summary>
        /// Strings, bools, integer types and decimal come back unchanged, so the serializer writes
        /// them natively. Floats and doubles go through the finite check, and timestamps become a
        /// three-field object. DateTime and DateTimeOffset become invariant "O" strings, and any
        /// other type falls back to its ToString() text.
        /// </summary>
        private static object? ConvertPropertyValue(object? value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is string text)
            {
                return text;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value is byte byteValue)
            {
                return byteValue;
            }

            if (value is sbyte sByteValue)
            {
                return sByteValue;
            }

            if (value is short int16Value)
            {
                return int16Value;
            }

            if (value is ushort uInt16Value)
            {
                return uInt16Value;
            }

            if (value is int int32Value)
            {
                return int32Value;
            }

            if (value is uint uInt32Value)
            {
                return uInt32Value;
            }

            if (value is long int64Value)
            {
                return int64Value;
            }

            if (value is ulong uInt64Value)
            {
                return uInt64Value;
            }

            if (value is float singleValue)
            {
                return ConvertFloatingPointValue(singleValue);
            }

            if (value is double doubleValue)
            {
                return ConvertFloatingPointValue(doubleValue);
            }

            if (value is decimal decimalValue)
            {
                return decimalValue;
            }

            // secondFractions is written as an invariant-culture string rather than a number,
            // while seconds keeps its own type.
            if (value is TdmsTimestampPropertyValue timestampValue)
            {
                return new Dictionary<string, object?>
                {
                    ["seconds"] = timestampValue.Seconds,
                    ["secondFractions"] = timestampValue.SecondFractions.ToString(
                        CultureInfo.InvariantCulture),
                    ["isoUtc"] = timestampValue.IsoUtc
                };
            }

            if (value is DateTime dateTimeValue)
            {
                return dateTimeValue.ToString("O", CultureInfo.InvariantCulture);
            }

            if (value is DateTimeOffset dateTimeOffsetValue)
            {
                return dateTimeOffsetValue.ToString("O", CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        /// <summary>
        /// Under default number handling System.Text.Json refuses to write NaN and infinities.
        /// Those values therefore become invariant strings such as "NaN" or "-Infinity", while
        /// finite values stay numeric.
        /// </summary>
        private static object ConvertFloatingPointValue(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            return value;
        }

        /// <summary>
        /// Double overload following the same rule as the float one.
        /// </summary>
        private static object ConvertFloatingPointValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            return value;
        }

        /// <summary>
        /// Creates the target directory when the path names one that doesn't exist yet. A bare file
        /// name has no directory part and is written relative to the current directory.
        /// </summary>
        private static void WriteJson(
            string outputPath,
            TdmsSliceCsvMetadataJsonDocument document)
        {
            string? outputDirectoryPath = Path.GetDirectoryName(outputPath);

            if (!string.IsNullOrWhiteSpace(outputDirectoryPath) &&
                !Directory.Exists(outputDirectoryPath))
            {
                Directory.CreateDirectory(outputDirectoryPath);
            }

            // Output is indented, uses camelCase member names, and leaves non-ASCII text and
            // characters such as < > & unescaped, so names appear as written.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            string json = JsonSerializer.Serialize(document, options);

            // UTF-8 without a byte-order mark.
            UTF8Encoding utf8NoBom = new UTF8Encoding(false);
            File.WriteAllText(outputPath, json, utf8NoBom);
        }
    }
}
