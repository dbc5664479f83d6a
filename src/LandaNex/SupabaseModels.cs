/*
 * Immutable records for an access token with its bucket path, the result of a ping, and one line
 * of the upload report.
 */
namespace LandaNex;

internal sealed record AuthResult(string AccessToken, string BucketPath);
internal readonly record struct PingResult(bool Ok, int StatusCode, string? Error);
internal sealed record UploadNotifyFile(string Name, string Folder, string Status);
