namespace TdmsLite.Models;

/// <summary>
/// Each channel's own GroupName is stored separately from this Name.
/// </summary>
internal class TdmsGroupInfo
{
    public string Name { get; set; } = "";
    public Dictionary<string, object> Properties { get; set; } = new();
    public List<TdmsChannelInfo> Channels { get; set; } = new();
}
