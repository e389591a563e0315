namespace HccServiceTool.Models;

/// <summary>
/// A file on the device's flash or SD card, as its listing reports it
/// </summary>
public class RemoteFileInfo
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Size in bytes
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    /// Size as shown in the file lists, e.g. "1.5 KB"
    /// </summary>
    public string SizeText => ((long)Size).PrintAsFilesize();
}
