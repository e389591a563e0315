namespace HccServiceTool.Models;

/// <summary>
/// An HCC device reachable over Ethernet
/// </summary>
public class HccDevice
{
    public string DeviceName { get; set; } = "";

    public string IpAddress { get; set; } = "";
}
