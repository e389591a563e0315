using System;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace HccServiceTool.Messages;

/// <summary>
/// Reports an error to the user; the value is the exception
/// </summary>
public class ExceptionOccurredMessage : ValueChangedMessage<Exception>
{
    public ExceptionOccurredMessage(Exception value) : base(value)
    {
    }
}
