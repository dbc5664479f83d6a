/*
 * Turns exceptions into fixed, plain sentences for two uses: a failure of the whole pipeline and
 * the reason one file failed to upload. ForPipeline tries its checks in order and the first match
 * wins: edge-function errors, then network errors, then message-text matches, then timeouts, and
 * finally a generic line. ForFileUpload checks for network errors before it looks at the TUS
 * status code.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LandaNex;

/// <summary>
/// Translates exceptions into plain English for clinicians and patients.
/// Rules: never mention stack traces or technical codes to the end user.
/// </summary>
internal static class ErrorMessages
{
    /// <summary>Used by the toast notification and pipeline state indicator.</summary>
    public static string ForPipeline(Exception ex)
    {
        if (ex is EdgeFunctionException efex)
            return ForEdgeFunction(efex);

        // Only one level of InnerException is checked, so a network error nested deeper falls
        // through to the later checks.
        if (IsNetworkError(ex) || IsNetworkError(ex.InnerException))
            return "Could not reach the Ixritix server. Please check your internet connection and try again.";

        // This match uses a substring of the message, so any change to that wording sends the case
        // to the generic text.
        if (ex is InvalidDataException && ex.Message.Contains("Serial number"))
            return "The device isn't responding correctly. Try unplugging and replugging it.";

        if (ex is InvalidOperationException && ex.Message.Contains("Serial port"))
            return "Lost connection to the device. Try unplugging and replugging it.";

        // A cancelled task counts as a timeout only when its own token did not ask for the
        // cancellation.
        if (ex is TimeoutException || IsTimedOutCancellation(ex))
            return "The request timed out. Please check your internet connection and try again.";

        return "An unexpected error occurred. Your recordings are safe — please reconnect the device or contact your care team.";
    }

    /// <summary>Used as the reason shown for a single file that failed to upload.</summary>
    public static string ForFileUpload(Exception ex)
    {
        if (IsNetworkError(ex) || IsNetworkError(ex.InnerException))
            return "Upload interrupted — will retry on next connection.";

        if (ex is TusException tus)
        {
            // For example, 503 gives the temporary-unavailability text, and 404 falls to the
            // generic retry text.
            return tus.StatusCode switch
            {
                401 or 403 => "Upload not authorised — please contact your care team.",
                502 or 503 or 504 => "Server temporarily unavailable — will retry on next connection.",
                _ => "Upload failed — will retry on next connection.",
            };
        }

        return "Upload failed — will retry on next connection.";
    }

    private static string ForEdgeFunction(EdgeFunctionException ex)
    {
        // The arms are tried in order, so the phase-specific cases must stay above (_, 401). For
        // example, a phase 2 401 gives the authentication text, but a phase 1 401 gives the
        // session-expired text.
        return (ex.Context, ex.StatusCode) switch
        {
            ("verify-device phase 1", 404) or
            ("verify-device phase 2",  404)
                => "This device hasn't been registered yet. Please contact your care team.",

            ("verify-device phase 2", 401)
                => "Device authentication failed. Please contact your care team.",

            (_, 401)
                => "Your session expired during upload. Please reconnect the device to try again.",

            (_, 403)
                => "Access was denied. Please contact your care team.",

            (_, >= 500)
                => "The Ixritix server is temporarily unavailable. Your recordings are safe — please try again in a moment.",

            _   => "Could not complete the upload. Please try again or contact your care team.",
        };
    }

    private static bool IsNetworkError(Exception? ex) =>
        ex is HttpRequestException or SocketException or System.Net.WebException;

    private static bool IsTimedOutCancellation(Exception ex) =>
        ex is TaskCanceledException tce && !tce.CancellationToken.IsCancellationRequested;
}
