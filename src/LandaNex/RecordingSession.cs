namespace LandaNex;

/// <summary>
/// One recording session on the box: a folder with the audio files stored in it.
/// </summary>
internal readonly record struct RecordingSession(
    string FolderName,
    DateTime RecordedAt,
    string FolderPath,
    IReadOnlyList<AudioFile> Files);

/// <summary>An audio file stored by the Ixritix.</summary>
internal readonly record struct AudioFile(
    string FileName,
    string FullPath,
    long SizeBytes,
    string SessionFolderName = "");
