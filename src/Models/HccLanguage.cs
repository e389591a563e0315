namespace HccServiceTool.Models;

/// <summary>
/// A display language of the device
/// </summary>
public class HccLanguage
{
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Value sent to the device as language=
    /// </summary>
    public string Code { get; set; } = "";
}
