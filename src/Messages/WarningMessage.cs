using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Shows a warning to the user; the value is its text
/// </summary>
public class WarningMessage : ValueChangedMessage<string>
{
    public WarningMessage(string value) : base(value)
    {
    }
}
