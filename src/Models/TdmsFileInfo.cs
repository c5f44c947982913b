namespace TdmsLite.Models;

/// <summary>
/// Properties and Groups start empty, not null, unless replaced.
/// </summary>
internal class TdmsFileInfo
{
    public string FilePath { get; set; } = "";
    public Dictionary<string, object> Properties { get; set; } = new();
    public List<TdmsGroupInfo> Groups { get; set; } = new();
}
