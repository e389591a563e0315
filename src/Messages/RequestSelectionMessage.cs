using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user to pick one of several items
/// </summary>
public class RequestSelectionMessage : ValueChangedMessage<string?>
{
    public RequestSelectionMessage(string? value) : base(value)
    {
    }

    public string TitleText { get; set; } = "";

    public string DescriptionText { get; set; } = "";

    /// <summary>
    /// Property of the items that the list shows
    /// </summary>
    public string DisplayMemberPath { get; set; } = "";

    public List<object> Items { get; set; } = new();

    /// <summary>
    /// Item picked by the user; left unchanged when the dialog was cancelled
    /// </summary>
    public object? SelectedItem { get; set; }
}
