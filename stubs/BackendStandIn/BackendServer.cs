// Stand-in for LandaNex's Supabase backend (edge functions and tus storage), for running and
// testing LandaNex where the real backend can't be reached. It serves exactly the calls that
// LandaNex's Supabase client, its edge-function client and TusUploader make, on 127.0.0.1.
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackendStandIn;

/// <summary>
/// The backend: registered devices and users come from the registry file that the recorder
/// stand-in reads too; objects, the outbox and unfinished uploads live under the data folder.
/// </summary>
public sealed class BackendServer : IDisposable
{
    private const string TusPath = "/storage/v1/upload/resumable";
    private const string ObjectPath = "/storage/v1/object/";

    private readonly HttpListener _listener = new();
    private readonly string _dataFolder;
    private readonly long _maxObjectBytes;
    private readonly Dictionary<string, string> _deviceKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _userIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _nonces = new(StringComparer.OrdinalIgnoreCase);   // device -> nonce
    private readonly Dictionary<string, string> _devicePasses = new();                              // pass -> device
    private readonly Dictionary<string, string> _accessTokens = new();                              // token -> object prefix
    private readonly Dictionary<string, Upload> _uploads = new();                                   // upload id -> upload

    /// <param name="maxObjectBytes">The largest object accepted (0: no limit); a longer upload is refused with 413.</param>
    public BackendServer(int port, string dataFolder, string registryPath, long maxObjectBytes = 0)
    {
        Url = $"http://127.0.0.1:{port}";
        _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
        _maxObjectBytes = maxObjectBytes;
        using var registry = JsonDocument.Parse(File.ReadAllText(registryPath));
        foreach (JsonElement device in registry.RootElement.GetProperty("devices").EnumerateArray())
            _deviceKeys[device.GetProperty("id").GetString()!] = device.GetProperty("key").GetString()!;
        foreach (JsonElement user in registry.RootElement.GetProperty("users").EnumerateArray())
            _userIds[user.GetProperty("email").GetString()!] = user.GetProperty("id").GetString()!;
        _listener.Prefixes.Add(Url + "/");
    }

    public string Url { get; }

    /// <summary>Where notify-upload-complete appends each email, one JSON object a line.</summary>
    public string OutboxPath => Path.Combine(_dataFolder, "outbox.jsonl");

    /// <summary>Where an object of a bucket is stored.</summary>
    public string ObjectFile(string bucket, string objectName) => Path.Combine(_dataFolder, bucket, objectName);

    /// <summary>The device's signature of a nonce: HMAC-SHA256 with its key, in hex.</summary>
    public static string Sign(string key, string nonce)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(nonce)).Select(b => b.ToString("x2")));
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext c)
    {
        HttpListenerRequest req = c.Request;
        string path = req.Url.AbsolutePath;
        try
        {
            // Any non-empty apikey passes here, whereas Supabase's API gateway answers 401 to a
            // key that is not one of the project's keys.
            if (string.IsNullOrEmpty(req.Headers["apikey"]))
                Reply(c, 401, new { message = "No API key found in request" });
            else if (req.HttpMethod == "GET" && path == "/auth/v1/health")
                Reply(c, 200, new { name = "BackendStandIn", description = "healthy" });
            else if (req.HttpMethod == "POST" && path == "/functions/v1/verify-device")
                VerifyDevice(c, ReadJson(req));
            else if (req.HttpMethod == "POST" && path == "/functions/v1/resolve-user")
                ResolveUser(c, ReadJson(req));
            else if (req.HttpMethod == "POST" && path == "/functions/v1/notify-upload-complete")
                Notify(c, ReadJson(req));
            else if (path == TusPath || path.StartsWith(TusPath + "/", StringComparison.Ordinal))
                Tus(c, path.Substring(TusPath.Length).TrimStart('/'));
            else if (path.StartsWith(ObjectPath, StringComparison.Ordinal))
                StoredObject(c, Uri.UnescapeDataString(path.Substring(ObjectPath.Length)));
            else
                Reply(c, 404, new { message = "no route " + req.HttpMethod + " " + path });
        }
        catch (Exception ex)
        {
            Reply(c, 500, new { message = ex.Message });
        }
    }

    private void VerifyDevice(HttpListenerContext c, JsonElement body)
    {
        string device = Text(body, "serialNumber");
        if (!_deviceKeys.TryGetValue(device, out string? key))
        {
            Reply(c, 404, new { error = "unknown device" });
            return;
        }

        if (body.GetProperty("phase").GetInt32() == 1)
        {
            byte[] random = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            string fresh = string.Concat(random.Select(b => b.ToString("x2")));
            lock (_lock) _nonces[device] = fresh;
            Reply(c, 200, new { nonce = fresh });
            return;
        }

        string nonce = Text(body, "nonce");
        bool issued;
        lock (_lock) issued = _nonces.TryGetValue(device, out string? expected) && expected == nonce && _nonces.Remove(device);
        if (!issued || !string.Equals(Sign(key, nonce), Text(body, "tag"), StringComparison.OrdinalIgnoreCase))
        {
            Reply(c, 401, new { error = "signature does not verify" });
            return;
        }
        string pass = NewToken();
        lock (_lock) _devicePasses[pass] = device;
        Reply(c, 200, new { devicePass = pass });
    }

    private void ResolveUser(HttpListenerContext c, JsonElement body)
    {
        string? device;
        lock (_lock) _devicePasses.TryGetValue(Text(body, "devicePass"), out device);
        if (device is null)
        {
            Reply(c, 401, new { error = "invalid device pass" });
            return;
        }
        if (!_userIds.TryGetValue(Text(body, "email"), out string? user))
        {
            Reply(c, 404, new { error = "no such user" });
            return;
        }
        string token = NewToken();
        string prefix = $"{user}/{device}/";
        lock (_lock) _accessTokens[token] = prefix;
        Reply(c, 200, new { accessToken = token, bucketPath = "uploads/" + prefix });
    }

    private void Notify(HttpListenerContext c, JsonElement body)
    {
        string email = Text(body, "email");
        if (email.Length == 0 || body.GetProperty("files").GetArrayLength() == 0)
        {
            Reply(c, 400, new { error = "an email needs an address and files" });
            return;
        }
        lock (_lock) File.AppendAllText(OutboxPath, body.GetRawText().Replace("\n", "") + "\n");
        Reply(c, 200, new { sent = true });
    }

    /// <summary>tus 1.0.0: create (POST), offset (HEAD) and append (PATCH).</summary>
    private void Tus(HttpListenerContext c, string id)
    {
        HttpListenerRequest req = c.Request;
        string? prefix = Authorized(req);
        if (prefix is null)
        {
            Reply(c, 401, new { error = "invalid access token" });
            return;
        }

        if (req.HttpMethod == "POST" && id.Length == 0)
        {
            var metadata = (req.Headers["Upload-Metadata"] ?? "").Split(',')
                .Select(pair => pair.Trim().Split(' '))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0], kv => Encoding.UTF8.GetString(Convert.FromBase64String(kv[1])));
            if (!long.TryParse(req.Headers["Upload-Length"], out long length) || length < 0 ||
                !metadata.TryGetValue("bucketName", out string? bucket) || !metadata.TryGetValue("objectName", out string? name))
            {
                Reply(c, 400, new { error = "Upload-Length, bucketName and objectName are required" });
                return;
            }
            if (!InBucket(bucket, name, prefix))
            {
                Reply(c, 403, new { error = "object outside the caller's folder" });
                return;
            }
            // A limit of 0 lets any length through, whereas Supabase Storage always enforces a
            // project-wide maximum file size.
            if (_maxObjectBytes > 0 && length > _maxObjectBytes)
            {
                Reply(c, 413, new { error = "Payload too large", message = "The object exceeded the maximum allowed size" });
                return;
            }
            string uploadId = NewToken();
            string partial = Path.Combine(Directory.CreateDirectory(Path.Combine(_dataFolder, ".tus")).FullName, uploadId);
            File.WriteAllBytes(partial, Array.Empty<byte>());
            lock (_lock) _uploads[uploadId] = new Upload(prefix, ObjectFile(bucket, name), partial, length);
            c.Response.Headers["Location"] = $"{Url}{TusPath}/{uploadId}";
            TusReply(c, 201, null);
            return;
        }

        Upload? upload;
        lock (_lock) _uploads.TryGetValue(id, out upload);
        if (upload is null || upload.Prefix != prefix)
        {
            Reply(c, 404, new { error = "no such upload" });
            return;
        }

        lock (upload)
        {
            if (req.HttpMethod == "HEAD")
            {
                c.Response.Headers["Upload-Length"] = upload.Length.ToString();
                TusReply(c, 200, upload.Offset);
            }
            else if (req.HttpMethod == "PATCH")
            {
                if (req.ContentType != "application/offset+octet-stream")
                    TusReply(c, 415, null);
                else if (req.Headers["Upload-Offset"] != upload.Offset.ToString() || upload.Offset == upload.Length)
                    TusReply(c, 409, null);
                else
                {
                    byte[] bytes = ReadBody(req);
                    if (upload.Offset + bytes.Length > upload.Length)
                    {
                        TusReply(c, 400, null);
                        return;
                    }
                    using (var file = new FileStream(upload.PartialPath, FileMode.Append)) file.Write(bytes, 0, bytes.Length);
                    upload.Offset += bytes.Length;
                    if (upload.Offset == upload.Length)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(upload.ObjectFile)!);
                        File.Copy(upload.PartialPath, upload.ObjectFile, overwrite: true);
                        File.Delete(upload.PartialPath);
                    }
                    TusReply(c, 204, upload.Offset);
                }
            }
            else
                TusReply(c, 405, null);
        }
    }

    /// <summary>The manifest and any other object: GET (404 while there is none) and upsert (POST).</summary>
    private void StoredObject(HttpListenerContext c, string bucketAndName)
    {
        string? prefix = Authorized(c.Request);
        int slash = bucketAndName.IndexOf('/');
        if (prefix is null || slash < 0)
        {
            Reply(c, prefix is null ? 401 : 400, new { error = prefix is null ? "invalid access token" : "bucket and object name required" });
            return;
        }
        string bucket = bucketAndName.Substring(0, slash), name = bucketAndName.Substring(slash + 1);
        if (!InBucket(bucket, name, prefix))
        {
            Reply(c, 403, new { error = "object outside the caller's folder" });
            return;
        }

        string file = ObjectFile(bucket, name);
        // Only GET and an upserting POST are served, with 405 for anything else; Supabase Storage
        // also accepts a plain POST that creates an object, a PUT that replaces it and a DELETE.
        if (c.Request.HttpMethod == "GET")
        {
            // The content type here depends only on whether the path ends in .json, whereas
            // Supabase Storage returns the content type stored with the object at upload.
            if (!File.Exists(file))
                Reply(c, 404, new { statusCode = "404", error = "not_found", message = "Object not found" });
            else
                Send(c, 200, File.ReadAllBytes(file), c.Request.Url.AbsolutePath.EndsWith(".json") ? "application/json" : "application/octet-stream");
        }
        else if (c.Request.HttpMethod == "POST" && c.Request.Headers["x-upsert"] == "true")
        {
            byte[] bytes = ReadBody(c.Request);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            lock (_lock) File.WriteAllBytes(file, bytes);
            Reply(c, 200, new { Key = bucketAndName });
        }
        else
            Reply(c, 405, new { error = "only GET and upsert" });
    }

    /// <summary>The object prefix that the request's access token may write, or null.</summary>
    private string? Authorized(HttpListenerRequest req)
    {
        string auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_lock) return _accessTokens.TryGetValue(auth.Substring(7), out string? prefix) ? prefix : null;
    }

    private static bool InBucket(string bucket, string name, string prefix) =>
        bucket == "uploads" && name.StartsWith(prefix, StringComparison.Ordinal) && !name.Contains("..");

    private static string NewToken() => Guid.NewGuid().ToString("N");

    private static string Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static JsonElement ReadJson(HttpListenerRequest req)
    {
        using var document = JsonDocument.Parse(ReadBody(req));
        return document.RootElement.Clone();
    }

    private static byte[] ReadBody(HttpListenerRequest req)
    {
        using var buffer = new MemoryStream();
        req.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static void TusReply(HttpListenerContext c, int status, long? offset)
    {
        c.Response.Headers["Tus-Resumable"] = "1.0.0";
        if (offset is { } o) c.Response.Headers["Upload-Offset"] = o.ToString();
        Send(c, status, Array.Empty<byte>(), null);
    }

    private static void Reply(HttpListenerContext c, int status, object body) =>
        Send(c, status, JsonSerializer.SerializeToUtf8Bytes(body), "application/json");

    private static void Send(HttpListenerContext c, int status, byte[] body, string? contentType)
    {
        c.Response.StatusCode = status;
        if (contentType is not null) c.Response.ContentType = contentType;
        c.Response.ContentLength64 = body.Length;
        if (body.Length > 0) c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    private sealed class Upload
    {
        public Upload(string prefix, string objectFile, string partialPath, long length)
        {
            Prefix = prefix;
            ObjectFile = objectFile;
            PartialPath = partialPath;
            Length = length;
        }

        public string Prefix { get; }
        public string ObjectFile { get; }
        public string PartialPath { get; }
        public long Length { get; }
        public long Offset { get; set; }
    }
}
