using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace TdmsLite.Models;

internal sealed class TdmsRawDataSliceCsvWriteResult
{
    public string OutputPath { get; set; } = "";
    public long WrittenRowCount { get; set; }
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// These defaults stay in place unless the writer overrides them.
    /// </summary>
    public string CsvFormat { get; set; } = "Index,Value";
    public string TimeAxisKind { get; set; } = "none";
    public string? StartTimestampUtc { get; set; }
    public string? EndTimestampUtc { get; set; }
}

internal sealed class TdmsRawDataSliceRequest
{
    public string FilePath { get; set; } = "";
    public string GroupName { get; set; } = "";
    public string ChannelName { get; set; } = "";
    /// <summary>
    /// StartIndex is long so it can address past int range; Count stays int.
    /// </summary>
    public long StartIndex { get; set; }
    public int Count { get; set; }
}

internal sealed class TdmsTimestampPropertyValue
{
    public long Seconds { get; set; }
    public ulong SecondFractions { get; set; }
    public string? IsoUtc { get; set; }

    /// <summary>
    /// When IsoUtc is null, empty or whitespace, only the raw seconds and fractions are shown.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(IsoUtc)
            ? $"seconds={Seconds}, secondFractions={SecondFractions}"
            : $"{IsoUtc} (seconds={Seconds}, secondFractions={SecondFractions})";
    }
}
