using System.Text.RegularExpressions;

namespace LandaNex;

/// <summary>A located Ixritix: its COM port and the drive it mounted ("" when not identified).</summary>
internal readonly record struct DeviceInfo(string ComPort, string DrivePath);

/// <summary>A serial-port PnP entity of the Ixritix, with its normalized ContainerId.</summary>
internal readonly record struct PnpPort(string PnpDeviceId, string Name, string ContainerId);

/// <summary>A USB disk with its ContainerId, the drive letter of its volume and its model.</summary>
internal readonly record struct PnpDisk(string PnpDeviceId, string ContainerId, string DriveLetter, string Model);

/// <summary>
/// Pure matching logic behind <see cref="IxritixDeviceLocator"/>. Everything here is a
/// function of its inputs.
/// </summary>
internal static class DeviceMatchParser
{
    /// <summary>
    /// Sentinel ContainerId reported for a device that sits in no container.
    /// </summary>
    internal const string NoContainerId = "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}";

    /// <summary>
    /// The COM port's name when the PnP name has the shape Windows gives a serial port
    /// (a friendly name ending in <c>(COMn)</c>); <c>null</c> otherwise.
    /// </summary>
    internal static string? ExtractComName(string pnpEntityName) =>
        Regex.Match(pnpEntityName ?? "", @"\((COM\d+)\)").Groups[1] is { Success: true } m
            ? m.Value
            : null;

    /// <summary>First port whose name parses into a COM number.</summary>
    internal static (string ComName, string ContainerId)? SelectComPort(
        IReadOnlyList<PnpPort> ports)
    {
        // The first port whose name parses wins, in enumeration order; an empty list gives null.
        foreach (var port in ports)
        {
            var name = ExtractComName(port.Name);
            // A port without "(COMn)" in its name is skipped rather than ending the search.
            if (name is not null)
                return (name, port.ContainerId);
        }
        return null;
    }

    /// <summary>
    /// Container ids that mean "no container" collapse to <c>""</c> so two
    /// state-less devices never count as the same one.
    /// </summary>
    internal static string NormalizeContainerId(string raw) =>
        !string.IsNullOrEmpty(raw)
        && !string.Equals(raw, NoContainerId, StringComparison.OrdinalIgnoreCase)
            ? raw
            : "";

    /// <summary>
    /// Whether a USB disk shows the Ixritix's own identity — by its model string or by
    /// its hardware-ID string.
    /// </summary>
    internal static bool IsIxritixDisk(PnpDisk disk) =>
        (disk.Model ?? "").StartsWith("BRT AUDIO", StringComparison.OrdinalIgnoreCase) ||
        (disk.PnpDeviceId ?? "").Contains("VEN_BRT&PROD_AUDIO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The drive's letter and how it was recognised — <c>""</c> when nothing qualifies.
    /// <para>
    /// COM port and drive share the box's ContainerId, so that is matched first. When that
    /// route fails, the disk's name is the only thing left, and it is only believed when it
    /// picks out exactly one drive (the uniqueness rule).
    /// </para>
    /// </summary>
    internal static (string Drive, string How) SelectDrive(
        IReadOnlyList<string> removableDriveLetters,
        IReadOnlyList<PnpDisk> disks,
        string portContainerId)
    {
        // Only drives that are actually present as mounted removable volumes
        // (DriveType=2) — an internal disk is never identified as the box.
        var volumeDisks = disks
            .Where(d => !string.IsNullOrEmpty(d.DriveLetter) &&
                        removableDriveLetters.Contains(d.DriveLetter, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // The sentinel and "" both become "", so a port with no container can never match a
        // container-less disk on the ContainerId route.
        portContainerId = NormalizeContainerId(portContainerId);
        if (portContainerId.Length > 0)
        {
            // The first disk in list order with the same container wins; later matches are not
            // looked at.
            foreach (var d in volumeDisks)
            {
                // Both sides are normalized and compared case-insensitively, so letter case alone
                // never breaks the match.
                if (string.Equals(NormalizeContainerId(d.ContainerId), portContainerId,
                        StringComparison.OrdinalIgnoreCase))
                    return (d.DriveLetter, "ContainerId");
            }
        }

        // When the port's container is known, a disk sitting in some other container is
        // off the table; only container-less disks may still win by name.
        var named = volumeDisks.Where(d =>
            IsIxritixDisk(d) &&
            (portContainerId.Length == 0 || NormalizeContainerId(d.ContainerId).Length == 0)).ToList();
        // Exactly one candidate is required. Zero, or two disks named as the box (say, two
        // container-less ones), both yield ("", "").
        return named.Count == 1 ? (named[0].DriveLetter, "disk name") : ("", "");
    }

    /// <summary>
    /// Whether a PnP device id is the bootloader (DFU) face of the Ixritix, which must
    /// not be mistaken for the usable device.
    /// </summary>
    internal static bool IsBootloaderId(string pnpDeviceId) =>
        (pnpDeviceId ?? "").Contains($"VID_{AppConfig.UsbVendorId:X4}&PID_0021",
            StringComparison.OrdinalIgnoreCase);
}
