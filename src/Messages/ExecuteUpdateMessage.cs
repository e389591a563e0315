using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user to confirm the start of an update
/// </summary>
public class ExecuteUpdateMessage : ValueChangedMessage<string>
{
    public ExecuteUpdateMessage(string value) : base(value)
    {
    }

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>
    /// Set true when the user confirmed
    /// </summary>
    public bool IsConfirmed { get; set; }
}
