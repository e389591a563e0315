using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user for a file to save to; the value is the suggested file name
/// </summary>
public class SaveFileMessage : ValueChangedMessage<string>
{
    public SaveFileMessage(string value) : base(value)
    {
    }

    /// <summary>
    /// File chosen by the user, null when the dialog was cancelled
    /// </summary>
    public string? SelectedFilename { get; set; }
}
