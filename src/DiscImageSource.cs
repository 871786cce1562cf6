/*
 * Builds a game source from a cue sheet: the first data track is parsed as ISO 9660, its files
 * under GameDir become the game files, and each audio track with at least one sector is read
 * straight from its .bin file.
 */
namespace RallyConv;

/// <summary>A .bin/.cue pair decoded in-process: data track (or 2048-byte .iso) as
/// 2048-byte user data, everything else as raw 2352-byte audio sectors.</summary>
public sealed class DiscImageSource : GameSource
{
    private readonly Iso9660 _iso;
    private readonly ISectorSource _data;
    private readonly Dictionary<string, IsoFile> _game = new(StringComparer.OrdinalIgnoreCase);

    public DiscImageSource(CueSheet cue, Action<string> log)
    {
        // First throws if the cue sheet has no data track.
        var dataTrack = cue.Tracks.First(t => !t.Audio);
        _data = new FileSectorSource(dataTrack.File, dataTrack.Index1, dataTrack.SectorSize);
        // On a parse failure the sector source is disposed before rethrowing, since the object is
        // never built and Dispose never runs.
        try { _iso = new Iso9660(_data); }
        catch { _data.Dispose(); throw; }
        foreach (var f in _iso.Files)
            if (f.Path.StartsWith(GameDir + "/", StringComparison.OrdinalIgnoreCase))
                _game[f.Path[(GameDir.Length + 1)..]] = f;

        foreach (var t in cue.Tracks.Where(t => t.Audio))
        {
            long total = new FileInfo(t.File).Length / 2352;
            // A negative End means the track runs to the end of its file.
            long end = t.End >= 0 ? t.End : total;
            if (end > t.Index1)
                Audio.Add(new BinAudio { Number = t.Number, File = t.File, Start = t.Index1,
                    Sectors = end - t.Index1, Big = t.BigEndian });
        }
        Description = $"disc image: {_iso.Files.Count} files, {Audio.Count} audio tracks";
    }

    public override IEnumerable<string> GameFiles() => _game.Keys;
    public override byte[] ReadGameFile(string rel) =>
        _game.TryGetValue(rel, out var f) ? _iso.Read(f) : throw new FileNotFoundException(rel);
    public override void Dispose() => _data.Dispose();

    private sealed class BinAudio : AudioTrack
    {
        public required string File;
        public long Start;
        public bool Big;

        public override int Read(long first, int count, byte[] buf)
        {
            long n = Math.Min(count, Sectors - first);
            if (n <= 0) return 0;
            // The file is reopened on each call, and the loop is needed because a single Read may
            // return fewer bytes than requested.
            using var fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            fs.Position = (Start + first) * 2352;
            int want = (int)n * 2352, got = 0;
            while (got < want)
            {
                int r = fs.Read(buf, got, want - got);
                if (r <= 0) break;
                got += r;
            }
            if (Big)
                for (int i = 0; i + 1 < got; i += 2)
                    (buf[i], buf[i + 1]) = (buf[i + 1], buf[i]);
            // A trailing partial sector at end of file is not counted.
            return got / 2352;
        }
    }
}
