namespace RallyConv;

/// <summary>
/// Where the game's files and the CD's music come from: a disc image, or the folder of the
/// game's exe on the disc.
/// </summary>
public abstract class GameSource : IDisposable
{
    /// <summary>The folder that holds the game's files on the disc its exe is from.</summary>
    public const string GameDir = "SRALLY";
    /// <summary>The game's exe's name on the disc its files are from.</summary>
    public const string ExeName = "RALLY.EXE";
    /// <summary>
    /// This is shown in the log as "Source: ..." before converting.
    /// </summary>
    public string Description = "";
    public readonly List<AudioTrack> Audio = new();

    /// <summary>Which disc this is; empty if it is not known.</summary>
    public string Region = "";

    public abstract IEnumerable<string> GameFiles();
    public abstract byte[] ReadGameFile(string rel); // the whole file, by its relative path
    public virtual void Dispose() { }

    /// <summary>
    /// Open a game source from the path the person chose: a .cue, a .bin or .img (read with the CUE
    /// sheet that goes with it when there is one, else only its data track), an .iso (only the data
    /// track, no music) or the game's .exe (its folder is read).
    /// </summary>
    public static GameSource Open(string path, Action<string> log)
    {
        // The extension alone picks the reader, compared in lower case so ".BIN" also works.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".cue":
                return new DiscImageSource(CueSheet.Parse(path), log);
            case ".bin":
            case ".img":
                {
                    var cue = Path.ChangeExtension(path, ".cue");
                    // A CUE of the same name comes first. Otherwise the first .cue in the folder
                    // whose text contains this file's name (any case) is used.
                    if (!File.Exists(cue))
                        // a CUE sheet in the same folder that names this file
                        cue = Directory.GetFiles(Path.GetDirectoryName(path)!, "*.cue")
                            .FirstOrDefault(c => File.ReadAllText(c).Contains(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
                    if (cue != null)
                    {
                        log("Using the CUE sheet " + Path.GetFileName(cue));
                        return new DiscImageSource(CueSheet.Parse(cue), log);
                    }
                    log("No CUE sheet next to the BIN: only the data track is read (no music).");
                    // Without a CUE the sector size is guessed from the file: 2352 for raw
                    // sectors, else 2048.
                    return new DiscImageSource(CueSheet.SingleData(path, FileSectorSource.LooksRaw(path) ? 2352 : 2048), log);
                }
            case ".iso":
                log("An ISO holds only the data track: the CD music is not in it.");
                // An .iso can also hold raw 2352-byte sectors, so it is checked the same way.
                return new DiscImageSource(CueSheet.SingleData(path, FileSectorSource.LooksRaw(path) ? 2352 : 2048), log);
            case ".exe":
                // The exe's own folder is read, so the other game files must sit beside it.
                return new FolderSource(Path.GetDirectoryName(path)!, log);
            default:
                throw new InvalidDataException("Choose a .cue, .bin, .iso or the game's .exe.");
        }
    }
}
