using System.Collections.ObjectModel;

namespace HccServiceTool.Models;

/// <summary>
/// The files of an update package (ZIP), sorted by kind
/// </summary>
public class UpdatePackage
{
    public UpdatePackageFile ControllerFirmware { get; set; } = new UpdatePackageFile();

    public UpdatePackageFile DisplayFirmware { get; set; } = new UpdatePackageFile();

    public UpdatePackageFile ReleaseNotes { get; set; } = new UpdatePackageFile();

    /// <summary>
    /// Text of the release notes
    /// </summary>
    public string ReleaseNotesContent { get; set; } = "";

    public ObservableCollection<UpdatePackageFile> Texts { get; set; } = new ObservableCollection<UpdatePackageFile>();

    public ObservableCollection<UpdatePackageFile> CalibrationCurves { get; set; } = new ObservableCollection<UpdatePackageFile>();

    public ObservableCollection<UpdatePackageFile> Misc { get; set; } = new ObservableCollection<UpdatePackageFile>();

    /// <summary>
    /// True once the controller firmware, the display firmware and the release notes, which every
    /// update uploads, are all in the package
    /// </summary>
    public bool IsComplete =>
        ControllerFirmware.Name != "" && DisplayFirmware.Name != "" && ReleaseNotes.Name != "";
}
