/*
 * Hold asks Windows for a system-required power request and returns a Held object whose Dispose
 * clears and closes it. If the request can't be created or set, or the kernel32 entry points are
 * missing, the reason is logged and a Held with a zero handle is returned. Callers therefore
 * dispose the result the same way whether or not the machine is actually held awake.
 */
using System.Runtime.InteropServices;

namespace LandaNex;

/// <summary>
/// Holds the machine awake through a Windows power request (PowerCreateRequest /
/// PowerSetRequest, cleared on dispose). Unlike SetThreadExecutionState it is not tied to a
/// thread, so it holds while the run moves between threads.
/// </summary>
internal sealed class PowerRequestKeepAwake : IKeepAwake
{
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;

    public IDisposable Hold()
    {
        try
        {
            var reason = new ReasonContext
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = "LandaNex is uploading recordings",
            };
            IntPtr request = PowerCreateRequest(ref reason);
            // PowerCreateRequest signals failure with INVALID_HANDLE_VALUE (-1), and a zero handle
            // is refused too. The last error can be read here because the import sets
            // SetLastError.
            if (request == IntPtr.Zero || request == new IntPtr(-1))
                return NotHeld($"PowerCreateRequest failed (Win32 error {Marshal.GetLastWin32Error()})");
            if (!PowerSetRequest(request, PowerRequestSystemRequired))
            {
                // The error is read before CloseHandle, because that call may replace the thread's
                // last error.
                int err = Marshal.GetLastWin32Error();
                CloseHandle(request);
                return NotHeld($"PowerSetRequest failed (Win32 error {err})");
            }
            return new Held(request);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return NotHeld($"the Windows power API is not available ({ex.GetType().Name})");
        }
    }

    private static IDisposable NotHeld(string why)
    {
        AppLogger.LogInfo($"Keep-awake not held: {why}; the machine may sleep during the run.");
        return new Held(IntPtr.Zero);
    }

    private sealed class Held : IDisposable
    {
        private IntPtr _request;

        public Held(IntPtr request) => _request = request;

        public void Dispose()
        {
            // Swapping in zero means a second Dispose, from any thread, finds nothing to clear, so
            // a handle is cleared and closed at most once. A Held made by NotHeld returns here at
            // once.
            IntPtr request = Interlocked.Exchange(ref _request, IntPtr.Zero);
            if (request == IntPtr.Zero) return;
            PowerClearRequest(request, PowerRequestSystemRequired);
            CloseHandle(request);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
