using System.Drawing;

namespace LandaNex;

/// <summary>
/// What the notification-area (systray) icon should look like: a status-color dot drawn onto
/// the base icon plus a hover tooltip. <c>Dot == null</c> means "nothing to show" - the plain
/// base icon with a generic "LandaNex" tooltip.
///
/// Yellow (goldenrod) while a session is in flight (DeviceDetected / Authenticating / Uploading),
/// green (forestgreen) on Complete, red (firebrick) when the session was Unlinked or Failed.
/// </summary>
internal readonly record struct TrayLook(Color? Dot, string Tooltip);
