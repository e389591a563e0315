using System;

namespace HccServiceTool.Models;

/// <summary>
/// A file of an update package
/// </summary>
public class UpdatePackageFile
{
    public string Name { get; set; } = "";

    public byte[] Content { get; set; } = Array.Empty<byte>();
}
