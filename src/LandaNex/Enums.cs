/*
 * Enums for notification severity and per-item upload outcomes.
 */
namespace LandaNex;

internal enum ToastLevel { Info, Warning, Error }
/// <summary>
/// AlreadyUploaded is an alias of Duplicate, so the two compare equal.
/// </summary>
internal enum UploadStatus { Pending, Ok, Duplicate, Empty, Failed, Skipped, Resumed, AlreadyUploaded = Duplicate }
