using System.Configuration;

namespace LandaNex;

/// <summary>
/// Fixed device identifiers and timings, and the backend's address and anon key, which come
/// from App.config (appSettings SupabaseUrl and SupabaseAnonKey).
/// </summary>
internal static class AppConfig
{
    /// <summary>The Ixritix's USB vendor id.</summary>
    public const int UsbVendorId = 0x0403;

    /// <summary>The part of the working (not bootloader) device's hardware id that WMI matches.</summary>
    public static readonly string UsbHardwareIdFragment = $"VID_{UsbVendorId:X4}&PID_0020";

    /// <summary>Wait before retrying a failed tus chunk.</summary>
    public const int TusRetryWaitMs = 2000;

    /// <summary>Wait before the second attempt at the upload-complete email.</summary>
    public const int NotifyRetryWaitMs = 5000;

    public static string SupabaseUrl => ConfigurationManager.AppSettings["SupabaseUrl"] ?? "";

    public static string SupabaseAnonKey => ConfigurationManager.AppSettings["SupabaseAnonKey"] ?? "";
}
