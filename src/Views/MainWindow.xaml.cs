/*
 * Main window that receives messages from the view models through the weak-reference messenger and
 * answers them with dialogs. Errors and warnings become message boxes, and file requests open save
 * or open dialogs. Confirmations and text or list requests open modal boxes, and temperature
 * sensor requests open a sensor picker. Results are written back onto the message object, so the
 * sender reads them from the message after sending. The sensor list is read from an Excel sheet
 * and then kept for later requests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using HccServiceTool.Messages;
using HccServiceTool.Models;
using HccServiceTool.Validation;
using HccServiceTool.ViewModels;
using ValidationRule = System.Windows.Controls.ValidationRule;

namespace HccServiceTool.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : IRecipient<ExceptionOccurredMessage>, IRecipient<SaveFileMessage>,
    IRecipient<OpenFileMessage>, IRecipient<ExecuteUpdateMessage>, IRecipient<RequestTextMessage>,
    IRecipient<RequestSelectionMessage>, IRecipient<WarningMessage>, IRecipient<TemperatureSelectionMessage>
{
    /// <summary>
    /// Sensor sets read from the chosen workbook. Null or empty means the file must be chosen again
    /// on the next request.
    /// </summary>
    private List<TemperatureSensorSet>? _persistentTemperatureSensorSets;

    public MainWindow()
    {
        InitializeComponent();
        // The view model comes from the application's service container, so it must be registered
        // there before this window is created.
        DataContext = App.Current.Services.GetRequiredService<MainWindowViewModel>();

        // Weak registration does not keep the window alive. Each message type needs its own
        // Register call to reach its Receive overload.
        WeakReferenceMessenger.Default.Register<ExceptionOccurredMessage>(this);
        WeakReferenceMessenger.Default.Register<SaveFileMessage>(this);
        WeakReferenceMessenger.Default.Register<OpenFileMessage>(this);
        WeakReferenceMessenger.Default.Register<ExecuteUpdateMessage>(this);
        WeakReferenceMessenger.Default.Register<RequestTextMessage>(this);
        WeakReferenceMessenger.Default.Register<RequestSelectionMessage>(this);
        WeakReferenceMessenger.Default.Register<WarningMessage>(this);
        WeakReferenceMessenger.Default.Register<TemperatureSelectionMessage>(this);
    }

    /// <inheritdoc />
    public void Receive(ExceptionOccurredMessage message)
    {
        MessageBox.Show(this, message.Value.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <inheritdoc />
    public void Receive(SaveFileMessage message)
    {
        // Cleared first so that a cancelled dialog leaves null rather than a value from an earlier
        // handling of the same message.
        message.SelectedFilename = null;

        var dialog = new SaveFileDialog();
        dialog.FileName = message.Value;
        dialog.OverwritePrompt = true;
        dialog.Filter = "All files (*.*)|*.*";

        bool? result = dialog.ShowDialog();
        if (result == true)
            message.SelectedFilename = dialog.FileName;
    }

    /// <inheritdoc />
    public void Receive(OpenFileMessage message)
    {
        message.SelectedFilename = null;

        var dialog = new OpenFileDialog();
        dialog.Multiselect = false;
        dialog.CheckFileExists = true;
        dialog.Filter = message.Filter;
        dialog.Title = message.Value;

        bool? result = dialog.ShowDialog();
        if (result == true)
            message.SelectedFilename = dialog.FileName;
    }

    /// <inheritdoc />
    public void Receive(ExecuteUpdateMessage message)
    {
        // Any answer other than Yes, including closing the box, leaves IsConfirmed unchanged.
        if (MessageBox.Show(this, message.Message, message.Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        message.IsConfirmed = true;
    }


    /// <inheritdoc />
    public void Receive(RequestTextMessage message)
    {
        var inputBox = new InputBox()
        {
            Owner = this,
            TitleText = message.TitleText,
            DescriptionText = message.DescriptionText
        };
        bool? result = inputBox.ShowDialog();

        // Only OK sets the text; on cancel the message keeps whatever SelectedText it already had.
        if (result == true)
            message.SelectedText = inputBox.SelectedText;
    }

    /// <inheritdoc />
    public void Receive(RequestSelectionMessage message)
    {
        var comboBoxDialog = new ComboBoxSelectionBox()
        {
            Owner = this,
            TitleText = message.TitleText,
            DescriptionText = message.DescriptionText,
            Items = message.Items,
            DisplayMemberPath = message.DisplayMemberPath
        };

        bool? result = comboBoxDialog.ShowDialog();

        if (result == true)
            message.SelectedItem = comboBoxDialog.SelectedItem;
    }

    /// <inheritdoc />
    public void Receive(WarningMessage message)
    {
        MessageBox.Show(this, message.Value, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <inheritdoc />
    public void Receive(TemperatureSelectionMessage message)
    {
        // The file is loaded only when no sensors are cached. After a successful load, later
        // requests go straight to the picker.
        if (_persistentTemperatureSensorSets is null || _persistentTemperatureSensorSets.Count == 0)
        {
            // Assigned before the try so the catch can clear it. On cancel the list stays empty,
            // which brings the file prompt back on the next request.
            _persistentTemperatureSensorSets = new List<TemperatureSensorSet>();
            try
            {
                var dialog = new OpenFileDialog();
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                dialog.Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                dialog.Title = "Select temperature sensor file";

                bool? fileResult = dialog.ShowDialog();
                if (fileResult != true)
                    return;

                using var workbook = new XLWorkbook(dialog.FileName);
                IXLWorksheet? ws = workbook.Worksheet(1);

                int row = 1;
                XLCellValue id = ws.Cell(row, 1).Value;
                XLCellValue temp77 = ws.Cell(row, 2).Value;
                XLCellValue temp297 = ws.Cell(row, 3).Value;

                // Row 1 must hold exactly Serial, 77K and 297K in columns 1 to 3; otherwise
                // nothing is read.
                if (id.ToString() != "Serial" || temp77.ToString() != "77K" || temp297.ToString() != "297K")
                    throw new System.Exception("Invalid header in file");

                row++;
                // Runs to the last used row, so rows after blank ones are read too.
                // ReSharper disable once ForCanBeConvertedToForeach
                for (int i = row; i <= ws.LastRowUsed()!.RowNumber(); i++)
                {
                    IXLRow? xlRow = ws.Row(i);
                    if (xlRow.IsEmpty())
                        continue;

                    var sensorSet = new TemperatureSensorSet();
                    sensorSet.Name = xlRow.Cell(1).Value.ToString();
                    // If GetNumber throws on a cell without a number, control goes to the catch,
                    // which discards every row read so far.
                    sensorSet.Resistance77K = xlRow.Cell(2).Value.GetNumber();
                    sensorSet.Resistance297K = xlRow.Cell(3).Value.GetNumber();

                    _persistentTemperatureSensorSets.Add(sensorSet);
                }
            }
            catch (System.Exception e)
            {
                // The error is shown, the partial list is cleared and no picker opens, so the next
                // request asks for a file again.
                MessageBox.Show(this, e.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                _persistentTemperatureSensorSets.Clear();
                return;
            }
        }

        var selectTemperatureSensorBox =
            new SensorSelection()
            {
                Owner = this,
                TitleText = message.TitleText,
                DescriptionText = message.DescriptionText,
                Sensors = _persistentTemperatureSensorSets
            };

        bool? result = selectTemperatureSensorBox.ShowDialog();

        // ChosenSensor is set only when the picker closes with a true result.
        if (result == true)
            message.ChosenSensor = selectTemperatureSensorBox.ChosenSensor;
    }
}
