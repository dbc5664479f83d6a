namespace LandaNex;

using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Result of releasing the device volume. Disposing it closes the lock handle, which lets
/// Windows unmount and re-enumerate the device.
/// </summary>
internal sealed class VolumeRelease : IDisposable
{
    /// <summary>
    /// Null means the release failed; Released reads this.
    /// </summary>
    private readonly IDisposable? _lock;

    /// <summary>A release that holds nothing, carrying why it failed.</summary>
    public static VolumeRelease Failed(string detail)
        => new(null, detail);

    public VolumeRelease(IDisposable? heldLock, string detail)
    {
        _lock = heldLock;
        Detail = detail;
    }

    /// <summary>True when Windows has let go and the directory tree may be read reliably.</summary>
    public bool Released => _lock is not null;

    /// <summary>Why release did not happen, or notes on how it did; null when there is nothing to report.</summary>
    public string Detail { get; }

    /// <summary>
    /// A failed release holds nothing, so disposing it does nothing.
    /// </summary>
    public void Dispose() => _lock?.Dispose();
}

/// <summary>
/// Dismounts the device's volume through the Win32 locking API.
/// </summary>
internal sealed class Win32VolumeReleaser : IVolumeReleaser
{
    private readonly int _fallbackSettleMs;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FsctlLockVolume = 0x0009_0018;
    private const uint FsctlDismountVolume = 0x0009_0020;

    public Win32VolumeReleaser(int fallbackSettleMs = 10000) => _fallbackSettleMs = fallbackSettleMs;

    public async Task<VolumeRelease> ReleaseAsync(string drivePath, CancellationToken ct = default)
    {
        VolumeRelease release = await TryDismountAsync(drivePath, ct);
        // A settle time of zero or less disables the fallback wait.
        if (release.Released || _fallbackSettleMs <= 0)
            return release;

        // No documented timing exists for a FAT32 remount on Windows; 10 s was a guess made
        // empirically. Keep it as a last resort when the Win32 path fails, but signal that the
        // wait was not a confirmed remount.
        await Task.Delay(_fallbackSettleMs, ct);
        // Still reported as failed after the wait, with the Win32 detail kept, e.g. "...; waited
        // 10000 ms instead".
        return VolumeRelease.Failed($"{release.Detail}; waited {_fallbackSettleMs} ms instead");
    }

    /// <returns>
    /// A release owning the volume handle on success, otherwise a failed release saying why the
    /// Win32 path could not complete.
    /// </returns>
    private static async Task<VolumeRelease> TryDismountAsync(string drivePath, CancellationToken ct)
    {
        string? letter;
        try
        {
            // A relative path resolves against the current directory before the root is taken.
            letter = Path.GetPathRoot(Path.GetFullPath(drivePath));
        }
        catch (Exception ex)
        {
            return VolumeRelease.Failed($"bad drive path '{drivePath}': {ex.Message}");
        }
        // Rejects roots without a drive letter, such as UNC shares.
        if (letter is null || letter.Length < 2 || letter[1] != ':')
            return VolumeRelease.Failed($"'{drivePath}' is not on a drive letter");

        string? systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.Equals(letter, systemDrive, StringComparison.OrdinalIgnoreCase))
            return VolumeRelease.Failed($"refusing to dismount the system drive {letter}");

        try
        {
            if (new DriveInfo(letter).DriveType != DriveType.Removable)
                return VolumeRelease.Failed($"refusing to dismount {letter}: not a removable drive");
        }
        catch (Exception ex)
        {
            return VolumeRelease.Failed($"could not inspect {letter}: {ex.Message}");
        }

        // "E:\" becomes "\\.\E:", the volume device rather than its root folder.
        string device = @"\\.\" + letter[..2];
        // Sharing read and write lets the open succeed while other processes have files open on
        // the volume. Those open files can make the lock below fail.
        SafeFileHandle handle = CreateFile(device,
            GenericRead | GenericWrite, FileShareRead | FileShareWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            int err = Marshal.GetLastWin32Error();
            handle.Dispose();
            return VolumeRelease.Failed($"open {device} failed (Win32 error {err})");
        }

        try
        {
            // A failed flush is only noted; the dismount still proceeds.
            string? note = FlushFileBuffers(handle)
                ? null
                : $"flush failed (Win32 error {Marshal.GetLastWin32Error()})";

            // Retry only the lock; dismount is attempted once whether or not the lock was taken.
            bool locked = false;
            // Up to five lock attempts 200 ms apart, so at most 800 ms of waiting. Cancellation
            // during a wait throws into the catch below.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (DeviceIoControl(handle, FsctlLockVolume, IntPtr.Zero, 0,
                        IntPtr.Zero, 0, out _, IntPtr.Zero))
                {
                    locked = true;
                    break;
                }
                if (attempt < 5)
                    await Task.Delay(200, ct);
            }

            if (!DeviceIoControl(handle, FsctlDismountVolume, IntPtr.Zero, 0,
                    IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                // Closed before returning, since a failed release owns nothing.
                handle.Dispose();
                return VolumeRelease.Failed($"dismount {device} failed (Win32 error {err}, locked={locked})");
            }

            if (!locked)
                note = Join(note, "dismounted without a lock (another process held the volume)");

            // Success: the returned release owns the handle until disposal.
            return new VolumeRelease(handle, note);
        }
        catch
        {
            // Closes the handle on any exception, including a cancelled wait, then rethrows.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the code after a failed call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = nameof(CreateFile), SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = nameof(FlushFileBuffers), SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle handle);

    [DllImport("kernel32.dll", EntryPoint = nameof(DeviceIoControl), SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code,
        IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize,
        out uint bytesReturned, IntPtr overlapped);

    /// <summary>
    /// Join(null, "b") is "b"; Join("a", "b") is "a; b".
    /// </summary>
    private static string Join(string? a, string b) => a is null ? b : a + "; " + b;
}
