using System;

namespace HccServiceTool.Models;

/// <summary>
/// A file downloaded from the device
/// </summary>
public class FileDownload
{
    /// <summary>
    /// File name from the Content-Disposition header, "" without one
    /// </summary>
    public string Filename { get; set; } = "";

    public byte[] Content { get; set; } = Array.Empty<byte>();
}
