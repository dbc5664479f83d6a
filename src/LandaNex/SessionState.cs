/*
 * Names the stages of a device session, from Idle to its outcomes.
 */
namespace LandaNex;

internal enum SessionState
{
    Idle,
    DeviceDetected,
    Authenticating,
    Uploading,
    Complete,
    Unlinked,
    Failed,
}
