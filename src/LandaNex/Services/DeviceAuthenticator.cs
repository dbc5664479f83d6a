namespace LandaNex;

/// <summary>
/// Challenge-response device authentication: the backend issues a nonce for the device
/// (verify-device phase 1), the device signs it over serial, and the backend checks the
/// signature and issues a device pass (verify-device phase 2).
/// </summary>
internal sealed class DeviceAuthenticator
{
    private readonly ISerialComms _serial;
    private readonly IEdgeFunctions _edgeFunctions;

    public DeviceAuthenticator(ISerialComms serial, IEdgeFunctions edgeFunctions)
    {
        _serial = serial;
        _edgeFunctions = edgeFunctions;
    }

    /// <summary>Returns the device pass for <paramref name="deviceId"/>.</summary>
    public async Task<string> AuthenticateAsync(string deviceId, CancellationToken ct = default)
    {
        string nonce = await _edgeFunctions.RequestNonceAsync(deviceId, ct);
        string tag = await _serial.SignAsync(nonce, ct);
        string devicePass = await _edgeFunctions.VerifyDeviceAsync(deviceId, nonce, tag, ct);
        AppLogger.LogInfo($"Device {deviceId} authenticated.");
        return devicePass;
    }
}
