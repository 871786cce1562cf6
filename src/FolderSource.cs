using System.IO;

namespace RallyConv;

/// <summary>Game data read from a folder, plus the CD-DA tracks of the optical drive the
/// folder lives on; those are read back raw through the drive, using its table of
/// contents for the track layout.</summary>
public sealed class FolderSource : GameSource
{
    private readonly string _dir;
    private CdDrive? _drive;

    public FolderSource(string dir, Action<string> log)
    {
        _dir = dir;
        // A relative dir is resolved against the working directory, e.g. "D:\".
        string root = Path.GetPathRoot(Path.GetFullPath(dir)) ?? "";
        // Any failure here is only logged, so the game files stay readable without audio.
        try
        {
            var di = new DriveInfo(root);
            if (di.DriveType == DriveType.CDRom)
            {
                // "D:\" becomes "D:" for the \\.\ device path.
                _drive = new CdDrive(root.TrimEnd('\\', '/'));
                Audio.AddRange(_drive.AudioTracks());
                log($"CD drive {root}: {Audio.Count} audio tracks");
            }
            else log("The exe is not on a CD drive: the music can only be read from the CD (or a BIN/CUE).");
        }
        catch (Exception e) { log("Could not read the CD's audio tracks: " + e.Message); }
        Description = "folder " + dir;
    }

    public override IEnumerable<string> GameFiles() =>
        Directory.EnumerateFiles(_dir, "*", SearchOption.AllDirectories)
                 .Select(p => Path.GetRelativePath(_dir, p).Replace('\\', '/'));
    public override byte[] ReadGameFile(string rel) => File.ReadAllBytes(Path.Combine(_dir, rel));
    public override void Dispose() => _drive?.Dispose();
}
