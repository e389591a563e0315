using CommunityToolkit.Mvvm.Messaging.Messages;
using HccServiceTool.Models;

namespace HccServiceTool.Messages;

/// <summary>
/// Asks the user to pick the calibration data of a temperature sensor
/// </summary>
public class TemperatureSelectionMessage : ValueChangedMessage<string?>
{
    public TemperatureSelectionMessage(string? value) : base(value)
    {
    }

    public string TitleText { get; set; } = "";

    public string DescriptionText { get; set; } = "";

    /// <summary>
    /// Sensor picked by the user; left unchanged when the selection was cancelled
    /// </summary>
    public TemperatureSensorSet? ChosenSensor { get; set; }
}
