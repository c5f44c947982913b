namespace TdmsLite.Models;

/// <summary>
/// Properties hold values of mixed runtime types; check types before use.
/// </summary>
internal class TdmsChannelInfo
{
    public string GroupName { get; set; } = "";
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public long SampleCount { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
}
