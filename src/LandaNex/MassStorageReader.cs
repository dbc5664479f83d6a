namespace LandaNex;

using System.IO;

/// <summary>Totals of the audio found on a mounted BAIR volume.</summary>
internal readonly record struct StorageSummary(
    string DrivePath,
    IReadOnlyList<RecordingSession> Sessions,
    long TotalAudioBytes,
    long DriveCapacityBytes,
    long DriveUsedBytes)
{
    /// <summary>Every file of every session, in session order.</summary>
    public IReadOnlyList<AudioFile> Files => [.. Sessions.SelectMany(s => s.Files)];
}

/// <summary>Lists recording sessions from a mounted BAIR volume.</summary>
internal static class MassStorageReader
{
    /// <summary>Walks every immediate subfolder of <paramref name="drivePath"/>.</summary>
    public static Task<StorageSummary> ReadAsync(string drivePath, CancellationToken ct = default) =>
        Task.Run(() => Read(drivePath), ct);

    private static StorageSummary Read(string drivePath)
    {
        // Normalises the trailing separator, so "E:", "E:/" and "E:\" all become "E:\". A bare
        // "E:" would otherwise mean the current directory on that drive.
        string root = drivePath.TrimEnd('\\', '/') + "\\";
        var drive = new DriveInfo(Path.GetPathRoot(root) ?? root);
        var sessions = new List<RecordingSession>();

        // Only immediate subfolders count. .bair files on the root or deeper are not listed, and
        // folders holding none are dropped.
        foreach (string dir in Directory.EnumerateDirectories(root))
        {
            string name = Path.GetFileName(dir);
            var files = new List<AudioFile>();
            foreach (string file in Directory.EnumerateFiles(dir, "*.bair", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(file);
                files.Add(new AudioFile(info.Name, file, info.Length, name));
            }
            if (files.Count > 0)
                sessions.Add(new RecordingSession(name, SessionFolderParser.ParseFolderTimestamp(name), dir, files));
        }

        // Folders whose names did not parse carry DateTime.MinValue and so sort first.
        sessions.Sort((a, b) => a.RecordedAt.CompareTo(b.RecordedAt));
        long total = sessions.Sum(s => s.Files.Sum(f => f.SizeBytes));
        // Used space is total minus free, so it covers everything on the volume, not only audio.
        return new StorageSummary(drivePath, sessions, total, drive.TotalSize, drive.TotalSize - drive.TotalFreeSpace);
    }
}

/// <summary>Name-only parsing, kept free of <see cref="DriveInfo"/> for direct testing.</summary>
internal static class SessionFolderParser
{
    /// <summary>
    /// A session folder must carry a verified timestamp or none, so a malformed name yields
    /// <see cref="DateTime.MinValue"/>, never a confident guess.
    /// </summary>
    internal static DateTime ParseFolderTimestamp(string folderName)
    {
        DateTime Unavailable = DateTime.MinValue;
        int cut = folderName.LastIndexOf('_');
        // The part after the last underscore must be exactly six characters, read as HHmmss;
        // "141502" gives 14:15:02.
        if (cut < 0 || folderName.Length - cut - 1 != 6)
            return Unavailable;

        string date = folderName[..cut];
        string clock = folderName[(cut + 1)..];

        if (date.Length < "yyyy-MM-dd".Length)
            return Unavailable;
        // Only the last ten characters before the underscore are read as the date, so any prefix
        // is accepted.
        string day = date[^"yyyy-MM-dd".Length..];
        if (!DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
            return Unavailable;
        if (!int.TryParse(clock[..2], out int h) || !int.TryParse(clock.Substring(2, 2), out int m) || !int.TryParse(clock.Substring(4, 2), out int s))
            return Unavailable;

        // Kind stays Unspecified because the name carries no zone.
        return DateTime.SpecifyKind(parsedDate.AddHours(h).AddMinutes(m).AddSeconds(s), DateTimeKind.Unspecified);
    }
}
