using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user for a text
/// </summary>
public class RequestTextMessage : ValueChangedMessage<string?>
{
    public RequestTextMessage(string? value) : base(value)
    {
    }

    public string TitleText { get; set; } = "";

    public string DescriptionText { get; set; } = "";

    /// <summary>
    /// Text entered by the user; left unchanged when the dialog was cancelled
    /// </summary>
    public string? SelectedText { get; set; }
}
