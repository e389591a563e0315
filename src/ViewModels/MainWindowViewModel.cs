using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using HccServiceTool.Messages;
using HccServiceTool.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace HccServiceTool.ViewModels
{
    internal partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// [ObservableProperty] makes the toolkit generate a public property, here
        /// IsApplicationBusy, that raises PropertyChanged. The code sets these properties rather
        /// than the fields so that bindings update. SetApplicationBusy and SetApplicationIdle are
        /// the only methods that write this flag.
        /// </summary>
        [ObservableProperty]
        private bool _isApplicationBusy = false;

        /// <summary>
        /// Becomes true once UpdateDeviceControlPage gets a reply to its ping. SelectDevice reads
        /// it to choose between selecting and unselecting. Each change re-queries CanExecute on
        /// both select commands.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SelectDeviceCommand))]
        [NotifyCanExecuteChangedFor(nameof(SelectDeviceDirectCommand))]
        private bool _isDeviceSelected = false;

        /// <summary>
        /// The device that every device command talks to. Null means no device, and most commands
        /// return at once in that case. SelectDevice fills it from the manual text when nothing was
        /// picked from the list, and UnselectDevice clears it.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ExecuteSoftwareUpdateCommand))]
        private HccDevice? _selectedHccDevice = null;

        /// <summary>
        /// Filled by HccRefreshFlash from the device's flash directory listing. The install
        /// commands search it by name for the uploaded firmware files.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RemoteFileInfo> _remoteFlashFileInfos = new ObservableCollection<RemoteFileInfo>();

        /// <summary>
        /// Filled by HccRefreshSdCard from the SD card listing. It is cleared only after a listing
        /// request has succeeded.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RemoteFileInfo> _remoteSdCardFileInfos = new ObservableCollection<RemoteFileInfo>();

        [ObservableProperty]
        private string _hccDeviceStatus = "(Unknown)";

        [ObservableProperty]
        private string _hccSoftwareCompileDate = "(Unknown)";

        [ObservableProperty]
        private string _hccSoftwareVersion = "(Unknown)";

        [ObservableProperty]
        private string _hccBootloaderVersion = "(Unknown)";

        [ObservableProperty]
        private string _hccSerialNumber = "(Unknown)";

        [ObservableProperty]
        private string _hccSystemName = "(Unknown)";

        [ObservableProperty]
        private string _hccCryoPump = "(Unknown)";

        /// <summary>
        /// Status text for the current operation. SetApplicationIdle sets it to "Ready", and
        /// ExecuteSoftwareUpdate rewrites it for each file it uploads.
        /// </summary>
        [ObservableProperty]
        private string _currentApplicationTask = "";

        /// <summary>
        /// Holds the most recent device first, keeps at most eight entries and has one entry per IP
        /// address. UpdateDeviceControlPage maintains it after each successful ping.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<HccDevice> _recentHccDevices = new ObservableCollection<HccDevice>();

        /// <summary>
        /// Free text typed as an IP address. SelectDevice reads it only when no device has been
        /// picked from the list.
        /// </summary>
        [ObservableProperty]
        private string _selectedHccDeviceManualText = "";

        /// <summary>
        /// This group of live values is written by the tick handler from the TCP reply.
        /// UnselectDevice sets them back to 0.
        /// </summary>
        [ObservableProperty]
        private float _hccLiveCurrentValueP1 = 0.0f;

        [ObservableProperty]
        private float _hccLiveCurrentValueP2 = 0.0f;

        [ObservableProperty]
        private float _hccLiveCurrentValueT1 = 0.0f;

        [ObservableProperty]
        private float _hccLiveCurrentValueT2 = 0.0f;

        [ObservableProperty]
        private float _hccLiveCurrentValueTh3 = 0.0f;

        [ObservableProperty]
        private float _hccLiveCurrentValueTh4 = 0.0f;

        [ObservableProperty]
        private float _hccLiveValuePReturn = 0.0f;

        [ObservableProperty]
        private float _hccLiveValuePStatic = 0.0f;

        [ObservableProperty]
        private float _hccLiveValueHeOutScroll = 0.0f;

        [ObservableProperty]
        private float _hccLiveValueOperationHours = 0.0f;

        [ObservableProperty]
        private float _hccLiveValueTWaterIn = 0.0f;

        [ObservableProperty]
        private float _hccLiveValueTWaterOut = 0.0f;

        [ObservableProperty]
        private string _hccLiveValueLastService = "(Unknown)";

        [ObservableProperty]
        private string _hccLiveValueCompressorStatus = "(Unknown)";

        /// <summary>
        /// Set once by the constructor from the entry assembly's version.
        /// </summary>
        [ObservableProperty]
        private string _mainWindowTitle = "";

        /// <summary>
        /// Path of the ZIP chosen in BrowseForUpdatePackage. It is emptied when the dialog is
        /// cancelled or the archive cannot be read.
        /// </summary>
        [ObservableProperty]
        private string _updatePackagePath;

        /// <summary>
        /// Name of the calibration sensor assigned through SetT, with one property for each
        /// sensor/channel pair. It reads "(None)" until a SetT request succeeds, and again after
        /// UnselectDevice.
        /// </summary>
        [ObservableProperty]
        private string _assignedTempProfileT11 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT12 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT13 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT14 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT21 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT22 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT23 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileT24 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileTs1 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileTs2 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileTs3 = "(None)";

        [ObservableProperty]
        private string _assignedTempProfileTs4 = "(None)";

        /// <summary>
        /// Selected rows of the flash list and the SD card list. The download and delete commands
        /// use their Name.
        /// </summary>
        [ObservableProperty]
        private RemoteFileInfo? _hccFlashContentSelectedItem;

        [ObservableProperty]
        private RemoteFileInfo? _hccSdCardContentSelectedItem;

        /// <summary>
        /// Parsed contents of the chosen update package. Only replacing the whole object, not
        /// changing its members, raises the notification that re-evaluates
        /// ExecuteSoftwareUpdateCommand.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ExecuteSoftwareUpdateCommand))]
        private UpdatePackage _selectedUpdatePackage = new UpdatePackage();

        /// <summary>
        /// Decoded by the tick handler from the two 64-byte text fields of the TCP reply.
        /// </summary>
        [ObservableProperty]
        private string _deviceStatus = "(Unknown)";

        [ObservableProperty]
        private string _deviceError = "(Unknown)";

        /// <summary>
        /// Index of the visible tab. The tick handler polls only while it is 0, and a change back
        /// to 0 reloads the device page through OnCurrentTabIndexChanged.
        /// </summary>
        [ObservableProperty]
        private int _currentTabIndex;

        /// <summary>
        /// Set by HccDownloadLog from the device's busy counter. SetApplicationBusy and
        /// SetApplicationIdle reset it to 0.
        /// </summary>
        [ObservableProperty]
        private int _currentProgressBarValue;

        [ObservableProperty]
        private bool _isProgressBarIndeterminate;

        /// <summary>
        /// Connection for live values. Only the tick handler uses it, and it replaces it with a
        /// fresh client whenever it reports not connected.
        /// </summary>
        private TcpClient _client = new TcpClient();

        /// <summary>
        /// Each change re-queries UploadCalibrationCurveCommand, whose CanExecute checks that this
        /// file exists.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(UploadCalibrationCurveCommand))]
        private string _updateCalibrationCurvePath;

        /// <summary>
        /// Each change re-queries both settings upload commands, which share
        /// CanUpdatePackagePathSettingsFile.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(UpdatePackagePathSettingsFileCommand))]
        [NotifyCanExecuteChangedFor(nameof(UpdatePackagePathSettingsHsrFileCommand))]
        private string _updateSettingsFilePath;

        /// <summary>
        /// Set in the constructor from design mode or the --maintenance argument. This class sets
        /// it but never reads it.
        /// </summary>
        [ObservableProperty]
        private bool _isMaintenanceEnabled = false;

        /// <summary>
        /// Polls live values every 0.5 s while a device is selected. UpdateDeviceControlPage
        /// creates it, and UnselectDevice stops it and sets it to null.
        /// </summary>
        private DispatcherTimer? _dispatcherTimer = null;
        /// <summary>
        /// This counts failed connect attempts in the tick handler since the last successful one
        /// or the last unselect.
        /// </summary>
        private int _dispatcherTimerErrors = 0;

        /// <summary>
        /// True while SelectDevice runs. CanSelectDevice returns its negation, so both select
        /// commands stay disabled until the awaited device load has finished.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SelectDeviceCommand))]
        [NotifyCanExecuteChangedFor(nameof(SelectDeviceDirectCommand))]
        private bool _isSelectingDevice;

        /// <summary>
        /// Choices offered by HccSetLanguage. Only Code is sent to the device; DisplayName is what
        /// the selection dialog shows.
        /// </summary>
        private readonly List<HccLanguage> _hccLanguages = new List<HccLanguage> {
            new HccLanguage { DisplayName = "Deutsch", Code = "0" },
            new HccLanguage { DisplayName = "English", Code = "1" },
            new HccLanguage { DisplayName = "Italiano", Code = "2" },
            new HccLanguage { DisplayName = "French", Code = "3" },
            new HccLanguage { DisplayName = "Spanish", Code = "4" },
            new HccLanguage { DisplayName = "Portugues", Code = "5" },
        };

        public MainWindowViewModel()
        {
            // Registers the code-page provider so that Encoding.GetEncoding(1252) in the tick
            // handler can return Windows-1252. On .NET Core and later only a few encodings are
            // built in, and that call would throw without this registration.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            var arguments = Environment.GetCommandLineArgs();

            // In the XAML designer the default value of IsInDesignModeProperty is true, so the
            // designer shows maintenance features. At run time the command line decides.
            if ((bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue)
            {
                IsMaintenanceEnabled = true;
            }
            else if (arguments.Length > 0)
            {
                // Only an argument exactly equal to "--maintenance" counts, and the match is
                // case-sensitive. The first element, the program path, is part of the search.
                if (arguments.Any(d => d == "--maintenance"))
                {
                    IsMaintenanceEnabled = true;
                }
            }

            var appVersion = "";
            var assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                var version = assembly.GetName().Version;
                if (version != null)
                {
                    appVersion = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
                }
            }
            MainWindowTitle = "HCC Service Tool " + appVersion;
        }

        /// <summary>
        /// Shows an indeterminate progress bar with the given text. Commands pair it with
        /// SetApplicationIdle, mostly in a finally block, so the UI leaves busy mode even after an
        /// exception.
        /// </summary>
        private void SetApplicationBusy(string taskText)
        {
            IsApplicationBusy = true;
            IsProgressBarIndeterminate = true;
            CurrentProgressBarValue = 0;
            CurrentApplicationTask = taskText;
        }

        private void SetApplicationIdle()
        {
            IsApplicationBusy = false;
            IsProgressBarIndeterminate = false;
            CurrentProgressBarValue = 0;
            CurrentApplicationTask = "Ready";
        }

        private bool CanSelectDevice()
        {
            return !IsSelectingDevice;
        }

        /// <summary>
        /// Returns the view model to its no-device state. Identity strings become empty rather than
        /// the initial "(Unknown)", profile names and live values go back to their defaults, and
        /// the poll timer is stopped and dropped. Resetting _dispatcherTimerErrors gives the next
        /// selection a fresh allowance of failed connects.
        /// </summary>
        private void UnselectDevice()
        {
            SelectedHccDevice = null;
            IsDeviceSelected = false;
            SelectedHccDeviceManualText = "";
            HccDeviceStatus = "";
            HccSoftwareCompileDate = "";
            HccSoftwareVersion = "";
            HccSerialNumber = "";
            HccSystemName = "";
            HccCryoPump = "";
            HccBootloaderVersion = "";
            AssignedTempProfileT11 = "(None)";
            AssignedTempProfileT12 = "(None)";
            AssignedTempProfileT13 = "(None)";
            AssignedTempProfileT14 = "(None)";
            AssignedTempProfileT21 = "(None)";
            AssignedTempProfileT22 = "(None)";
            AssignedTempProfileT23 = "(None)";
            AssignedTempProfileT24 = "(None)";
            AssignedTempProfileTs1 = "(None)";
            AssignedTempProfileTs2 = "(None)";
            AssignedTempProfileTs3 = "(None)";
            AssignedTempProfileTs4 = "(None)";
            HccLiveCurrentValueP1 = 0.0f;
            HccLiveCurrentValueP2 = 0.0f;
            HccLiveCurrentValueT1 = 0.0f;
            HccLiveCurrentValueT2 = 0.0f;
            HccLiveCurrentValueTh3 = 0.0f;
            HccLiveCurrentValueTh4 = 0.0f;
            HccLiveValuePReturn = 0.0f;
            HccLiveValuePStatic = 0.0f;
            HccLiveValueHeOutScroll = 0.0f;
            HccLiveValueOperationHours = 0.0f;
            HccLiveValueTWaterIn = 0.0f;
            HccLiveValueTWaterOut = 0.0f;
            HccLiveValueLastService = "(Unknown)";
            HccLiveValueCompressorStatus = "(Unknown)";

            if (_dispatcherTimer != null)
            {
                _dispatcherTimer.Stop();
                _dispatcherTimer = null;
            }
            _dispatcherTimerErrors = 0;
        }

        /// <summary>
        /// Works as a toggle: with a device selected it unselects, otherwise it resolves a device
        /// and loads it. IsSelectingDevice is cleared on every return path, so the select commands
        /// become enabled again.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSelectDevice))]
        private async void SelectDevice()
        {
            IsSelectingDevice = true;

            if (IsDeviceSelected)
            {
                UnselectDevice();
            }
            else
            {
                if (SelectedHccDevice == null)
                {
                    // Check if valid IP-address is given via text string
                    if (!Regex.IsMatch(SelectedHccDeviceManualText, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b"))
                    {
                        IsSelectingDevice = false;
                        return;
                    }

                    // Additional IP check
                    if (!System.Net.IPAddress.TryParse(SelectedHccDeviceManualText, out _))
                    {
                        IsSelectingDevice = false;
                        return;
                    }

                    // The manual device is added to RecentHccDevices only if the load below
                    // succeeds.
                    SelectedHccDevice = new HccDevice
                    {
                        DeviceName = "Manual",
                        IpAddress = SelectedHccDeviceManualText
                    };
                }

                // Awaited so that IsSelectingDevice stays true until loading has finished or
                // failed. UpdateDeviceControlPage reports its own errors.
                await UpdateDeviceControlPage();
            }

            IsSelectingDevice = false;
        }

        /// <summary>
        /// Acts only when nothing is selected or picked yet. Because the device is set before the
        /// call, SelectDevice skips the manual-text checks. SelectDevice is started here but not
        /// awaited.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSelectDevice))]
        private void SelectDeviceDirect(string ip)
        {
            if (IsDeviceSelected) return;

            if (SelectedHccDevice != null) return;

            SelectedHccDevice = new HccDevice
            {
                DeviceName = "Manual",
                IpAddress = ip
            };

            SelectDevice();
        }

        /// <summary>
        /// Downloads the selected SD card file through sd2pc and asks the view for a target path
        /// with SaveFileMessage. A null SelectedFilename means the user cancelled, and nothing is
        /// written. The listing is refreshed afterwards whatever the outcome.
        /// </summary>
        [RelayCommand]
        private async void HccSdCardContentDownload()
        {
            if (SelectedHccDevice == null) return;
            if (HccSdCardContentSelectedItem == null) return;

            SetApplicationBusy("Reading file " + HccSdCardContentSelectedItem.Name);

            try
            {
                var download = await DownloadFileWithFilename("http://" + SelectedHccDevice.IpAddress + "/file/sd2pc/" + HccSdCardContentSelectedItem.Name);
                if (download == null)
                {
                    throw new Exception("Download failed");
                }

                // The device's own file name is offered as the suggested name; the
                // Content-Disposition name returned with the download is not used here.
                var msg = new SaveFileMessage(HccSdCardContentSelectedItem.Name);
                WeakReferenceMessenger.Default.Send(msg);
                if (msg.SelectedFilename != null)
                {
                    await File.WriteAllBytesAsync(msg.SelectedFilename, download.Content);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            HccRefreshSdCard();
        }

        /// <summary>
        /// Deletes the selected SD card file and then refreshes the listing. The reply text is
        /// discarded, so only an exception counts as a failure.
        /// </summary>
        [RelayCommand]
        private async void HccSdCardContentDelete()
        {
            if (SelectedHccDevice == null) return;
            if (HccSdCardContentSelectedItem == null) return;

            SetApplicationBusy("Deleting file " + HccSdCardContentSelectedItem.Name);

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

                _ = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/file/sd_delete/" + HccSdCardContentSelectedItem.Name);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            HccRefreshSdCard();
        }

        /// <summary>
        /// Parses the dir_sd reply: it splits at CR, trims each line (dropping LF) and splits at
        /// spaces. Only lines with exactly three tokens and a numeric first token count; the second
        /// token is the name and the third the size. For example, "3 LOG.TXT 1024" gives Name
        /// LOG.TXT and Size 1024, while a name with spaces gives more than three tokens and is
        /// skipped.
        /// </summary>
        [RelayCommand]
        private async void HccRefreshSdCard()
        {
            if (SelectedHccDevice == null) return;

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

            try
            {
                var response = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/system/status/dir_sd");
                // The list is cleared only after the request has succeeded, so a failed request
                // keeps the old rows. An int.Parse failure partway through leaves the rows added
                // so far.
                RemoteSdCardFileInfos.Clear();
                var entries = response.Split("\r");
                foreach (var entry in entries)
                {
                    var parts = entry.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3) continue;
                    if (!Extensions.IsNumeric(parts[0])) continue;
                    var fileinfo = new RemoteFileInfo
                    {
                        Name = parts[1],
                        Size = int.Parse(parts[2]),
                    };
                    RemoteSdCardFileInfos.Add(fileinfo);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// Uploads one local file to the device's update endpoint after checking its size and name,
        /// then reloads the flash listing.
        /// </summary>
        [RelayCommand]
        private async void HccUploadFileFlash()
        {
            if (SelectedHccDevice == null) return;

            var msg = new OpenFileMessage("Select file")
            {
                Filter = "All files (*.*)|*.*"
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (msg.SelectedFilename == null) return;

            SetApplicationBusy("Uploading file");

            try
            {
                var fileinfo = new FileInfo (msg.SelectedFilename);
                // 2 * 1024 * 1024 is 2,097,152 bytes, and a file of exactly that size is still
                // accepted.
                if (fileinfo.Length > 2 * 1024 * 1024) throw new Exception("File exceeds maximum size of 2 MByte");

                // Verify filename OK
                var regexItem = new Regex("^[\\da-zA-Z_\\-\\.]+$", RegexOptions.Singleline);
                // The whole name may contain only digits, ASCII letters, underscore, hyphen and
                // dot. So "fw_v2.bin" passes and "fw v2.bin" is rejected.
                if (!regexItem.IsMatch(fileinfo.Name)) throw new Exception("Filename contains invalid characters");

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

                // Any .bin file is stored as samv71fw.bin and any .df file as hcc2xx.df, which are
                // the names the install commands look for; other files keep their own name. The
                // extension test ignores case, so "FW.BIN" is renamed too.
                var filenameAsUploaded = fileinfo.Name;
                if (fileinfo.Name.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase))
                {
                    filenameAsUploaded = "samv71fw.bin";
                }
                else if (fileinfo.Name.EndsWith(".df", StringComparison.InvariantCultureIgnoreCase))
                {
                    filenameAsUploaded = "hcc2xx.df";
                }

                // Called again only to show the file name in the task text; the bar stays
                // indeterminate.
                SetApplicationBusy("Uploading file " + fileinfo.Name);

                var uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/" + filenameAsUploaded;
                // The result of PostGenericAsync is cast to int and treated as an HTTP status.
                // Anything outside 200 to 299 is raised and reported through
                // ExceptionOccurredMessage.
                var response = (int)await hccCommunicationService.PostGenericAsync(uri, await File.ReadAllBytesAsync(fileinfo.FullName));
                if (response < 200 || response > 299) throw new Exception($"Uploading settings file failed, status code: {response}");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            // Runs after idle has been restored, so the listing shows the new file.
            // HccRefreshFlash reports its own errors.
            await HccRefreshFlash();
        }

        /// <summary>
        /// Uses the same listing parser as HccRefreshSdCard but for dir_flash. It returns Task, so
        /// callers can await it and read RemoteFlashFileInfos afterwards.
        /// </summary>
        [RelayCommand]
        private async Task HccRefreshFlash()
        {
            if (SelectedHccDevice == null) return;

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

            try
            {
                var response = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/system/status/dir_flash");
                RemoteFlashFileInfos.Clear();
                var entries = response.Split("\r");
                foreach (var entry in entries)
                {
                    var parts = entry.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3) continue;
                    if (!Extensions.IsNumeric(parts[0])) continue;
                    var fileinfo = new RemoteFileInfo
                    {
                        Name = parts[1],
                        Size = int.Parse(parts[2]),
                    };
                    RemoteFlashFileInfos.Add(fileinfo);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// Sends format_flash, then reloads the listing to show what the device reports once the
        /// command has returned.
        /// </summary>
        [RelayCommand]
        private async void HccEraseFlash()
        {
            if (SelectedHccDevice == null) return;

            SetApplicationBusy("Erasing flash contents");
            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                _ = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/system/command/format_flash");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            await HccRefreshFlash();
        }

        /// <summary>
        /// Works like the SD card download but reads through flash2pc and awaits the listing
        /// reload.
        /// </summary>
        [RelayCommand]
        private async void HccFlashContentDownload()
        {
            if (SelectedHccDevice == null) return;
            if (HccFlashContentSelectedItem == null) return;

            SetApplicationBusy("Reading file " + HccFlashContentSelectedItem.Name);

            try
            {
                var download = await DownloadFileWithFilename("http://" + SelectedHccDevice.IpAddress + "/file/flash2pc/" + HccFlashContentSelectedItem.Name);
                if (download == null)
                {
                    throw new Exception("Download failed");
                }

                var msg = new SaveFileMessage(HccFlashContentSelectedItem.Name);
                WeakReferenceMessenger.Default.Send(msg);

                if (msg.SelectedFilename != null)
                {
                    await File.WriteAllBytesAsync(msg.SelectedFilename, download.Content);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            await HccRefreshFlash();
        }

        /// <summary>
        /// Deletes the selected flash file, then reloads the listing whether or not the request
        /// failed.
        /// </summary>
        [RelayCommand]
        private async void HccFlashContentDelete()
        {
            if (SelectedHccDevice == null) return;
            if (HccFlashContentSelectedItem == null) return;

            SetApplicationBusy("Deleting file " + HccFlashContentSelectedItem.Name);

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                _ = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/file/flash_delete/" + HccFlashContentSelectedItem.Name);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }

            await HccRefreshFlash();
        }

        /// <summary>
        /// Sends reset_cpu without entering busy mode and leaves both the selection and polling in
        /// place. While the device restarts, the tick handler's failed-connect count decides
        /// whether it gets unselected.
        /// </summary>
        [RelayCommand]
        private async void RebootHcc()
        {
            if (SelectedHccDevice == null) return;

            var uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/reset_cpu";
            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            try
            {
                await hccCommunicationService.RequestGenericAsync(uri);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// param needs at least two characters: the first is sent as tsensor and the second as
        /// tchannel. For example, "23" sends tsensor=2&amp;tchannel=3 and, on success, shows the
        /// sensor name in AssignedTempProfileT23. "31" to "34" map to Ts1 to Ts4.
        /// </summary>
        [RelayCommand]
        private async void SetT(string param)
        {
            if (SelectedHccDevice == null) return;

            // ChosenSensor is read right after Send. If it is null, no request is sent and only
            // the busy/idle pair runs.
            var tsm = new TemperatureSelectionMessage(null);
            tsm.TitleText = "Calibration selection";
            tsm.DescriptionText = "Please select calibration data for sensor";
            WeakReferenceMessenger.Default.Send(tsm);

            SetApplicationBusy("Setting calibration values");

            if (tsm.ChosenSensor != null)
            {
                // Both resistances use three decimals and the invariant culture, so the decimal
                // separator is a dot whatever the PC's locale. For example, 1234.5 becomes
                // "1234.500".
                var uri = $"http://{SelectedHccDevice.IpAddress}/system/set_temp?tsensor={param[0]}&tchannel={param[1]}&temp77={tsm.ChosenSensor.Resistance77K.ToString("0.000", CultureInfo.InvariantCulture)}&temp297={tsm.ChosenSensor.Resistance297K.ToString("0.000", CultureInfo.InvariantCulture)}";

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                    // The label changes only after the request has returned without an exception.
                    if (param == "11") AssignedTempProfileT11 = tsm.ChosenSensor.Name;
                    else if (param == "12") AssignedTempProfileT12 = tsm.ChosenSensor.Name;
                    else if (param == "13") AssignedTempProfileT13 = tsm.ChosenSensor.Name;
                    else if (param == "14") AssignedTempProfileT14 = tsm.ChosenSensor.Name;
                    else if (param == "21") AssignedTempProfileT21 = tsm.ChosenSensor.Name;
                    else if (param == "22") AssignedTempProfileT22 = tsm.ChosenSensor.Name;
                    else if (param == "23") AssignedTempProfileT23 = tsm.ChosenSensor.Name;
                    else if (param == "24") AssignedTempProfileT24 = tsm.ChosenSensor.Name;
                    else if (param == "31") AssignedTempProfileTs1 = tsm.ChosenSensor.Name;
                    else if (param == "32") AssignedTempProfileTs2 = tsm.ChosenSensor.Name;
                    else if (param == "33") AssignedTempProfileTs3 = tsm.ChosenSensor.Name;
                    else if (param == "34") AssignedTempProfileTs4 = tsm.ChosenSensor.Name;
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }

            SetApplicationIdle();
        }

        /// <summary>
        /// Loads a device: it pings it, records it among the recent devices, parses the identity
        /// line and starts live polling. Any exception unselects the device and is reported. The
        /// finally block restores idle on every path, including the early returns.
        /// </summary>
        private async Task UpdateDeviceControlPage()
        {
            if (SelectedHccDevice == null) return;

            SetApplicationBusy("Loading device information");

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                var resultText = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/ping");

                // Set before parsing, so a device that answers counts as selected. The two early
                // returns below set it back to false.
                IsDeviceSelected = true;

                // Add item to list of already known devices
                if (!RecentHccDevices.Any(d => d.IpAddress == SelectedHccDevice.IpAddress))
                {
                    // A device whose IP address is already listed keeps its position, and a new
                    // one goes to the front. When an insert makes nine entries, index 8, the
                    // oldest, is removed, leaving eight.
                    RecentHccDevices.Insert(0, SelectedHccDevice);
                }
                if (RecentHccDevices.Count > 8)
                {
                    RecentHccDevices.RemoveAt(8);
                }

                // The ping reply is split at CRLF, and the first line starting with "HCC2xx" is
                // taken as the identity. It must split into at least seven fields separated by " -
                // ", for example "HCC2xx - a - b - c - d - e - f". Fields 1 to 6 fill the identity
                // properties.
                var identityLine = resultText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(d => d.StartsWith("HCC2xx"));
                if (identityLine != null)
                {
                    var subparts = identityLine.Split(" - ");
                    if (subparts.Length < 7)
                    {
                        SetApplicationIdle();
                        IsDeviceSelected = false;
                        return;
                    }

                    HccSoftwareVersion = subparts[1];
                    HccSoftwareCompileDate = subparts[2];
                    // Each underscore is doubled. WPF text that parses access keys shows a doubled
                    // underscore as one literal underscore.
                    HccSystemName = subparts[3].Replace("_", "__");
                    HccSerialNumber = subparts[4];
                    HccCryoPump = subparts[5];
                    HccBootloaderVersion = subparts[6];
                }
                else
                {
                    // Reset control buttons to initial state
                    SetApplicationIdle();
                    IsDeviceSelected = false;
                    return;
                }

                // The live values are polled every 0.5 s. UnselectDevice stops and drops this
                // timer, and a reload replaces it.
                _dispatcherTimer?.Stop();
                _dispatcherTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(0.5)
                };
                _dispatcherTimer.Tick += _dispatcherTimer_Tick;
                _dispatcherTimer.Start();

                IsDeviceSelected = true;
            }
            catch (Exception ex)
            {
                // UnselectDevice runs before the report, so the timer is already stopped and the
                // fields reset while the error is shown.
                UnselectDevice();
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// Runs on the UI thread on each 0.5 s tick. It makes sure a TCP connection exists, sends
        /// "C1", reads one reply and copies fixed-offset fields into the live properties. It does
        /// nothing unless a device is selected and tab 0 is showing.
        /// </summary>
        private void _dispatcherTimer_Tick(object? sender, EventArgs e)
        {
            if (SelectedHccDevice == null) return;
            if (CurrentTabIndex != 0) return;

            // A new TcpClient replaces the current one whenever it is not connected. ConnectAsync
            // is waited on synchronously for up to 2000 ms, on the UI thread; a refused connect
            // counts as a failed attempt, as a timeout does.
            if (!_client.Connected)
            {
                _client.Dispose();
                _client = new TcpClient();
                var task = _client.ConnectAsync(SelectedHccDevice.IpAddress, 12012);
                // Waiting on the ContinueWith task, not on the connect task itself, keeps a
                // faulted connect from throwing out of Wait. Wait returns false on a timeout, and
                // IsCompletedSuccessfully then tells success apart from a fault or cancellation.
                if (!task.ContinueWith(_ => { }).Wait(2000) || !task.IsCompletedSuccessfully)
                {
                    _dispatcherTimerErrors++;
                    // The count has to exceed 3, so the device is unselected on the fourth failed
                    // connect attempt in a row. Unselecting also stops this timer.
                    if (_dispatcherTimerErrors > 3)
                    {
                        UnselectDevice();
                    }
                    return;
                }
                // The 2000 ms timeouts limit the blocking Write and Read below. A successful
                // connect clears the failure count.
                _client.SendTimeout = 2000;
                _client.ReceiveTimeout = 2000;
                _dispatcherTimerErrors = 0;
            }

            try
            {
                using NetworkStream stream = _client.GetStream();
                // Each poll sends the two ASCII bytes "C1" and reads at most 1024 bytes in a
                // single Read call.
                byte[] message = System.Text.Encoding.ASCII.GetBytes("C1");
                stream.Write(message, 0, message.Length);

                // The buffer is new and zeroed on every tick, so fields past the end of a short
                // reply read as 0.0 rather than old data.
                byte[] responseData = new byte[1024];
                int bytesReceived = stream.Read(responseData, 0, responseData.Length);
                // Zero bytes means the peer closed the stream; the previous values stay on screen.
                if (bytesReceived == 0) return;

                // Each value is a four-byte float at a fixed offset, read in the machine's byte
                // order by BitConverter. The farthest field, at 244, needs a reply of 248 bytes to
                // be filled.
                HccLiveCurrentValueT1 = BitConverter.ToSingle(responseData, 20);
                HccLiveCurrentValueT2 = BitConverter.ToSingle(responseData, 36);
                HccLiveCurrentValueP1 = BitConverter.ToSingle(responseData, 68);
                HccLiveCurrentValueP2 = BitConverter.ToSingle(responseData, 72);
                HccLiveCurrentValueTh3 = BitConverter.ToSingle(responseData, 220);
                HccLiveCurrentValueTh4 = BitConverter.ToSingle(responseData, 224);
                HccLiveValuePReturn = BitConverter.ToSingle(responseData, 76);
                HccLiveValuePStatic = BitConverter.ToSingle(responseData, 244);
                HccLiveValueHeOutScroll = BitConverter.ToSingle(responseData, 84);
                HccLiveValueOperationHours = BitConverter.ToSingle(responseData, 88);
                HccLiveValueTWaterIn = BitConverter.ToSingle(responseData, 236);
                HccLiveValueTWaterOut = BitConverter.ToSingle(responseData, 240);
                // Byte 11 is shown as its decimal number, so a value of 5 becomes "5".
                var state = responseData[11];
                HccLiveValueCompressorStatus = state.ToString("0");
                // The 64 bytes from offset 92 are decoded as Windows-1252 and cut at the first
                // NUL. If the text starts with a NUL, pos is 0 and nothing is cut, but the Trim
                // below removes every NUL and leaves an empty string. Trailing CR and LF are
                // trimmed too.
                var text = System.Text.Encoding.GetEncoding(1252).GetString(responseData, 92, 64);
                var pos = text.IndexOf('\0');
                if (pos > 0)
                {
                    text = text.Substring(0, pos);
                }
                DeviceStatus = text.Trim('\0', '\r', '\n');
                // Decoded the same way, from the 64 bytes at offset 156.
                var text2 = System.Text.Encoding.GetEncoding(1252).GetString(responseData, 156, 64);
                var pos2 = text2.IndexOf('\0');
                if (pos2 > 0)
                {
                    text2 = text2.Substring(0, pos2);
                }
                DeviceError = text2.Trim('\0', '\r', '\n');
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Only parameters starting with 'B' are handled; any other first character does nothing,
        /// and an empty string fails at param[0]. The number after B must fit in a byte, so "B255"
        /// is sent and "B256" or a bare "B" is ignored. The response is not used.
        /// </summary>
        [RelayCommand]
        private async void SendCommandAndReadResponse(string param)
        {
            if (SelectedHccDevice == null) return;

            var cmd = param[0];
            if (cmd == 'B')
            {
                // Parameter comes in form: "B0", "B1", ..., "B255"
                var paramStr = param.Remove(0, 1);
                if (string.IsNullOrEmpty(paramStr)) return;

                if (!byte.TryParse(paramStr, out byte nr)) return;

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.SendTcpCommandAndReceiveResponse(SelectedHccDevice.IpAddress, cmd, nr);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// Asks the device to build a log and polls status_flash until it reports MEMORY READY. It
        /// then downloads log_save and saves it under the name from Content-Disposition. An unknown
        /// logtype throws inside the try and is reported like any other error.
        /// </summary>
        [RelayCommand]
        private async void HccDownloadLog(string logtype)
        {
            if (SelectedHccDevice == null) return;

            try
            {
                string uri;
                switch (logtype)
                {
                    case "LastCoolDown":
                        uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_cool";
                        break;
                    case "LastCoolDownCompressorOnly":
                        uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_cool_c";
                        break;
                    case "LastRegeneration":
                        uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_reg";
                        break;
                    case "CurrentData":
                        uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_today";
                        break;
                    case "All":
                        uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_all";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(logtype));
                }

                SetApplicationBusy("Preparing log data");

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

                // The reply to the build request is discarded; only the status polling that
                // follows decides when the log is ready.
                _ = await hccCommunicationService.RequestGenericAsync(uri);

                var memoryReady = false;
                // Polls every 2 s for up to 5 minutes, which is roughly 150 polls when each
                // request is fast. A reply containing both markers ends the loop, because the
                // READY check comes after the BUSY one.
                var timeout = DateTime.Now.AddMinutes(5);
                while (DateTime.Now < timeout)
                {
                    var result = await hccCommunicationService.RequestGenericAsync("http://" + SelectedHccDevice.IpAddress + "/system/status/status_flash");
                    if (result.Contains("MEMORY BUSY"))
                    {
                        // Without Multiline, $ anchors to the end of the reply or just before a
                        // final newline, so the counter must come last. For "MEMORY BUSY = 250"
                        // the bar leaves indeterminate mode and shows 1000 - 250 = 750.
                        var rx = new Regex(@"MEMORY BUSY\s=\s([\d]+)$");
                        var m = rx.Match(result);
                        if (m.Success)
                        {
                            if (int.TryParse(m.Groups[1].Captures[0].Value, out int memoryBusy))
                            {
                                IsProgressBarIndeterminate = false;
                                CurrentProgressBarValue = 1000 - memoryBusy;
                            }
                        }
                    }
                    if (result.Contains("MEMORY READY"))
                    {
                        memoryReady = true;
                        break;
                    }
                    await Task.Delay(2000);
                }
                if (!memoryReady)
                {
                    throw new Exception("Log was not created in time");
                }

                // SetApplicationBusy switches the bar back to indeterminate and resets it to 0 for
                // the download.
                SetApplicationBusy("Downloading log file");

                uri = "http://" + SelectedHccDevice.IpAddress + "/system/log/log_save";
                var download = await DownloadFileWithFilename(uri);
                if (download == null)
                {
                    throw new Exception("Download failed");
                }

                // The suggested name comes from Content-Disposition and is empty when that header
                // was missing.
                var msg = new SaveFileMessage(download.Filename);
                WeakReferenceMessenger.Default.Send(msg);

                if (msg.SelectedFilename != null)
                {
                    await File.WriteAllBytesAsync(msg.SelectedFilename, download.Content);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// Maps the type to a device URL and saves the download as HccDownloadLog does, but without
        /// a preparation step. An unknown type returns before busy mode starts.
        /// </summary>
        [RelayCommand]
        private async void HccDownloadDirect(string type)
        {
            if (SelectedHccDevice == null) return;

            string uri;
            switch(type)
            {
                case "Settings":
                    uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/settings_save";
                    break;
                case "Events":
                    uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/event_save";
                    break;
                case "Errors":
                    uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/error_save";
                    break;
                case "Statistics":
                    uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/statistic_save";
                    break;
                case "ReleaseNotes":
                    uri = "http://" + SelectedHccDevice.IpAddress + "/file/flash2pc/ReleaseNotes_EN.txt";
                    break;
                default:
                    return;
            }

            SetApplicationBusy("Downloading");

            try
            {
                var download = await DownloadFileWithFilename(uri);
                if (download == null)
                {
                    throw new Exception("Download failed");
                }

                var msg = new SaveFileMessage(download.Filename);
                WeakReferenceMessenger.Default.Send(msg);

                if (msg.SelectedFilename != null)
                {
                    await File.WriteAllBytesAsync(msg.SelectedFilename, download.Content);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// Fetches the raw reply, headers included, and splits it at the first CRLF CRLF. For a
        /// 100-byte reply with the separator at 40, the header is bytes 0 to 39 and the content is
        /// the 56 bytes starting at 44. A missing separator or an empty body throws, and a missing
        /// or unparsable Content-Disposition leaves Filename empty. It returns null only when no
        /// device is selected.
        /// </summary>
        private async Task<FileDownload?> DownloadFileWithFilename(string fullUri)
        {
            if (SelectedHccDevice == null) return null;

            var download = new FileDownload();
            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            var fileBytes = await hccCommunicationService.RequestGenericRawAsync(fullUri);

            // The search starts at offset 0 and finds the first blank line, which ends the header
            // block.
            var nlnl = fileBytes.IndexOf(new byte[] { 0x0d, 0x0a, 0x0d, 0x0a }, 0);
            if (nlnl == -1) throw new Exception("Invalid response received");

            var header = new byte[nlnl];
            var content = new byte[fileBytes.Length - nlnl - 4];
            Array.Copy(fileBytes, header, nlnl);
            Array.Copy(fileBytes, nlnl + 4, content, 0, fileBytes.Length - nlnl - 4);
            var headerString = System.Text.Encoding.ASCII.GetString(header);
            if (headerString is null) throw new Exception("Invalid headers received");
            if (content.Length == 0) throw new Exception("Invalid body received");

            var filename = "";
            // The header name is matched without regard to case. The value after the prefix is
            // parsed by ContentDispositionHeaderValue and the quotes are stripped from the file
            // name, so attachment; filename="log.csv" gives log.csv.
            var chdPart = headerString.Split("\r\n").FirstOrDefault(d => d.StartsWith("Content-Disposition:", true, CultureInfo.InvariantCulture));
            if (chdPart != null && ContentDispositionHeaderValue.TryParse(chdPart.Replace("Content-Disposition:", ""), out var chd) && chd != null && chd.FileName != null)
            {
                filename = chd.FileName;
                filename = filename.Replace("\"", "");
            }

            download.Filename = filename;
            download.Content = content;
            return download;
        }

        /// <summary>
        /// Lets the user pick a ZIP with OpenFileDialog and sorts its entries into a new
        /// UpdatePackage. The current package is emptied in place first, so its old contents are
        /// cleared before the dialog opens, although the object itself is replaced only at the end.
        /// </summary>
        [RelayCommand]
        private void BrowseForUpdatePackage()
        {
            var updatePackage = new UpdatePackage();

            UpdatePackagePath = "";
            SelectedUpdatePackage.CalibrationCurves = new ObservableCollection<UpdatePackageFile>();
            SelectedUpdatePackage.ControllerFirmware = new UpdatePackageFile();
            SelectedUpdatePackage.DisplayFirmware = new UpdatePackageFile();
            SelectedUpdatePackage.Misc = new ObservableCollection<UpdatePackageFile>();
            SelectedUpdatePackage.ReleaseNotes = new UpdatePackageFile();
            SelectedUpdatePackage.ReleaseNotesContent = "";
            SelectedUpdatePackage.Texts = new ObservableCollection<UpdatePackageFile>();

            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                DefaultExt = "zip",
                CheckPathExists = true,
                Filter = "ZIP packages (*.zip)|*.zip|All files (*.*)|*.*",
                FilterIndex = 0
            };

            var result = openFileDialog.ShowDialog();
            if (result != true)
            {
                SelectedUpdatePackage = updatePackage;
                return;
            }

            UpdatePackagePath = openFileDialog.FileName;

            try
            {
                using var zip = File.OpenRead(UpdatePackagePath);
                using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
                // Each entry is read fully into memory and sorted by entry.Name, the part after
                // any folder path. The order of the tests matters: "ReleaseNotes_EN.txt" is
                // checked before the general .txt case, so it becomes ReleaseNotes and not a text.
                // With several .bin or .df entries, the last one wins.
                foreach (var entry in archive.Entries)
                {
                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    var content = ms.ToArray();

                    var ufile = new UpdatePackageFile
                    {
                        Name = entry.Name,
                        Content = content
                    };

                    if (ufile.Name.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updatePackage.ControllerFirmware = ufile;
                    }
                    else if (ufile.Name.EndsWith(".df", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updatePackage.DisplayFirmware = ufile;
                    }
                    else if (ufile.Name.EndsWith(".kvr", StringComparison.InvariantCultureIgnoreCase) || ufile.Name.EndsWith(".kvd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updatePackage.CalibrationCurves.Add(ufile);
                    }
                    else if (ufile.Name == "ReleaseNotes_EN.txt")
                    {
                        updatePackage.ReleaseNotes = ufile;
                        // The release notes are decoded as UTF-8 for display.
                        updatePackage.ReleaseNotesContent = Encoding.UTF8.GetString(ufile.Content);
                    }
                    else if (ufile.Name.EndsWith(".txt", StringComparison.InvariantCultureIgnoreCase))
                    {
                        updatePackage.Texts.Add(ufile);
                    }
                    else
                    {
                        updatePackage.Misc.Add(ufile);
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read as a ZIP leaves no path and an empty package, as a
                // cancelled dialog does.
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                UpdatePackagePath = "";
                updatePackage = new UpdatePackage();
            }
            // Assigning a new object raises PropertyChanged and, through
            // NotifyCanExecuteChangedFor, re-queries ExecuteSoftwareUpdateCommand.
            SelectedUpdatePackage = updatePackage;
        }

        private bool CanExecuteSoftwareUpdate()
        {
            return (SelectedHccDevice != null) && SelectedUpdatePackage.IsComplete;
        }

        /// <summary>
        /// Runs in three stages. It checks the bootloader version, uploads every package file with
        /// up to three attempts each, and, once the user confirms, starts update_all and waits for
        /// the device to answer ping again. Any failure after the version check is reported and
        /// unselects the device.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteSoftwareUpdate))]
        private async void ExecuteSoftwareUpdate()
        {
            if (SelectedHccDevice == null) return;
            if (!SelectedUpdatePackage.IsComplete) return;

            // Verify the device reports a bootloader version of 4.0 or higher
            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                var uri = "http://" + SelectedHccDevice.IpAddress + "/ping";
                var response = await hccCommunicationService.RequestGenericAsync(uri);
                var identityLine = response.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(d => d.StartsWith("HCC2xx"));

                if (string.IsNullOrWhiteSpace(identityLine))
                {
                    throw new Exception("Couldn't determine device/bootloader version");
                }

                var subparts = identityLine.Split(" - ");
                if (subparts.Length < 7)
                {
                    throw new Exception("Couldn't determine device/bootloader version or bootloader version too old");
                }

                // Field 6 of the identity line must look like "V<major>.<minor>". "V4.2" passes,
                // "V3.9" is too old and "4.2" does not match the pattern.
                var bootloaderVersion = subparts[6];
                var regex = new Regex(@"^V(\d+)\.(\d+)$");
                var m = regex.Match(bootloaderVersion);
                if (!m.Success)
                {
                    throw new Exception("Couldn't determine device/bootloader version or bootloader version too old");
                }

                if (int.Parse(m.Groups[1].Captures[0].Value) < 4)
                {
                    throw new Exception("Bootloader version too old");
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                // Version problems are reported before busy mode starts, so no idle reset is
                // needed here.
                return;
            }

            SetApplicationBusy("Updating device");

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();

                // Files are uploaded in this order: controller firmware, display firmware, release
                // notes, then texts, calibration curves and misc files.
                var updates = new List<UpdatePackageFile>
                {
                    SelectedUpdatePackage.ControllerFirmware,
                    SelectedUpdatePackage.DisplayFirmware,
                    SelectedUpdatePackage.ReleaseNotes
                };
                updates.AddRange(SelectedUpdatePackage.Texts);
                updates.AddRange(SelectedUpdatePackage.CalibrationCurves);
                updates.AddRange(SelectedUpdatePackage.Misc);
                foreach (var file in updates)
                {
                    string uri;
                    // As in HccUploadFileFlash, firmware files are stored under fixed names, and
                    // every other file keeps its package entry name.
                    if (file.Name.EndsWith(".df", StringComparison.InvariantCultureIgnoreCase))
                    {
                        uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/hcc2xx.df";
                        CurrentApplicationTask = "Uploading display firmware";

                    }
                    else if (file.Name.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase))
                    {
                        uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/samv71fw.bin";
                        CurrentApplicationTask = "Uploading controller firmware";
                    }
                    else
                    {
                        uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/" + file.Name;
                        CurrentApplicationTask = "Uploading file " + file.Name;
                    }

                    // A 2xx status ends the attempts, and a non-2xx status or an exception counts
                    // as one failure. After three failures the last exception caught is rethrown
                    // if there was one, otherwise a generic error, and either way the remaining
                    // uploads are skipped.
                    var nrRetries = 0;
                    Exception? lastException = null;
                    for (var i = 0; i < 3; i++)
                    {
                        try
                        {
                            var response = (int)await hccCommunicationService.PostGenericAsync(uri, file.Content);
                            if (response >= 200 && response <= 299)
                            {
                                // Upload OK
                                break;
                            }
                            else
                            {

                                nrRetries++;
                            }
                        }
                        catch (Exception ex)
                        {
                            lastException = ex;
                            nrRetries++;
                        }
                    }
                    if (nrRetries >= 3)
                    {
                        if (lastException != null)
                        {
                            throw lastException;
                        }
                        else
                        {
                            throw new Exception("Unable to transfer necessary files, update failed");
                        }
                    }
                    lastException = null;
                }

                // IsConfirmed is read right after Send. Declining returns with the files left on
                // the device and the device still selected, and the finally block restores idle.
                var msg = new ExecuteUpdateMessage("");
                msg.Title = "Execute update";
                msg.Message = "Files transferred successfully, do you want to start the update now?";
                WeakReferenceMessenger.Default.Send(msg);
                if (!msg.IsConfirmed) return;

                CurrentApplicationTask = "Update running, please wait";

                {
                    var uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/update_all";
                    // The reply is discarded. The waits below give the device time to become
                    // unreachable and then answer again.
                    _ = await hccCommunicationService.RequestGenericAsync(uri);
                }

                // Give it a chance to actually execute
                await Task.Delay(3000);

                // Wait until "ping" is back, but at most 5 minutes
                var updateMaxEndTime = DateTime.Now.AddMinutes(5);
                // Each attempt waits 3 s first, so with the initial 3 s the first ping goes out
                // after about 6 s. Any exception from ping counts as not reachable yet.
                var reachable = false;
                while (!reachable && DateTime.Now <= updateMaxEndTime)
                {
                    await Task.Delay(3000);
                    try
                    {
                        var uri = "http://" + SelectedHccDevice.IpAddress + "/ping";
                        var response = await hccCommunicationService.RequestGenericAsync(uri);
                        reachable = true;
                    }
                    catch (Exception)
                    {
                        // Device not reachable yet
                    }
                }

                // On timeout, the device is unselected and tab 0 is shown before the exception is
                // thrown. The catch then reports it and unselects again.
                if (!reachable)
                {
                    UnselectDevice();
                    CurrentTabIndex = 0;
                    throw new Exception("Device could not be contacted within the specified time limit. Maybe the update failed");
                }

                await Task.Delay(3000);

                // Setting tab 0 reloads the device page through OnCurrentTabIndexChanged only if
                // the index actually changes. The generated setter skips the callback when the
                // value is already 0.
                CurrentTabIndex = 0;
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                UnselectDevice();
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// Uploads the chosen settings file as settings_hsr.set. Existence is checked again because
        /// the file may have gone since CanExecute was last evaluated.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUpdatePackagePathSettingsFile))]
        private async void UpdatePackagePathSettingsHsrFile()
        {
            if (SelectedHccDevice == null) return;
            if (!File.Exists(UpdateSettingsFilePath)) return;

            SetApplicationBusy("Updating settings file (HSR)");

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                var uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/settings_hsr.set";
                var response = (int)await hccCommunicationService.PostGenericAsync(uri, await File.ReadAllBytesAsync(UpdateSettingsFilePath));
                if (response < 200 || response > 299) throw new Exception($"Uploading settings file failed, status code: {response}");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// Same as the HSR upload, but the file is stored as settings.set.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUpdatePackagePathSettingsFile))]
        private async void UpdatePackagePathSettingsFile()
        {
            if (SelectedHccDevice == null) return;
            if (!File.Exists(UpdateSettingsFilePath)) return;

            SetApplicationBusy("Updating settings file");

            try
            {
                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                var uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/settings.set";
                var response = (int)await hccCommunicationService.PostGenericAsync(uri, await File.ReadAllBytesAsync(UpdateSettingsFilePath));
                if (response < 200 || response > 299) throw new Exception($"Uploading settings file failed, status code: {response}");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        /// <summary>
        /// File.Exists runs only when the toolkit re-queries CanExecute, which happens when
        /// UpdateSettingsFilePath changes.
        /// </summary>
        private bool CanUpdatePackagePathSettingsFile()
        {
            return UpdateSettingsFilePath != null && File.Exists(UpdateSettingsFilePath);
        }

        [RelayCommand()]
        private void BrowseForUpdateSettingsFile()
        {
            if (SelectedHccDevice == null) return;

            // The path is cleared first, so a cancelled dialog leaves no file selected and both
            // upload commands disabled.
            UpdateSettingsFilePath = null;
            var msg = new OpenFileMessage("Select settings file")
            {
                Filter = "Settings files (*.set)|*.set|All files (*.*)|*.*"
            };
            WeakReferenceMessenger.Default.Send(msg);

            if (msg.SelectedFilename != null)
            {
                UpdateSettingsFilePath = msg.SelectedFilename;
            }
        }

        /// <summary>
        /// The curve is uploaded under its own file name, with no renaming.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUploadCalibrationCurve))]
        private async void UploadCalibrationCurve()
        {
            if (SelectedHccDevice == null) return;
            if (!File.Exists(UpdateCalibrationCurvePath)) return;

            SetApplicationBusy("Updating settings file");

            try
            {
                var fileinfo = new FileInfo(UpdateCalibrationCurvePath);

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                var uri = "http://" + SelectedHccDevice.IpAddress + "/firmware/update/" + fileinfo.Name;
                var response = (int)await hccCommunicationService.PostGenericAsync(uri, await File.ReadAllBytesAsync(UpdateCalibrationCurvePath));
                if (response < 200 || response > 299) throw new Exception($"Uploading settings file failed, status code: {response}");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
            finally
            {
                SetApplicationIdle();
            }
        }

        private bool CanUploadCalibrationCurve()
        {
            return UpdateCalibrationCurvePath != null && File.Exists(UpdateCalibrationCurvePath);
        }

        [RelayCommand()]
        private void BrowseForCalibrationCurve()
        {
            if (SelectedHccDevice == null) return;

            // The path is cleared first, so cancelling the dialog leaves the upload command
            // disabled.
            UpdateCalibrationCurvePath = null;

            var msg = new OpenFileMessage("Select settings file")
            {
                Filter = "Calibration curves (*.kvr, *.kvd)|*.kvr;*.kvd|All files (*.*)|*.*"
            };
            WeakReferenceMessenger.Default.Send(msg);

            if (msg.SelectedFilename != null)
            {
                UpdateCalibrationCurvePath = msg.SelectedFilename;
            }
        }

        /// <summary>
        /// Empty or whitespace-only input sends nothing; otherwise the text is appended to the
        /// query, URL-encoded.
        /// </summary>
        [RelayCommand()]
        private async void HccSetSerialHcc()
        {
            if (SelectedHccDevice == null) return;

            var msg = new RequestTextMessage(null)
            {
                DescriptionText = "Please enter new serial number for HCC",
                TitleText = "HCC serial number",
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (!string.IsNullOrWhiteSpace(msg.SelectedText))
            {
                // We should never get here if the given text consists of only whitespaces
                var uri = "http://" + SelectedHccDevice.IpAddress + "/system/set?serial_no_hcc=" + Uri.EscapeDataString(msg.SelectedText);

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// Sends the PC's local time as two-digit day, month, year, 24-hour hour, minute and
        /// second, joined by underscores. The value contains only digits and underscores, so it is
        /// not escaped.
        /// </summary>
        [RelayCommand()]
        private async void HccSetTime()
        {
            if (SelectedHccDevice == null) return;

            var now = DateTime.Now;
            var dateTimeArgument = now.ToString("dd_MM_yy_HH_mm_ss");
            var uri = "http://" + SelectedHccDevice.IpAddress + "/system/set?real_time=" + dateTimeArgument;

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            try
            {
                await hccCommunicationService.RequestGenericAsync(uri);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// idx is appended to the parameter name, so idx "2" sends serial_no_cbx2=.... The entered
        /// text is URL-encoded, so "A B" becomes "A%20B".
        /// </summary>
        [RelayCommand()]
        private async void HccSetSerialCbx(string idx)
        {
            if (SelectedHccDevice == null) return;

            var msg = new RequestTextMessage(null)
            {
                DescriptionText = "Please enter new serial number for CBX",
                TitleText = "CBX serial number",
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (!string.IsNullOrWhiteSpace(msg.SelectedText))
            {
                // We should never get here if the given text consists of only whitespaces
                var uri = $"http://{SelectedHccDevice.IpAddress}/system/set?serial_no_cbx{idx}={Uri.EscapeDataString(msg.SelectedText)}";

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// Same as HccSetSerialCbx, but for the serial_no_pur parameter.
        /// </summary>
        [RelayCommand()]
        private async void HccSetSerialPur(string idx)
        {
            if (SelectedHccDevice == null) return;

            var msg = new RequestTextMessage(null)
            {
                DescriptionText = "Please enter new serial number for PUR",
                TitleText = "PUR serial number",
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (!string.IsNullOrWhiteSpace(msg.SelectedText))
            {
                // We should never get here if the given text consists of only whitespaces
                var uri = $"http://{SelectedHccDevice.IpAddress}/system/set?serial_no_pur{idx}={Uri.EscapeDataString(msg.SelectedText)}";

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// The name is sent URL-encoded. HccSystemName shows the new value only after the next
        /// device page load.
        /// </summary>
        [RelayCommand()]
        private async void HccSetSystemName()
        {
            if (SelectedHccDevice == null) return;

            var msg = new RequestTextMessage(null)
            {
                DescriptionText = "Please enter new system name for HCC",
                TitleText = "HCC system name",
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (!string.IsNullOrWhiteSpace(msg.SelectedText))
            {
                // We should never get here if the given text consists of only whitespaces
                var uri = "http://" + SelectedHccDevice.IpAddress + "/system/set?system_name=" + Uri.EscapeDataString(msg.SelectedText);

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// The dialog lists _hccLanguages by DisplayName, and choosing English sends language=1. A
        /// cancelled dialog leaves SelectedItem without an HccLanguage, and nothing is sent.
        /// </summary>
        [RelayCommand()]
        private async void HccSetLanguage()
        {
            if (SelectedHccDevice == null) return;

            var msg = new RequestSelectionMessage(null)
            {
                DescriptionText = "Please select the new language for HCC",
                TitleText = "Language selection",
                DisplayMemberPath = "DisplayName",
                Items = _hccLanguages.Select(d => (object)d).ToList()
            };
            WeakReferenceMessenger.Default.Send(msg);
            if (msg.SelectedItem is HccLanguage language)
            {
                var uri = "http://" + SelectedHccDevice.IpAddress + "/system/set?language=" + language.Code;

                var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
                try
                {
                    await hccCommunicationService.RequestGenericAsync(uri);
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
                }
            }
        }

        /// <summary>
        /// Refreshes the flash listing through the generated async command, so the check below sees
        /// current contents; if the refresh fails, the previous listing is checked. The install
        /// request goes out only when samv71fw.bin is present.
        /// </summary>
        [RelayCommand()]
        private async void HccInstallFirmwareOnly()
        {
            if (SelectedHccDevice == null) return;

            await HccRefreshFlashCommand.ExecuteAsync(null);
            if (!RemoteFlashFileInfos.Any(d => d.Name == "samv71fw.bin"))
            {
                WeakReferenceMessenger.Default.Send(new WarningMessage("No firmware found on device"));
                return;
            }

            var uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/update_firmware";

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            try
            {
                await hccCommunicationService.RequestGenericAsync(uri);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// Same pattern, but hcc2xx.df must be present before update_ea1 is sent.
        /// </summary>
        [RelayCommand()]
        private async void HccInstallDisplayOnly()
        {
            if (SelectedHccDevice == null) return;

            await HccRefreshFlashCommand.ExecuteAsync(null);
            if (!RemoteFlashFileInfos.Any(d => d.Name == "hcc2xx.df"))
            {
                WeakReferenceMessenger.Default.Send(new WarningMessage("No display update found on device"));
                return;
            }
            var uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/update_ea1";

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            try
            {
                await hccCommunicationService.RequestGenericAsync(uri);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// Both uploaded files must be present. The first one found missing triggers a warning and
        /// stops the command.
        /// </summary>
        [RelayCommand()]
        private async void HccInstallAll()
        {
            if (SelectedHccDevice == null) return;

            await HccRefreshFlashCommand.ExecuteAsync(null);
            if (!RemoteFlashFileInfos.Any(d => d.Name == "samv71fw.bin"))
            {
                WeakReferenceMessenger.Default.Send(new WarningMessage("No firmware found on device"));
                return;
            }
            if (!RemoteFlashFileInfos.Any(d => d.Name == "hcc2xx.df"))
            {
                WeakReferenceMessenger.Default.Send(new WarningMessage("No display update found on device"));
                return;
            }
            var uri = "http://" + SelectedHccDevice.IpAddress + "/system/command/update_all";

            var hccCommunicationService = App.Current.Services.GetRequiredService<IHccCommunicationService>();
            try
            {
                await hccCommunicationService.RequestGenericAsync(uri);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ExceptionOccurredMessage(ex));
            }
        }

        /// <summary>
        /// Generated-property callback that runs only when the index actually changes. Returning to
        /// tab 0 with a device selected reloads the identity data and recreates the poll timer; the
        /// returned task is not awaited.
        /// </summary>
        partial void OnCurrentTabIndexChanged(int value)
        {
            if (SelectedHccDevice == null) return;

            if (value == 0)
            {
                _ = UpdateDeviceControlPage();
            }
        }
    }
}
