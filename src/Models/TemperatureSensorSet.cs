namespace HccServiceTool.Models;

/// <summary>
/// Calibration data of one temperature sensor, read from a row of the sensor sheet
/// </summary>
public class TemperatureSensorSet
{
    /// <summary>
    /// Serial of the sensor
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Resistance at 77 K
    /// </summary>
    public double Resistance77K { get; set; }

    /// <summary>
    /// Resistance at 297 K
    /// </summary>
    public double Resistance297K { get; set; }
}
