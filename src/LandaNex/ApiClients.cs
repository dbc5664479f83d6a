using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandaNex;

/// <summary>Releases a removable volume after the upload.</summary>
internal interface IVolumeReleaser
{
    Task<VolumeRelease> ReleaseAsync(string drivePath, CancellationToken ct = default);
}

/// <summary>Keeps the machine awake while held.</summary>
internal interface IKeepAwake
{
    /// <summary>Holds the machine awake until the returned object is disposed.</summary>
    IDisposable Hold();
}
