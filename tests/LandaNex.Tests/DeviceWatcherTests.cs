using System.IO;
using System.Text.Json;
using Xunit;

namespace LandaNex.Tests;

/// <summary>DeviceWatcher and IxritixDeviceLocator as the program joins them, over the WMI stand-in.</summary>
public sealed class DeviceWatcherTests : IDisposable
{
    private readonly string _inventory = Path.Combine(Path.GetTempPath(), $"lnx-wmi-{Guid.NewGuid():N}.json");
    private readonly DeviceWatcher _watcher = new(final => IxritixDeviceLocator.Locate(final),
        TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(500));
    private readonly List<object> _seen = new();
    private readonly SemaphoreSlim _events = new(0);

    public DeviceWatcherTests()
    {
        Environment.SetEnvironmentVariable("LANDANEX_WMI_INVENTORY", _inventory);
        _watcher.DeviceConnected += (_, info) => Seen(info);
        _watcher.DeviceDisconnected += (_, _) => Seen("disconnected");
        _watcher.Start();
    }

    public void Dispose()
    {
        _watcher.Dispose();
        File.Delete(_inventory);
    }

    /// <summary>
    /// A serial port whose ids contain the working device's hardware id fragment; the container id
    /// is what ties it to one of the disks, and the port name COM9 appears only in Name.
    /// </summary>
    private static object Port(string container) => new
    {
        @class = "Win32_PnPEntity",
        deviceProperties = new Dictionary<string, string> { ["DEVPKEY_Device_ContainerId"] = container },
        properties = new { DeviceID = $"USB\\{AppConfig.UsbHardwareIdFragment}\\1", PNPDeviceID = $"USB\\{AppConfig.UsbHardwareIdFragment}\\1", Name = "USB Serial Device (COM9)", PNPClass = "Ports" },
    };

    /// <summary>A USB disk, its PnP entity, partition and mounted volume, and the links between them.</summary>
    private static (object[] Instances, object[] Links) Disk(int n, string drive, string container)
    {
        // Disk n's ids are linked as disk drive to partition to logical disk; the PnP entity
        // shares the disk drive's PNPDeviceID and carries the container id.
        string pnp = $"USBSTOR\\DISK&VEN_BRT&PROD_AUDIO\\{n}", physical = $"\\\\.\\PHYSICALDRIVE{n}", partition = $"Disk #{n}, Partition #0";
        return (new object[]
        {
            new { @class = "Win32_DiskDrive", properties = new { DeviceID = physical, PNPDeviceID = pnp, Model = "BRT AUDIO USB Device", InterfaceType = "USB" } },
            new { @class = "Win32_PnPEntity", deviceProperties = new Dictionary<string, string> { ["DEVPKEY_Device_ContainerId"] = container }, properties = new { DeviceID = pnp, PNPDeviceID = pnp, Name = "BRT AUDIO", PNPClass = "DiskDrive" } },
            new { @class = "Win32_DiskPartition", properties = new { DeviceID = partition } },
            new { @class = "Win32_LogicalDisk", properties = new { DeviceID = drive, DriveType = 2, FileSystem = "FAT32" } },
        }, new object[]
        {
            new { @class = "Win32_DiskDriveToDiskPartition", ends = new[] { $"Win32_DiskDrive.DeviceID='{physical}'", $"Win32_DiskPartition.DeviceID='{partition}'" } },
            new { @class = "Win32_LogicalDiskToPartition", ends = new[] { $"Win32_DiskPartition.DeviceID='{partition}'", $"Win32_LogicalDisk.DeviceID='{drive}'" } },
        });
    }

    /// <summary>
    /// Each call replaces the whole inventory, with the port listed first.
    /// </summary>
    private void Plug(object port, params (object[] Instances, object[] Links)[] disks) =>
        File.WriteAllText(_inventory, JsonSerializer.Serialize(new
        {
            instances = disks.SelectMany(d => d.Instances).Prepend(port),
            associations = disks.SelectMany(d => d.Links),
        }));

    /// <summary>
    /// Events can arrive on the watcher's threads, so the list is locked; each event releases the
    /// semaphore once.
    /// </summary>
    private void Seen(object e)
    {
        lock (_seen) _seen.Add(e);
        _events.Release();
    }

    /// <summary>
    /// False when no event arrives within eight seconds.
    /// </summary>
    private async Task<bool> NextEvent() => await _events.WaitAsync(TimeSpan.FromSeconds(8));

    [Fact]
    public async Task A_plugged_recorder_is_reported_once_with_its_port_and_drive_and_its_removal_disconnects()
    {
        // Only disk 2 shares the port's container id, so its drive must be chosen over
        // /media/other.
        Plug(Port("{C0FFEE00-0000-0000-0000-000000000001}"),
            Disk(1, "/media/other", "{C0FFEE00-0000-0000-0000-000000000002}"),
            Disk(2, "/media/ixritix", "{C0FFEE00-0000-0000-0000-000000000001}"));

        Assert.True(await NextEvent());
        // No second event within 2.5 seconds shows the same device is not reported again.
        Assert.False(await _events.WaitAsync(TimeSpan.FromSeconds(2.5)));   // reported once, through the next poll
        // An empty inventory removes the port, which must be reported as a disconnect.
        File.WriteAllText(_inventory, "{}");
        Assert.True(await NextEvent());

        lock (_seen) Assert.Equal(new object[] { new DeviceInfo("COM9", "/media/ixritix"), "disconnected" }, _seen);
    }

    [Fact]
    public async Task A_port_whose_drive_cannot_be_told_apart_is_reported_without_a_drive()
    {
        // The port has no container id and both disks have an empty one, so none can be matched:
        // the device is reported with an empty drive.
        Plug(Port(DeviceMatchParser.NoContainerId), Disk(1, "/media/a", ""), Disk(2, "/media/b", ""));

        Assert.True(await NextEvent());
        lock (_seen) Assert.Equal(new DeviceInfo("COM9", ""), Assert.Single(_seen));
    }
}
