/*
 * Fills the Metadata and Selection parts of a diagnostics document from the loaded file info, the
 * helper's metadata summary and the selected node's tag object. File properties are converted
 * whenever both sources are present. Group properties are added for a selected group, or for the
 * group that owns a selected channel; channel properties are added only for a selected channel.
 * Positions are found by reference identity in TdmsFileInfo and then reused to look up the
 * channel's TDMS data type in the summary, checked against names. Property values are converted
 * into JSON-friendly forms, with timestamps, dates and non-finite floats turned into strings or
 * small dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Builds file-scoped metadata and selection data for the diagnostics document.
/// </summary>
internal static class TdmsDiagnosticMetadataBuilder
{
    internal static void PopulateMetadataAndSelection(
        TdmsDiagnosticReportDocument document,
        TdmsFileInfo tdmsFileInfo,
        PythonMetadataSummary metadataSummary,
        object selectedNodeTag)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Both sources are required. If either is missing, Metadata and Selection are set to null
        // so nothing from an earlier call remains on the document.
        if (tdmsFileInfo == null || metadataSummary == null)
        {
            document.Metadata = null;
            document.Selection = null;
            return;
        }

        var diagnosticMetadata = new TdmsDiagnosticMetadataInfo
        {
            FileProperties = ConvertProperties(tdmsFileInfo.Properties)
        };
        // Metadata is attached before the tag is examined, so file properties are present even
        // when nothing usable is selected.
        document.Metadata = diagnosticMetadata;

        // Any tag that is neither a group nor a channel, including null, leaves Selection null and
        // keeps only the file properties.
        if (selectedNodeTag is TdmsGroupInfo selectedGroup)
        {
            PopulateSelectedGroup(document, diagnosticMetadata, tdmsFileInfo, selectedGroup);
            return;
        }

        if (selectedNodeTag is TdmsChannelInfo selectedChannel)
        {
            PopulateSelectedChannel(document, diagnosticMetadata, tdmsFileInfo, metadataSummary, selectedChannel);
            return;
        }

        document.Selection = null;
    }

    private static void PopulateSelectedGroup(
        TdmsDiagnosticReportDocument document,
        TdmsDiagnosticMetadataInfo diagnosticMetadata,
        TdmsFileInfo tdmsFileInfo,
        TdmsGroupInfo selectedGroup)
    {
        diagnosticMetadata.GroupProperties = ConvertProperties(selectedGroup.Properties);
        // Null when this group object is not one of the instances in tdmsFileInfo.Groups, even if
        // a group with the same name exists there.
        var groupIndex = FindGroupIndex(tdmsFileInfo, selectedGroup);

        document.Selection = new TdmsDiagnosticSelectionInfo
        {
            GroupIndex = groupIndex,
            GroupName = selectedGroup.Name
        };
    }

    private static void PopulateSelectedChannel(
        TdmsDiagnosticReportDocument document,
        TdmsDiagnosticMetadataInfo diagnosticMetadata,
        TdmsFileInfo tdmsFileInfo,
        PythonMetadataSummary metadataSummary,
        TdmsChannelInfo selectedChannel)
    {
        // All three outputs are null when the channel instance is not found in any group.
        FindChannelPosition(tdmsFileInfo, selectedChannel, out var groupIndex, out var channelIndex, out var selectedGroup);

        // When the channel is not found, GroupProperties stays unset and the group name falls back
        // to the channel's own GroupName.
        if (selectedGroup != null)
        {
            diagnosticMetadata.GroupProperties = ConvertProperties(selectedGroup.Properties);
        }

        diagnosticMetadata.ChannelProperties = ConvertProperties(selectedChannel.Properties);

        document.Selection = new TdmsDiagnosticSelectionInfo
        {
            GroupIndex = groupIndex,
            GroupName = selectedGroup?.Name ?? selectedChannel.GroupName,
            ChannelIndex = channelIndex,
            ChannelName = selectedChannel.Name,
            TdmsDataType = TryGetTdmsDataType(
                metadataSummary,
                groupIndex,
                channelIndex,
                selectedGroup?.Name ?? selectedChannel.GroupName,
                selectedChannel.Name),
            SampleCount = selectedChannel.SampleCount
        };
    }

    /// <summary>
    /// Matches by reference rather than by name, so with duplicate group names the exact instance
    /// still picks the right index.
    /// </summary>
    private static int? FindGroupIndex(TdmsFileInfo tdmsFileInfo, TdmsGroupInfo selectedGroup)
    {
        for (var groupIndex = 0; groupIndex < tdmsFileInfo.Groups.Count; groupIndex++)
        {
            if (ReferenceEquals(tdmsFileInfo.Groups[groupIndex], selectedGroup))
            {
                return groupIndex;
            }
        }

        return null;
    }

    private static void FindChannelPosition(
        TdmsFileInfo tdmsFileInfo,
        TdmsChannelInfo selectedChannel,
        out int? groupIndex,
        out int? channelIndex,
        out TdmsGroupInfo? selectedGroup)
    {
        // Stops at the first reference match. For example, the channel at Groups[1].Channels[3]
        // yields groupIndex 1 and channelIndex 3 along with Groups[1].
        for (var groupOffset = 0; groupOffset < tdmsFileInfo.Groups.Count; groupOffset++)
        {
            var group = tdmsFileInfo.Groups[groupOffset];

            for (var channelOffset = 0; channelOffset < group.Channels.Count; channelOffset++)
            {
                if (!ReferenceEquals(group.Channels[channelOffset], selectedChannel))
                {
                    continue;
                }

                groupIndex = groupOffset;
                channelIndex = channelOffset;
                selectedGroup = group;
                return;
            }
        }

        groupIndex = null;
        channelIndex = null;
        selectedGroup = null;
    }

    /// <summary>
    /// Reuses the positions from TdmsFileInfo as indices into the summary, and accepts them only if
    /// the names at those positions match exactly (ordinal). For example, groupIndex 1 where
    /// summary group 1 is named "Raw" but groupName is "raw" returns null. Out-of-range indices
    /// also return null instead of throwing.
    /// </summary>
    private static string? TryGetTdmsDataType(
        PythonMetadataSummary metadataSummary,
        int? groupIndex,
        int? channelIndex,
        string? groupName,
        string channelName)
    {
        if (!groupIndex.HasValue || !channelIndex.HasValue)
        {
            return null;
        }

        if (groupIndex.Value < 0 || groupIndex.Value >= metadataSummary.Groups.Count)
        {
            return null;
        }

        var group = metadataSummary.Groups[groupIndex.Value];

        if (!string.Equals(group.Name, groupName, StringComparison.Ordinal))
        {
            return null;
        }

        if (channelIndex.Value < 0 || channelIndex.Value >= group.Channels.Count)
        {
            return null;
        }

        var channel = group.Channels[channelIndex.Value];

        if (!string.Equals(channel.Name, channelName, StringComparison.Ordinal))
        {
            return null;
        }

        return channel.TdmsDataType;
    }

    /// <summary>
    /// Each entry keeps its key and gets a type name plus a converted value. An empty input gives
    /// an empty dictionary.
    /// </summary>
    private static Dictionary<string, TdmsDiagnosticPropertyInfo> ConvertProperties(
        Dictionary<string, object?> properties)
    {
        var convertedProperties = new Dictionary<string, TdmsDiagnosticPropertyInfo>();

        foreach (var property in properties)
        {
            convertedProperties[property.Key] = new TdmsDiagnosticPropertyInfo
            {
                Type = GetPropertyTypeName(property.Value),
                Value = ConvertPropertyValue(property.Value)
            };
        }

        return convertedProperties;
    }

    /// <summary>
    /// Null becomes "Null", timestamps become "TdmsTimestamp", and anything else becomes the CLR
    /// short type name, such as "Double" or "String".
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
    /// Strings, booleans, integers and decimals pass through unchanged. Float and double pass
    /// through unless they are NaN or infinite. Any other type falls back to ToString().
    /// </summary>
    private static object? ConvertPropertyValue(object? value)
    {
        switch (value)
        {
            case null:
                return null;

            case string stringValue:
                return stringValue;

            case bool boolValue:
                return boolValue;

            case byte byteValue:
                return byteValue;

            case sbyte sbyteValue:
                return sbyteValue;

            case short shortValue:
                return shortValue;

            case ushort ushortValue:
                return ushortValue;

            case int intValue:
                return intValue;

            case uint uintValue:
                return uintValue;

            case long longValue:
                return longValue;

            case ulong ulongValue:
                return ulongValue;

            case float floatValue:
                return ConvertFloatingPointValue(floatValue);

            case double doubleValue:
                return ConvertFloatingPointValue(doubleValue);

            case decimal decimalValue:
                return decimalValue;

            // SecondFractions is emitted as an invariant-culture string, while Seconds and IsoUtc
            // keep their own types.
            case TdmsTimestampPropertyValue timestampValue:
                return new Dictionary<string, object?>
                {
                    ["seconds"] = timestampValue.Seconds,
                    ["secondFractions"] = timestampValue.SecondFractions.ToString(CultureInfo.InvariantCulture),
                    ["isoUtc"] = timestampValue.IsoUtc
                };

            // The round-trip "O" format keeps full precision, and for DateTimeOffset it also keeps
            // the offset.
            case DateTime dateTimeValue:
                return dateTimeValue.ToString("O", CultureInfo.InvariantCulture);

            case DateTimeOffset dateTimeOffsetValue:
                return dateTimeOffsetValue.ToString("O", CultureInfo.InvariantCulture);

            default:
                return value.ToString();
        }
    }

    /// <summary>
    /// NaN and infinities become invariant strings such as "NaN" or "-Infinity", since JSON has no
    /// number form for them. Finite values stay boxed numbers.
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
    /// Same rule as the float overload, applied to double values.
    /// </summary>
    private static object ConvertFloatingPointValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        return value;
    }
}
