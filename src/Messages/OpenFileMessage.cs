using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user for a file to open; the value is the dialog title
/// </summary>
public class OpenFileMessage : ValueChangedMessage<string>
{
    public OpenFileMessage(string value) : base(value)
    {
    }

    /// <summary>
    /// File type filter of the dialog
    /// </summary>
    public string Filter { get; set; } = "";

    /// <summary>
    /// File chosen by the user, null when the dialog was cancelled
    /// </summary>
    public string? SelectedFilename { get; set; }
}
