/*
 * Builds the tray program: the icon with its Exit menu, a DeviceSession over the real serial,
 * Supabase, volume, keep-awake, toast and path services, and a DeviceWatcher whose connect and
 * disconnect events are handed straight to the session. Whatever thread raises the session's
 * LookChanged, the handler posts to the WinForms synchronization context, so ShowLook, and
 * likewise each balloon from BalloonToastService, touches the NotifyIcon only on the UI thread.
 * Exit tears things down in a fixed order: session, watcher, icon, then the message loop.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LandaNex;

/// <summary>
/// The program: the tray icon with its menu, the device session built from the real services,
/// and the USB watcher that feeds it. The icon's dot and tooltip follow the session's look.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly Icon _brandIcon;
    private readonly NotifyIcon _notifyIcon;
    private readonly SynchronizationContext _ui;
    private readonly DeviceSession _session;
    private readonly DeviceWatcher _watcher = new();
    private Icon? _composedIcon;

    public TrayApp()
    {
        string version = Application.ProductVersion;
        // Kept for the app's life as the base of every composed icon and as the icon shown when a
        // look has no dot.
        _brandIcon = new Icon(typeof(TrayApp).Assembly.GetManifestResourceStream("LandaNex.ico")!);

        var menu = new ContextMenuStrip();
        menu.Items.Add(UiStrings.MenuExit, null, (_, _) => Exit());
        _notifyIcon = new NotifyIcon
        {
            Icon = _brandIcon,
            Text = UiStrings.TrayTooltip(version),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Created on the constructing thread; work posted to it runs on that thread's message
        // loop.
        _ui = new WindowsFormsSynchronizationContext();

        var toast = new BalloonToastService(_notifyIcon, _ui);
        // The serial port is passed as a factory rather than an instance.
        _session = new DeviceSession(
            () => new SerialComms(),
            new SupabaseClient(AppConfig.SupabaseUrl, AppConfig.SupabaseAnonKey),
            new Win32VolumeReleaser(),
            new PowerRequestKeepAwake(),
            toast,
            new DefaultUploadPathBuilder());
        // Posting moves ShowLook onto the UI thread; the watcher's events below are not marshalled
        // and reach the session on whatever thread raises them.
        _session.LookChanged += look => _ui.Post(_ => ShowLook(look), null);
        _watcher.DeviceConnected += (_, info) => _session.OnConnected(info);
        _watcher.DeviceDisconnected += (_, _) => _session.OnDisconnected();

        AppLogger.LogInfo($"LandaNex v{version} started.");
        toast.Show(new ToastMessage(UiStrings.RunningInTray(version), ToastLevel.Info));

        // A watcher that fails to start only warns the user; the app keeps running in the tray.
        try
        {
            _watcher.Start();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Device monitoring (WMI) could not start", ex);
            MessageBox.Show(UiStrings.WmiUnavailableBody, UiStrings.WmiUnavailableCaption,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Runs whether or not Start succeeded.
        _watcher.TryDetectExisting();
    }

    /// <summary>Runs on the UI thread: the brand icon with the look's dot, and its tooltip.</summary>
    private void ShowLook(TrayLook look)
    {
        // The old composed icon is held until the new icon is assigned, so the NotifyIcon never
        // shows a handle that has already been destroyed.
        Icon? previous = _composedIcon;
        // Cleared first so that a look without a dot falls back to the brand icon.
        _composedIcon = null;
        if (look.Dot is { } dot)
        {
            using Bitmap art = TrayIconArt.Compose(_brandIcon, dot);
            // The bitmap can be disposed at the end of the block because GetHicon makes a separate
            // icon handle.
            _composedIcon = Icon.FromHandle(art.GetHicon());
        }
        _notifyIcon.Icon = _composedIcon ?? _brandIcon;
        _notifyIcon.Text = look.Tooltip;
        // Icon.FromHandle does not own the handle GetHicon made; on Windows it is destroyed here.
        if (previous is not null && Environment.OSVersion.Platform == PlatformID.Win32NT)
            DestroyIcon(previous.Handle);
        // previous only ever holds a composed icon, never _brandIcon, so the brand icon is not
        // destroyed. Example: a dotted look followed by one with no dot shows the brand icon and
        // destroys the earlier composed one.
        previous?.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr icon);

    private void Exit()
    {
        // An unfinished CurrentRun means a run is still going, so the user must confirm; any
        // answer other than Yes leaves the app running.
        if (!_session.CurrentRun.IsCompleted &&
            MessageBox.Show(UiStrings.ExitDuringUploadBody, UiStrings.AppTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        AppLogger.LogInfo("Exit chosen from the tray.");
        // The session is shut down before the watcher is disposed, and the icon is hidden before
        // disposal so it does not linger in the tray.
        _session.Shutdown();
        _watcher.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        ExitThread();
    }
}

/// <summary>Shows each toast as a balloon on the tray icon, from the UI thread.</summary>
internal sealed class BalloonToastService : IToastService
{
    private readonly NotifyIcon _notifyIcon;
    private readonly SynchronizationContext _ui;

    public BalloonToastService(NotifyIcon notifyIcon, SynchronizationContext ui)
    {
        _notifyIcon = notifyIcon;
        _ui = ui;
    }

    /// <summary>
    /// Logs on the caller's thread, then posts the balloon to the UI thread.
    /// </summary>
    public void Show(ToastMessage message)
    {
        AppLogger.LogInfo($"Notification ({message.Level}): {message.Text}");
        // Any level other than Error or Warning is shown with the Info icon.
        ToolTipIcon icon = message.Level switch
        {
            ToastLevel.Error => ToolTipIcon.Error,
            ToastLevel.Warning => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        };
        _ui.Post(_ => _notifyIcon.ShowBalloonTip(message.DurationMs, UiStrings.AppTitle, message.Text, icon), null);
    }
}
