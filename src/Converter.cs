using System.Security.Cryptography;
using System.Text;
using NAudio.Lame;
using NAudio.Wave;

namespace RallyConv;

/// <summary>
/// Converts the game's retail PC CD into the Direct3D-patched game files the port boots: the game files from
/// the disc, the files the Direct3D patch replaces, and the CD audio tracks as MP3.
/// </summary>
public sealed class Converter
{
    /// <summary>The Direct3D build the port boots, and the md5 of the one this converter makes.</summary>
    public const string PortExe = "RALLYD3D.EXE";
    public const string PortExeMd5 = "8cc247a15d40e10b4d300848308ce6cb";
    public const string DataDir = "segarallychpc";

    /// <summary>RALLY.EXE md5 -> the region of the CD it comes from.</summary>
    public static readonly Dictionary<string, string> CdExes = new()
    {
        ["dc88027e70b4a34f83b6753f52050553"] = "USA",
        ["4a59c82bd8bb4f59667351f6543ae9bf"] = "Europe",
        ["2f2860e0e91102a6cf7c376fbfe6fdcc"] = "Europe (rerelease)",
        ["1892771fe26f38905ea219cffcb57921"] = "Europe v2.11 / Xplosiv",
        ["36cf75ae33869bb06583b26b9002bea5"] = "Japan",
    };

    /// <summary>
    /// Hashes that are recognised but refused, so the log can say what the file is instead of a
    /// generic rejection.
    /// </summary>
    private static readonly Dictionary<string, string> KnownOther = new()
    {
        ["bdd18610c1e2593882d3d41662994df4"] = "RALLYD3D.EXE of the Direct3D patch",
        [PortExeMd5] = "the RALLYD3D.EXE this converter makes (already converted)",
        ["972b10890b01c45bc915534208feebc7"] = "a RALLY.EXE changed after the CD (a patch or No-CD change)",
    };

    /// <summary>Files the Direct3D patch expects under an 8.3 name, with the names they may have instead.</summary>
    private static readonly (string dest, string[] srcs)[] Aliases =
    {
        ("SCROBJ\\VSBEST~1.BMP", new[] { "SCROBJ\\VSBESTLAP.BMP", "SCROBJ\\VSBESTLA.BMP" }),
    };

    /// <summary>
    /// Lower-case hex, the form the md5 keys above are written in.
    /// </summary>
    public static string Md5Hex(byte[] d) => Convert.ToHexString(MD5.HashData(d)).ToLowerInvariant();

    /// <summary>
    /// No-op defaults let callers leave the callbacks unset.
    /// </summary>
    public Action<string> Log = _ => { };
    public Action<int, string> Progress = (_, _) => { };
    public int Bitrate = 192;
    public bool Music = true;

    /// <summary>Opens a source and checks it is a retail Sega Rally Championship PC CD. Returns the source with
    /// its region set, or null.</summary>
    public GameSource? OpenAndCheck(string input, out string? md5)
    {
        // Stays null when RALLY.EXE is missing and the exception propagates.
        md5 = null;
        var src = GameSource.Open(input, Log);
        try
        {
            // Only a file whose whole name is RALLY.EXE counts, in any case.
            var exe = src.GameFiles().FirstOrDefault(f => f.Equals(GameSource.ExeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("The game's exe (SRALLY\\RALLY.EXE) is not on this disc.");
            md5 = Md5Hex(src.ReadGameFile(exe));
            Log($"RALLY.EXE: md5 {md5}");

            if (CdExes.TryGetValue(md5, out var region))
            {
                Log($"Sega Rally Championship PC, {region} CD.");
                src.Region = region;
                return src;
            }
            if (KnownOther.TryGetValue(md5, out var other))
                Log($"This is {other}. Use the files from the original CD instead.");
            else
                Log("This is not the RALLY.EXE of a retail Sega Rally Championship CD.");
            // Unrecognised sources are disposed here, so the caller gets null and must not dispose
            // again.
            src.Dispose();
            return null;
        }
        catch
        {
            // Any failure releases the opened source before rethrowing.
            src.Dispose();
            throw;
        }
    }

    public void Run(GameSource src, string outRoot, CancellationToken ct)
    {
        // The README's layout relies on this data/segarallychpc path.
        var dest = Path.Combine(outRoot, "data", DataDir);
        Directory.CreateDirectory(dest);

        var patches = Patch.Load();
        // Case-insensitive, so a disc file matching a patch target only in case is still left to
        // the patch.
        var targets = new HashSet<string>(patches.Select(p => p.Target), StringComparer.OrdinalIgnoreCase);

        // 1. every game file on the disc the patch does not replace, as it is.
        var copies = src.GameFiles().Where(f => !targets.Contains(f) && !f.Equals(GameSource.ExeName, StringComparison.OrdinalIgnoreCase)).ToList();
        Log($"Copying {copies.Count} game files...");
        for (int i = 0; i < copies.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            Write(dest, copies[i], src.ReadGameFile(copies[i]));
            // Copying fills 0-25%, reported every 25 files: file 500 of 1000 gives 500*25/1000 =
            // 12.
            if (i % 25 == 0) Progress(i * 25 / Math.Max(1, copies.Count), "Copying game files");
        }

        // 2. what the Direct3D patch changes, each from a source whose md5 matches.
        Log("Adding the Direct3D patch and the mod...");
        // Maps a name in any case to the disc's own spelling.
        var onDisc = src.GameFiles().ToDictionary(f => f, f => f, StringComparer.OrdinalIgnoreCase);
        // Each source is read and hashed at most once, even when several entries share it; a file
        // absent from the disc is cached as null data.
        var cache = new Dictionary<string, (byte[]? data, byte[] md5)>(StringComparer.OrdinalIgnoreCase);
        (byte[]? data, byte[] md5) Source(string rel)
        {
            if (!cache.TryGetValue(rel, out var v))
            {
                byte[]? d = onDisc.TryGetValue(rel, out var game) ? src.ReadGameFile(game) : null;
                // The hash is null when the data is, and is only compared after the data is
                // checked.
                cache[rel] = v = (d, d != null ? MD5.HashData(d) : null)!;
            }
            return v;
        }

        // Each target is made from the first of its entries that is whole or whose source on the disc matches.
        var byTarget = patches.GroupBy(p => p.Target, StringComparer.OrdinalIgnoreCase).ToList();
        int done = 0, madeFiles = 0;
        foreach (var g in byTarget)
        {
            ct.ThrowIfCancellationRequested();
            PatchEntry? hit = null;
            // Whole entries take no source, so Apply gets an empty array for them.
            byte[] hitData = Array.Empty<byte>();
            foreach (var p in g)
            {
                // Entry order decides: the first whole or md5-matching entry wins.
                if (p.Whole) { hit = p; break; }
                var (data, md5) = Source(p.Source);
                if (data != null && md5.AsSpan().SequenceEqual(p.SourceMd5)) { hit = p; hitData = data; break; }
            }
            // One unmatched target stops the run; files already written stay.
            if (hit == null)
                throw new InvalidDataException(
                    $"No matching file on the disc for {g.Key} (from {g.First().Source}).");

            var made = hit.Apply(hitData);
            Write(dest, hit.Target, made);
            madeFiles++;
            if (hit.Target.Equals(PortExe, StringComparison.OrdinalIgnoreCase))
                Log($"  {PortExe}: ok (md5 {Md5Hex(made)}, from the disc's {GameSource.ExeName})");
            // Patching fills 25-40%, every 10th target: 50 of 100 gives 25 + 50*15/100 = 32.
            if (++done % 10 == 0) Progress(25 + done * 15 / byTarget.Count, "Adding the Direct3D patch");
        }
        Log($"  {madeFiles} files made, every one checked (md5).");

        // 3. name aliases for files the Direct3D patch expects under a different 8.3 name.
        foreach (var (dst, srcs) in Aliases)
        {
            // Looks in the output folder, ignoring case, not on the disc.
            if (InOutput(dst)) continue;
            var o = srcs.FirstOrDefault(InOutput);
            if (o == null) { Log($"WARNING: {dst} is missing."); continue; }
            // Moved rather than copied, so only the 8.3 name remains.
            var data = File.ReadAllBytes(OutputPath(o));
            File.Delete(OutputPath(o));
            File.WriteAllBytes(Path.Combine(dest, dst), data);
            Log($"  {dst.Replace('\\', '/')}: from {Path.GetFileName(o)}");
        }

        bool InOutput(string rel)
        {
            var p = Path.Combine(dest, rel);
            var dir = Path.GetDirectoryName(p)!;
            return Directory.Exists(dir) && Directory.GetFiles(dir).Any(f =>
                string.Equals(Path.GetFileName(f), Path.GetFileName(p), StringComparison.OrdinalIgnoreCase));
        }
        string OutputPath(string rel) => Path.Combine(dest, rel);

        Progress(40, "Game files ready");

        // 4. the music: the CD's audio tracks from track 2 on, as MP3.
        var tracks = src.Audio.Where(t => t.Number >= 2).OrderBy(t => t.Number).ToList();
        // Track 1 is the data track, hence music from track 2.
        if (!Music)
            Log("Music skipped (--no-music).");
        else if (tracks.Count == 0)
            Log("WARNING: no CD audio tracks - the game will have no music. Use a BIN/CUE or the CD itself.");
        else
        {
            var bgm = Path.Combine(dest, "BGM");
            Directory.CreateDirectory(bgm);
            Log($"Encoding {tracks.Count} music tracks to MP3 ({Bitrate} kbps)...");
            int doneT = 0;
            // Keeps one core free, but never drops below one worker.
            var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            Parallel.ForEach(tracks, po, t =>
            {
                EncodeTrack(t, Path.Combine(bgm, $"{t.Number:00}.mp3"), ct);
                // Tracks finish on several threads, so the count is atomic; Log and Progress are
                // also called from those threads.
                int d = Interlocked.Increment(ref doneT);
                // CD audio runs 75 sectors per second: 13500 sectors = 180 s = 3:00.
                Log($"  track {t.Number:00}: {t.Sectors / 75 / 60}:{t.Sectors / 75 % 60:00}");
                // Encoding fills 40-100%.
                Progress(40 + d * 60 / tracks.Count, $"Encoding music ({d}/{tracks.Count})");
            });
            // A short track count only warns; the run still completes.
            if (tracks.Count < 22)
                Log($"WARNING: the retail CDs have 22 music tracks, this source has {tracks.Count}.");
        }

        File.WriteAllText(Path.Combine(outRoot, "README.txt"),
            "Sega Rally Championship - the game files for the port\r\n\r\n" +
            "PS VITA / PS TV: copy the \"data\" folder to the root of ux0: (it merges with the\r\n" +
            "existing ux0:data folder). The game files must end up in ux0:data/segarallychpc/.\r\n" +
            "Then install the port's VPK.\r\n\r\n" +
            "XBOX 360: copy the CONTENTS of data\\segarallychpc into the folder of default.xex\r\n" +
            "(RALLYD3D.EXE, BGM, MODELS, ... next to it). A data\\segarallychpc folder beside\r\n" +
            "default.xex works too.\r\n\r\n" +
            "WINDOWS: put SegaRallyChPC.exe in this folder, next to \"data\", and run it.\r\n");
        Progress(100, "Done");
    }

    private static void Write(string dest, string rel, byte[] data)
    {
        // The trailing separator stops a sibling such as "segarallychpcX" from passing the prefix
        // test.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dest)) + Path.DirectorySeparatorChar;
        var p = Path.GetFullPath(Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar)));
        // Rejects names that use ".." or a rooted path to land outside dest.
        if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The file name {rel} points outside the game folder.");
        var dir = Path.GetDirectoryName(p)!;
        Directory.CreateDirectory(dir);
        // Drop files of the same name in a different case first.
        foreach (var f in Directory.GetFiles(dir))
        {
            // Leaves only one spelling of the name, the one being written.
            if (string.Equals(Path.GetFileName(f), Path.GetFileName(p), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Path.GetFileName(f), Path.GetFileName(p), StringComparison.Ordinal))
                File.Delete(f);
        }
        File.WriteAllBytes(p, data);
    }

    private void EncodeTrack(AudioTrack t, string path, CancellationToken ct)
    {
        // The track's raw sectors are 16-bit 44.1 kHz stereo audio, encoded 64 sectors at a time into a
        // temporary file that replaces the target when done.
        var part = path + ".part";
        using (var fs = File.Create(part))
        using (var w = new LameMP3FileWriter(fs, new WaveFormat(44100, 16, 2), Bitrate, null))
        {
            // 64 raw audio sectors of 2352 bytes; 2352 * 75 = 176400 bytes per second = 44100 Hz *
            // 2 bytes * 2 channels.
            var buf = new byte[2352 * 64];
            long sector = 0;
            while (sector < t.Sectors)
            {
                ct.ThrowIfCancellationRequested();
                int got = t.Read(sector, 64, buf);
                // A short or failed read ends the track early with what was read.
                if (got <= 0) break;
                w.Write(buf, 0, got * 2352);
                sector += got;
            }
        }
        // A cancelled or failed encode leaves only the .part file, never a partial .mp3.
        File.Move(part, path, true);
    }
}
