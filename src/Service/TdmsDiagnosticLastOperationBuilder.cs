/*
 * Builds TdmsDiagnosticLastOperationInfo summaries for three operations: metadata summary, quick
 * preview and CSV write. Each summary pairs the operation with an outcome string of succeeded,
 * failed or canceled. Success factories copy counts, data types and scaling details from the
 * result object the helper returned. Failure and cancel factories have only the inputs, so they
 * record the group, channel and requested sizes taken from the channel or slice request. Every
 * factory that takes an object argument throws ArgumentNullException when that argument is null.
 */
using System;
using System.Collections.Generic;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Creates the compact last-operation summary for the diagnostics document.
/// </summary>
internal static class TdmsDiagnosticLastOperationBuilder
{
    /// <summary>
    /// Values written into the Operation field, one for each factory family below.
    /// </summary>
    internal const string MetadataSummaryOperation = "metadata-summary";
    internal const string QuickPreviewOperation = "quick-preview";
    internal const string WriteCsvOperation = "write-csv";

    /// <summary>
    /// Values written into the Outcome field; the same three strings are used by all operations.
    /// </summary>
    internal const string SucceededOutcome = "succeeded";
    internal const string FailedOutcome = "failed";
    internal const string CanceledOutcome = "canceled";

    /// <summary>
    /// Records only the group and channel counts from the summary.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateMetadataSummarySucceeded(PythonMetadataSummary summary)
    {
        if (summary == null)
        {
            throw new ArgumentNullException(nameof(summary));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = MetadataSummaryOperation,
            Outcome = SucceededOutcome,
            GroupCount = summary.GroupCount,
            ChannelCount = summary.ChannelCount
        };
    }

    /// <summary>
    /// Takes no arguments, so the record carries only operation and outcome, and every other field
    /// keeps its default.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateMetadataSummaryFailed()
    {
        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = MetadataSummaryOperation,
            Outcome = FailedOutcome
        };
    }

    /// <summary>
    /// preview.ScaleTypes must not be null, because the List constructor throws on null. The copy
    /// means later changes to the preview's list do not reach this record.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateQuickPreviewSucceeded(
        PythonQuickPreviewResult preview)
    {
        if (preview == null)
        {
            throw new ArgumentNullException(nameof(preview));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = QuickPreviewOperation,
            Outcome = SucceededOutcome,
            GroupName = preview.GroupName,
            ChannelName = preview.ChannelName,
            RequestedMaxPointCount = preview.RequestedMaxPointCount,
            ReturnedPointCount = preview.ReturnedPointCount,
            NonFiniteSkippedCount = CountSkippedNonFiniteValues(preview),
            TdmsDataType = preview.TdmsDataType,
            ChannelNumpyDataType = preview.ChannelNumpyDataType,
            ValueNumpyDataType = preview.ValueNumpyDataType,
            ScalingState = preview.ScalingState,
            ScalingSource = preview.ScalingSource,
            ScaleTypes = new List<string>(preview.ScaleTypes)
        };
    }

    /// <summary>
    /// No preview result exists here, so only the chosen channel's names and the requested point
    /// cap are recorded; returned counts and type details stay unset.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateQuickPreviewFailed(
        TdmsChannelInfo channel,
        int requestedMaxPointCount)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = QuickPreviewOperation,
            Outcome = FailedOutcome,
            GroupName = channel.GroupName,
            ChannelName = channel.Name,
            RequestedMaxPointCount = requestedMaxPointCount
        };
    }

    /// <summary>
    /// Carries the same fields as the failed variant. Only Outcome differs, so that string is the
    /// only way to tell the two records apart.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateQuickPreviewCanceled(
        TdmsChannelInfo channel,
        int requestedMaxPointCount)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = QuickPreviewOperation,
            Outcome = CanceledOutcome,
            GroupName = channel.GroupName,
            ChannelName = channel.Name,
            RequestedMaxPointCount = requestedMaxPointCount
        };
    }

    /// <summary>
    /// Copies every reported field of the CSV result, including time axis, scaling and output file
    /// details. ScaleTypes is copied into a new list as in the preview case and must not be null.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateWriteCsvSucceeded(PythonWriteCsvResult csv)
    {
        if (csv == null)
        {
            throw new ArgumentNullException(nameof(csv));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = WriteCsvOperation,
            Outcome = SucceededOutcome,
            GroupName = csv.GroupName,
            ChannelName = csv.ChannelName,
            StartIndex = csv.StartIndex,
            RequestedCount = csv.RequestedCount,
            WrittenRowCount = csv.WrittenRowCount,
            ChunkSize = csv.ChunkSize,
            ChunkCount = csv.ChunkCount,
            CsvFormat = csv.CsvFormat,
            TimeAxisKind = csv.TimeAxisKind,
            WfIncrement = csv.WfIncrement,
            WfStartOffset = csv.WfStartOffset,
            StartTimestampUtc = csv.StartTimestampUtc,
            EndTimestampUtc = csv.EndTimestampUtc,
            TdmsDataType = csv.TdmsDataType,
            ChannelNumpyDataType = csv.ChannelNumpyDataType,
            ValueNumpyDataType = csv.ValueNumpyDataType,
            ScalingState = csv.ScalingState,
            ScalingSource = csv.ScalingSource,
            ScaleTypes = new List<string>(csv.ScaleTypes),
            OutputFileName = csv.OutputFileName,
            OutputFileSizeBytes = csv.OutputFileSizeBytes
        };
    }

    /// <summary>
    /// Falls back to the slice request. request.Count becomes RequestedCount, and outputFileName is
    /// stored exactly as given, including null.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateWriteCsvFailed(
        TdmsRawDataSliceRequest request,
        string outputFileName)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = WriteCsvOperation,
            Outcome = FailedOutcome,
            GroupName = request.GroupName,
            ChannelName = request.ChannelName,
            StartIndex = request.StartIndex,
            RequestedCount = request.Count,
            OutputFileName = outputFileName
        };
    }

    /// <summary>
    /// Mirrors CreateWriteCsvFailed; only the Outcome string differs.
    /// </summary>
    internal static TdmsDiagnosticLastOperationInfo CreateWriteCsvCanceled(
        TdmsRawDataSliceRequest request,
        string outputFileName)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return new TdmsDiagnosticLastOperationInfo
        {
            Operation = WriteCsvOperation,
            Outcome = CanceledOutcome,
            GroupName = request.GroupName,
            ChannelName = request.ChannelName,
            StartIndex = request.StartIndex,
            RequestedCount = request.Count,
            OutputFileName = outputFileName
        };
    }

    /// <summary>
    /// Returns null when ValueNumpyDataType is exactly "int64" or "uint64", using an ordinal,
    /// case-sensitive comparison. Otherwise it counts each null entry in Values as one skipped
    /// point. For example, Values [1.0, null, 2.5, null] gives 2, and an empty list gives 0.
    /// </summary>
    private static int? CountSkippedNonFiniteValues(PythonQuickPreviewResult preview)
    {
        if (
            string.Equals(preview.ValueNumpyDataType, "int64", StringComparison.Ordinal)
            || string.Equals(preview.ValueNumpyDataType, "uint64", StringComparison.Ordinal))
        {
            return null;
        }

        var skippedPointCount = 0;
        foreach (var value in preview.Values)
        {
            if (value == null)
            {
                skippedPointCount++;
            }
        }

        return skippedPointCount;
    }
}
