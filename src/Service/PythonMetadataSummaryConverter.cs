/*
 * Maps a PythonMetadataSummary onto the TdmsFileInfo, TdmsGroupInfo and TdmsChannelInfo models,
 * keeping group and channel order. ConvertToTdmsFileInfo walks the file, its groups and their
 * channels, while ConvertProperties turns each tagged PythonPropertyValue into a plain .NET value
 * chosen by valueKind and ConvertDataTypeName maps helper type names to .NET type names. Missing
 * or unparseable values throw InvalidOperationException here instead of PythonHelperException.
 */
using System.Globalization;

using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Python helperのメタデータ取得結果を、
/// 既存のApp等で利用するメタデータ取得結果へ変換するクラスです。
/// </summary>
internal static class PythonMetadataSummaryConverter
{
    /// <summary>
    /// Python helperの取得結果を、既存呼び出し箇所の応答に合わせて変換します。
    /// データは変更せず、既存の形式へ変換します。
    /// </summary>
    internal static TdmsFileInfo ConvertToTdmsFileInfo(
        string filePath,
        PythonMetadataSummary summary)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                "The TDMS file path is empty.",
                nameof(filePath));
        }

        if (summary == null)
        {
            throw new ArgumentNullException(nameof(summary));
        }

        // Summary.Properties, Groups and each group's Channels and Properties are used without
        // null checks, so they must be non-null, as the client's validation requires.
        var tdmsFile = new TdmsFileInfo
        {
            FilePath = filePath,
            Properties = ConvertProperties(summary.Properties)
        };

        foreach (var sourceGroup in summary.Groups)
        {
            // Groups and Channels are added to rather than assigned, so the models are expected to
            // create those lists themselves.
            var group = new TdmsGroupInfo
            {
                Name = sourceGroup.Name,
                Properties =
                    ConvertProperties(sourceGroup.Properties)
            };

            foreach (var sourceChannel in sourceGroup.Channels)
            {
                // Each channel also records its group's name, so it can be identified without its
                // parent group.
                var channel = new TdmsChannelInfo
                {
                    GroupName = sourceGroup.Name,
                    Name = sourceChannel.Name,
                    DataType =
                        ConvertDataTypeName(
                            sourceChannel.TdmsDataType),
                    SampleCount =
                        sourceChannel.SampleCount,
                    Properties =
                        ConvertProperties(
                            sourceChannel.Properties)
                };

                group.Channels.Add(channel);
            }

            tdmsFile.Groups.Add(group);
        }

        return tdmsFile;
    }

    /// <summary>
    /// helperが返すTDMS型名を、既存の.NET型名へ変換します。
    /// </summary>
    private static string ConvertDataTypeName(
        string tdmsDataType)
    {
        // Blank names become an empty string. Matching is exact and case-sensitive, so "UInt8" or
        // any unlisted name is returned unchanged.
        if (string.IsNullOrWhiteSpace(tdmsDataType))
        {
            return string.Empty;
        }

        return tdmsDataType switch
        {
            "DoubleFloat" => "System.Double",
            "SingleFloat" => "System.Single",
            "Int8" => "System.SByte",
            "Int16" => "System.Int16",
            "Int32" => "System.Int32",
            "Int64" => "System.Int64",
            "Uint8" => "System.Byte",
            "Uint16" => "System.UInt16",
            "Uint32" => "System.UInt32",
            "Uint64" => "System.UInt64",
            "Boolean" => "System.Boolean",
            "String" => "System.String",
            _ => tdmsDataType
        };
    }

    private static Dictionary<string, object?> ConvertProperties(
        IReadOnlyDictionary<string, PythonPropertyValue>
            sourceProperties)
    {
        // Uses the default comparer, so keys stay case-sensitive exactly as the helper sent them.
        var properties = new Dictionary<string, object?>();

        foreach (var sourceProperty in sourceProperties)
        {
            properties[sourceProperty.Key] =
                ConvertPropertyValue(
                    sourceProperty.Key,
                    sourceProperty.Value);
        }
        return properties;
    }

    private static object? ConvertPropertyValue(
        string propertyName,
        PythonPropertyValue propertyValue)
    {
        if (propertyValue == null)
        {
            throw new InvalidOperationException(
                "Property '" + propertyName +
                "' does not contain a value.");
        }

        // The result type depends on the kind: string, bool, long or ulong, double, a special
        // double, TdmsTimestampPropertyValue, null, or the display text for unsupported values.
        return propertyValue.ValueKind switch
        {
            "string" =>
                propertyValue.StringValue ??
                throw CreateMissingPropertyValueException(
                    propertyName,
                    propertyValue.ValueKind),

            "boolean" =>
                propertyValue.BooleanValue ??
                throw CreateMissingPropertyValueException(
                    propertyName,
                    propertyValue.ValueKind),

            "integer" =>
                ConvertIntegerValue(
                    propertyName,
                    propertyValue.IntegerValue),

            "floatingPoint" =>
                propertyValue.NumberValue ??
                throw CreateMissingPropertyValueException(
                    propertyName,
                    propertyValue.ValueKind),

            "specialFloatingPoint" =>
                ConvertSpecialFloatingPointValue(
                    propertyName,
                    propertyValue.SpecialValue),

            "timestamp" =>
                ConvertTimestampValue(
                    propertyName,
                    propertyValue.TimestampValue),

            "null" =>
                null,

            "unsupported" =>
                propertyValue.DisplayText ??
                throw CreateMissingPropertyValueException(
                    propertyName,
                    propertyValue.ValueKind),

            _ => throw new InvalidOperationException(
                $"Property '{propertyName}' has an undefined valueKind " +
                $"'{propertyValue.ValueKind}'.")
        };
    }

    private static object ConvertIntegerValue(
        string propertyName,
        string integerText)
    {
        // The signed parse is tried first so that values fitting in long stay long; only values
        // above long.MaxValue, such as 9223372036854775808, become ulong. NumberStyles.Integer
        // with the invariant culture allows surrounding whitespace and a leading sign.
        if (long.TryParse(
                integerText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var integerValue))
        {
            return integerValue;
        }

        if (ulong.TryParse(
                integerText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var unsignedInteger))
        {
            return unsignedInteger;
        }

        throw CreateMissingPropertyValueException(
            propertyName,
            "integer");
    }

    /// <summary>
    /// The three names are matched exactly; any other text, including null, throws.
    /// </summary>
    private static double ConvertSpecialFloatingPointValue(
        string propertyName,
        string specialValue)
    {
        return specialValue switch
        {
            "NaN" => double.NaN,
            "PositiveInfinity" => double.PositiveInfinity,
            "NegativeInfinity" => double.NegativeInfinity,
            _ => throw CreateMissingPropertyValueException(
                propertyName,
                "specialFloatingPoint")
        };
    }

    private static TdmsTimestampPropertyValue
        ConvertTimestampValue(
            string propertyName,
            PythonPropertyTimestampValue? timestampValue)
    {
        // Uses the same rule as the client's timestamp check; IsoUtc is copied as given without
        // any check.
        if (timestampValue == null ||
            timestampValue.Seconds == null ||
            !ulong.TryParse(
                timestampValue.SecondFractions,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var secondFractions))
        {
            throw CreateMissingPropertyValueException(
                propertyName,
                "timestamp");
        }

        return new TdmsTimestampPropertyValue
        {
            Seconds = timestampValue.Seconds.Value,
            SecondFractions = secondFractions,
            IsoUtc = timestampValue.IsoUtc
        };
    }

    /// <summary>
    /// Used both for absent values and for values that cannot be parsed.
    /// </summary>
    private static InvalidOperationException
        CreateMissingPropertyValueException(
            string propertyName,
            string valueKind)
    {
        return new InvalidOperationException(
            $"Property '{propertyName}' does not contain the value required for valueKind " +
            $"'{valueKind}'.");
    }
}
