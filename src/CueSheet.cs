/*
 * Parses a CUE sheet line by line into a list of tracks. A FILE line sets the current image file
 * and byte order, a TRACK line starts a track that takes both, and the INDEX lines that follow set
 * that track's start sectors. After the whole sheet is read, each track's End is set from the
 * start of the next track in the same file. A sheet with no data track is rejected. SingleData
 * makes a one-track sheet for an image that has no CUE sheet.
 */
using System.Globalization;

namespace RallyConv;

/// <summary>The CUE sheet that describes a CD image: tracks in those BIN files.</summary>
public sealed class CueSheet
{
    public sealed class Track
    {
        public int Number;
        public string File;
        public bool Audio;
        /// <summary>
        /// A track type ending in /2048 or /2336 sets that size. Any other type keeps 2352, so
        /// MODE1/2352 and AUDIO both read 2352 bytes per sector.
        /// </summary>
        public int SectorSize = 2352; // bytes in the image
        public bool BigEndian;        // MOTOROLA byte order
        /// <summary>
        /// Index0 stays -1 when the sheet gives no INDEX 00 for the track.
        /// </summary>
        public long Index0 = -1, Index1; // sectors; INDEX 00 when given, INDEX 01
        /// <summary>
        /// Stays -1 when no later track shares this file, as for the last track of each file.
        /// </summary>
        public long End = -1;            // first sector of the next track in the same file
    }

    public readonly List<Track> Tracks = new();

    public static CueSheet Parse(string path)
    {
        var cue = new CueSheet();
        var dir = Path.GetDirectoryName(path)!;
        string? file = null;
        bool big = false;
        Track? t = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
            {
                int q = line.IndexOf('"'), q2 = line.LastIndexOf('"');
                // Without a pair of quotes, the name is the second space-separated word, so an
                // unquoted name that contains spaces is cut short.
                var name = q >= 0 && q2 > q ? line[(q + 1)..q2] : line.Split(' ')[1];
                file = Path.Combine(dir, name);
                // The byte order comes only from the last word of the FILE line, as in FILE
                // "x.bin" MOTOROLA.
                big = line.EndsWith("MOTOROLA", StringComparison.OrdinalIgnoreCase);
                if (!File.Exists(file))
                    throw new FileNotFoundException("The CUE sheet names a missing file: " + name);
            }
            else if (line.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                t = new Track { Number = int.Parse(parts[1], CultureInfo.InvariantCulture), File = file!, BigEndian = big };
                // A TRACK line with no type counts as audio. For example, MODE1/2048 is not audio
                // and gives a sector size of 2048.
                var type = parts.Length > 2 ? parts[2].ToUpperInvariant() : "AUDIO";
                t.Audio = type == "AUDIO";
                if (type.EndsWith("/2048")) t.SectorSize = 2048;
                else if (type.EndsWith("/2336")) t.SectorSize = 2336;
                cue.Tracks.Add(t);
            }
            else if (line.StartsWith("INDEX ", StringComparison.OrdinalIgnoreCase) && t != null)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var m = parts[2].Split(':');
                // Converts minutes:seconds:frames at 75 frames per second, so 01:02:03 gives
                // (1*60+2)*75+3 = 4653.
                long sector = (long.Parse(m[0]) * 60 + long.Parse(m[1])) * 75 + long.Parse(m[2]);
                // Index numbers other than 00 and 01 are ignored.
                if (parts[1] == "00") t.Index0 = sector;
                else if (parts[1] == "01") t.Index1 = sector;
            }
        }
        // each track's length is up to the next one's start (in this file)
        for (int i = 0; i < cue.Tracks.Count; i++)
        {
            var tr = cue.Tracks[i];
            if (i + 1 < cue.Tracks.Count && cue.Tracks[i + 1].File == tr.File)
            {
                var next = cue.Tracks[i + 1];
                // INDEX 00 is used when the next track has one, so that track's pregap is not
                // counted as part of this track.
                tr.End = next.Index0 >= 0 ? next.Index0 : next.Index1;
            }
        }
        // An all-audio sheet fails here even though it parsed without error.
        if (!cue.Tracks.Any(x => !x.Audio))
            throw new InvalidDataException("The CUE sheet has no data track.");
        return cue;
    }

    public static CueSheet SingleData(string path, int sectorSize) => new() { Tracks = { new Track { Number = 1, File = path, Audio = false, SectorSize = sectorSize } } };
}
