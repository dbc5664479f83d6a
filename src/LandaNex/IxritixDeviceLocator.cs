using System.Management;

namespace LandaNex;

/// <summary>
/// Works out which COM port serves the Ixritix and which drive the box itself mounted,
/// by following the PnP device tree rather than by matching string patterns against an
/// enumeration of everything connected.
/// </summary>
internal static class IxritixDeviceLocator
{
    /// <summary>
    /// Everything a device record needs (DeviceID, PNPDeviceID, Name). The ContainerId is
    /// read separately per entity through <c>GetDeviceProperties</c>.
    /// </summary>
    internal const string PnpEntityColumns = "DeviceID, PNPDeviceID, Name";

    /// <summary>
    /// Locates a usable Ixritix. Returns the COM port together with its drive when the drive
    /// could be resolved (otherwise an empty drive); anything else is recorded in the log and
    /// reports "not connected".
    /// </summary>
    internal static DeviceInfo? Locate(bool final = true)
    {
        try
        {
            // Only the box's own ports are queried, so the parser chooses among them alone.
            var port = DeviceMatchParser.SelectComPort(QueryComPorts());
            if (port is not { } p)
            {
                // Nothing is returned either way; this only explains in the log why no port showed
                // up.
                WarnIfBootloaderPresent();
                return null;
            }

            // Nothing whatsoever to do with removable media -> skip the third (and far
            // most expensive) query entirely.
            var letters = QueryRemovableDriveLetters();
            // SelectDrive keeps only disks whose letter is in this list, so with no letters the
            // disk query could not change the outcome.
            var disks = letters.Count > 0 ? QueryUsbDisks() : new List<PnpDisk>();

            var (drive, how) = DeviceMatchParser.SelectDrive(letters, disks, p.ContainerId);

            // Non-final scans stay quiet because the watcher retries them; only the last one
            // warns.
            if (drive.Length == 0 && final)
            {
                AppLogger.LogWarning(
                    $"Ixritix COM port {p.ComName} matched but its drive could not be identified " +
                    $"({letters.Count} removable drive(s) with media, {disks.Count} USB disk(s) resolved, " +
                    $"port ContainerId {(p.ContainerId.Length > 0 ? "known" : "unknown")}) — nothing will be read.");
            }
            else if (drive.Length > 0)
            {
                AppLogger.LogInfo($"Ixritix drive {drive} identified by {how}.");
            }

            // Returned even with drive "". The watcher treats that as not found until its final
            // scan.
            return new DeviceInfo(p.ComName, drive);
        }
        catch (Exception ex)
        {
            // Any WMI failure reads as "not connected", which the watcher retries like a missing
            // port.
            AppLogger.LogError("Device locate (WMI) failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Every COM port advertising the Ixritix's USB address, with the container the
    /// device belongs to when it could be read.
    /// </summary>
    internal static List<PnpPort> QueryComPorts()
    {
        // Other interfaces of the box carry the same id fragment; PNPClass 'Ports' keeps only
        // serial ports.
        var query =
            $"SELECT {PnpEntityColumns} FROM Win32_PnPEntity " +
            $"WHERE PNPDeviceID LIKE '%{AppConfig.UsbHardwareIdFragment}%' AND PNPClass = 'Ports'";

        var found = new List<PnpPort>();
        using var searcher = new ManagementObjectSearcher(query);
        foreach (ManagementObject entity in searcher.Get())
        {
            var pnpId = entity["PNPDeviceID"]?.ToString() ?? "";
            var name = entity["Name"]?.ToString() ?? "";
            found.Add(new PnpPort(pnpId, name, GetContainerId(entity)));
        }
        return found;
    }

    /// <summary>
    /// Drive letters of removable volumes that actually have media mounted. An optical
    /// drive counts, and so does a card reader with a card in it — which is exactly why a
    /// drive being <i>removable</i> says nothing about the Ixritix.
    /// </summary>
    private static List<string> QueryRemovableDriveLetters()
    {
        var letters = new List<string>();
        // DriveType 2 is a removable disk. Its DeviceID has the same "E:" form that
        // ResolveDriveLetter returns, so the two compare directly.
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceID, FileSystem FROM Win32_LogicalDisk WHERE DriveType = 2");
        foreach (ManagementObject disk in searcher.Get())
        {
            var deviceId = disk["DeviceID"]?.ToString();
            if (string.IsNullOrEmpty(deviceId))
                continue;

            // An empty FileSystem is taken to mean no media, and such a drive is left out of the
            // list.
            if (string.IsNullOrEmpty(disk["FileSystem"]?.ToString()))
            {
                AppLogger.LogInfo($"Ignoring removable drive {deviceId} — no media mounted.");
                continue;
            }
            letters.Add(deviceId);
        }
        return letters;
    }

    /// <summary>
    /// Every USB disk the box's drive could correspond to, with its drive letter
    /// resolved. Built from Win32_DiskDrive (which carries the model) joined up to
    /// Win32_PnPEntity (which carries the ContainerId).
    /// </summary>
    internal static List<PnpDisk> QueryUsbDisks()
    {
        // PNPDeviceID (of the disk drive) -> (DeviceID, Model). PNPDeviceID is the join key.
        var disksByPnp = new Dictionary<string, (string DeviceID, string Model)>(StringComparer.OrdinalIgnoreCase);
        // InterfaceType 'USB' keeps internal disks out of the candidates.
        using (var drives = new ManagementObjectSearcher(
            "SELECT DeviceID, PNPDeviceID, Model FROM Win32_DiskDrive WHERE InterfaceType = 'USB'"))
        {
            foreach (ManagementObject d in drives.Get())
            {
                var pnp = d["PNPDeviceID"]?.ToString();
                var id = d["DeviceID"]?.ToString();
                // Keyed case-insensitively; a repeated PNPDeviceID keeps the last row.
                if (!string.IsNullOrEmpty(pnp) && !string.IsNullOrEmpty(id))
                    disksByPnp[pnp] = (id, d["Model"]?.ToString() ?? "");
            }
        }

        var found = new List<PnpDisk>();
        // Only Win32_PnPEntity offers GetDeviceProperties, which the ContainerId read needs; hence
        // this second query and the join.
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceID, PNPDeviceID, Name FROM Win32_PnPEntity WHERE PNPClass = 'DiskDrive'");
        foreach (ManagementObject entity in searcher.Get())
        {
            try
            {
                var pnpId = entity["PNPDeviceID"]?.ToString();
                // Entities that are not USB disks drop out here through the join.
                if (string.IsNullOrEmpty(pnpId) || !disksByPnp.TryGetValue(pnpId, out var d))
                    continue;

                var letter = ResolveDriveLetter(d.DeviceID);
                // A disk with no lettered volume is left out, so it never counts against the
                // uniqueness rule.
                if (!string.IsNullOrEmpty(letter))
                    found.Add(new PnpDisk(pnpId, GetContainerId(entity), letter, d.Model));
            }
            catch (Exception ex)
            {
                // Skip that one disk rather than failing the whole locate — the other
                // disks still need to be counted for ambiguity.
                AppLogger.LogInfo($"Skipped a USB disk while matching drives ({ex.GetType().Name}).");
            }
        }
        return found;
    }

    /// <summary>
    /// Drive letter of the first volume on a physical disk's partitions, or "" when none.
    /// </summary>
    internal static string ResolveDriveLetter(string diskDeviceId)
    {
        try
        {
            using var partitions = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{diskDeviceId}'}} " +
                $"WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            foreach (ManagementBaseObject p in partitions.Get())
            {
                var partitionId = p["DeviceID"]?.ToString();
                if (string.IsNullOrEmpty(partitionId))
                    continue;

                using var logical = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionId}'}} " +
                    $"WHERE AssocClass = Win32_LogicalDiskToPartition");
                // Only the first letter found is returned, even when the disk has several volumes.
                foreach (ManagementBaseObject l in logical.Get())
                {
                    var letter = l["DeviceID"]?.ToString();
                    if (!string.IsNullOrEmpty(letter))
                        return letter;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogInfo($"Couldn't resolve a drive letter for {diskDeviceId}: {ex.Message}");
        }
        return "";
    }

    /// <summary>
    /// The device's ContainerId — the property the COM port and its drive share — or "" when the
    /// device is not in any container or cannot report one.
    /// </summary>
    private static string GetContainerId(ManagementObject entity)
    {
        // The no-container sentinel is collapsed here, so callers only ever see a real id or "".
        try { return DeviceMatchParser.NormalizeContainerId(ReadContainerIdRaw(entity)); }
        catch (Exception ex)
        {
            // Record it rather than dying silently, and move on: the drive is then told apart
            // by name (uniqueness rule) instead of by container.
            AppLogger.LogWarning($"ContainerId lookup failed: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// Raw ContainerId as the device reports it, "" when it has none.
    /// </summary>
    internal static string ReadContainerIdRaw(ManagementObject entity)
    {
        using ManagementBaseObject parameters = entity.GetMethodParameters("GetDeviceProperties");
        // Only the ContainerId key is requested, and the first row with non-empty Data is taken as
        // its value.
        parameters["devicePropertyKeys"] = new[] { "DEVPKEY_Device_ContainerId" };
        using ManagementBaseObject? result = entity.InvokeMethod("GetDeviceProperties", parameters, null);
        if (result?["deviceProperties"] is not ManagementBaseObject[] rows)
            return "";

        foreach (var row in rows)
        {
            var data = row?["Data"]?.ToString();
            if (!string.IsNullOrEmpty(data))
                return data;
        }
        return "";
    }

    /// <summary>
    /// Logs (does not fail) when the box is visible only as a bootloader/DFU device, which
    /// cannot be connected to until re-enumerated as a working box.
    /// </summary>
    private static void WarnIfBootloaderPresent()
    {
        try
        {
            var query =
                $"SELECT PNPDeviceID FROM Win32_PnPEntity " +
                $"WHERE PNPDeviceID LIKE '%VID_{AppConfig.UsbVendorId:X4}&PID_0021%'";
            using var searcher = new ManagementObjectSearcher(query);
            // One warning is enough, however many DFU entities match.
            foreach (ManagementObject entity in searcher.Get())
            {
                AppLogger.LogWarning("Ixritix detected in bootloader/DFU mode (PID 0x0021) — not connectable.");
                break;
            }
        }
        catch { /* best-effort diagnostic only */ }
    }
}
