/*
 * Serializable shapes for the slice metadata JSON, filled in by the exporter and written with a
 * camelCase naming policy, so SchemaVersion appears as "schemaVersion" and WfIncrement as
 * "wfIncrement". The document nests source-file, CSV-file, selection, time-axis and group records,
 * and each group holds its channels. Non-nullable members start with empty defaults rather than
 * null, so even a freshly constructed document serializes every section.
 */
using System.Collections.Generic;

namespace TdmsLite.Service
{
    internal sealed class TdmsSliceCsvMetadataJsonDocument
    {
        public string SchemaVersion { get; set; } = "";

        public string Kind { get; set; } = "";

        public string ExportedAt { get; set; } = "";

        public string? UserNote { get; set; }

        public TdmsSliceCsvSourceFileJson SourceFile { get; set; } =
            new TdmsSliceCsvSourceFileJson();

        public TdmsSliceCsvFileJson CsvFile { get; set; } =
            new TdmsSliceCsvFileJson();

        public TdmsSliceCsvSelectionJson Selection { get; set; } =
            new TdmsSliceCsvSelectionJson();

        public TdmsSliceCsvTimeAxisJson TimeAxis { get; set; } =
            new TdmsSliceCsvTimeAxisJson();

        public List<TdmsSliceCsvGroupJson> Groups { get; set; } =
            new List<TdmsSliceCsvGroupJson>();
    }

    internal sealed class TdmsSliceCsvSourceFileJson
    {
        public string FileName { get; set; } = "";

        public long FileSizeBytes { get; set; }

        public Dictionary<string, TdmsMetadataJsonProperty> Properties { get; set; } =
            new Dictionary<string, TdmsMetadataJsonProperty>();
    }

    internal sealed class TdmsSliceCsvFileJson
    {
        public string FileName { get; set; } = "";

        public string Format { get; set; } = "";

        public int IndexBase { get; set; }
    }

    internal sealed class TdmsSliceCsvSelectionJson
    {
        public string GroupName { get; set; } = "";

        public string ChannelName { get; set; } = "";

        public long StartIndex { get; set; }

        public int RequestedCount { get; set; }

        public long WrittenRowCount { get; set; }
    }

    /// <summary>
    /// Nullable members stay null when they don't apply. Without a time column only IncludedInCsv
    /// and Reason are set, and the UTC timestamps are filled only for the absoluteUtc kind. The
    /// exporter's serializer options don't skip nulls, so these members appear as null in the
    /// output.
    /// </summary>
    internal sealed class TdmsSliceCsvTimeAxisJson
    {
        public bool IncludedInCsv { get; set; }

        public string? Reason { get; set; }

        public string? Kind { get; set; }

        public string? CsvColumnName { get; set; }

        public string? Unit { get; set; }

        public string? Source { get; set; }

        public double? WfIncrement { get; set; }

        public double? WfStartOffset { get; set; }

        public string? WfStartTime { get; set; }

        public string? WfStartTimeType { get; set; }

        public double? StartRelativeTimeSeconds { get; set; }

        public double? EndRelativeTimeSeconds { get; set; }

        public string? StartTimestampUtc { get; set; }

        public string? EndTimestampUtc { get; set; }
    }

    internal sealed class TdmsSliceCsvGroupJson
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Keys are TDMS property names and are written unchanged, because the naming policy
        /// applies to members, not dictionary keys.
        /// </summary>
        public Dictionary<string, TdmsMetadataJsonProperty> Properties { get; set; } =
            new Dictionary<string, TdmsMetadataJsonProperty>();

        public List<TdmsSliceCsvChannelJson> Channels { get; set; } =
            new List<TdmsSliceCsvChannelJson>();
    }

    internal sealed class TdmsSliceCsvChannelJson
    {
        public string Name { get; set; } = "";

        public string DataType { get; set; } = "";

        public long SampleCount { get; set; }

        public Dictionary<string, TdmsMetadataJsonProperty> Properties { get; set; } =
            new Dictionary<string, TdmsMetadataJsonProperty>();
    }

    /// <summary>
    /// Type is a label such as "Int32" or "TdmsTimestamp". Value is typed object, so it is
    /// serialized by its runtime type: a number, string, bool, null, or a nested object for
    /// timestamps.
    /// </summary>
    internal sealed class TdmsMetadataJsonProperty
    {
        public string Type { get; set; } = "";

        public object? Value { get; set; }
    }
}
