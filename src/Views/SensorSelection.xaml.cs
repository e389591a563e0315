/*
 * A modal dialog that lists temperature sensor sets in a combo box, narrows them by a
 * case-insensitive name filter, shows the selected set's 77 K and 297 K resistances, and returns
 * the pick through ChosenSensor with DialogResult true. Callers set Sensors, TitleText and
 * DescriptionText before showing it, because they are read only when the window loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HccServiceTool.Models;

namespace HccServiceTool.Views;

public partial class SensorSelection
{
    public List<TemperatureSensorSet> Sensors { get; set; } = new();

    /// <summary>
    /// Keeps its empty default unless OK is pressed; OK with nothing selected stores null.
    /// </summary>
    public TemperatureSensorSet ChosenSensor { get; set; } = new();

    public string TitleText { get; set; } = "";
    public string DescriptionText { get; set; } = "";

    public SensorSelection()
    {
        InitializeComponent();
    }

    private void SensorSelection_OnLoaded(object sender, RoutedEventArgs e)
    {
        Title = TitleText;
        LblRequest.Content = DescriptionText;

        CbSensorList.Items.Clear();
        foreach (var s in Sensors)
        {
            CbSensorList.Items.Add(s);
        }
    }

    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
        ChosenSensor = (TemperatureSensorSet)CbSensorList.SelectedItem;
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CbSensorList_DropDownClosed(object sender, EventArgs e)
    {
        var sensor = (TemperatureSensorSet)CbSensorList.SelectedItem;
        if (sensor == null) return;

        // Three decimals, so 1234.5 shows as "1234.500".
        TbTextK77.Text = sensor.Resistance77K.ToString("0.000");
        TbTextK297.Text = sensor.Resistance297K.ToString("0.000");
    }

    private void TbFilter_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var filter = TbFilter.Text;

        // Rebuilds from the full Sensors list on every keystroke; an empty filter matches every
        // name.
        CbSensorList.Items.Clear();
        foreach (var s in Sensors)
        {
            if (s.Name.Contains(filter, StringComparison.InvariantCultureIgnoreCase))
                CbSensorList.Items.Add(s);
        }

    }
}
