/*
 * Runs Converter directly on images built by Images, collects the Log and Progress callbacks into
 * lists, and checks the files it writes. One test traces a BIN/CUE through to the data folder, its
 * MP3 tracks and the README. Another shows Run finishing when music is turned off or the source
 * has no audio tracks. The last applies a hand-built PatchEntry to short ASCII byte arrays.
 */
using System.Security.Cryptography;

namespace RallyConv.Tests;

/// <summary>The conversion, begun behind the md5 check that no made file passes, as MainForm and
/// Program call it.</summary>
public class ConverterTests
{
    [Fact]
    public void ConvertsABinCueIntoTheGameFolder()
    {
        using var img = new Images();
        var output = Path.Combine(img.Dir, "out");
        var log = new List<string>();
        var progress = new List<int>();
        using (var src = GameSource.Open(img.BinCue(), log.Add))
            new Converter { Log = s => { lock (log) log.Add(s); }, Progress = (p, _) => { lock (progress) progress.Add(p); }, Bitrate = 128 }
                .Run(src, output, CancellationToken.None);

        var data = Path.Combine(output, "data", "segarallychpc");
        var files = Directory.GetFiles(data, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(data.Length + 1).Replace('\\', '/')).OrderBy(f => f);
        // Only tracks 02 and 03 become MP3s, since track 01 is the data track, and VSBESTLAP.BMP
        // is written under the short name VSBEST~1.BMP.
        Assert.Equal(new[] { "BGM/02.mp3", "BGM/03.mp3", "MODELS/CAR.DAT", "SCROBJ/VSBEST~1.BMP" }, files);
        Assert.Equal(Images.Game["MODELS/CAR.DAT"], File.ReadAllBytes(Path.Combine(data, "MODELS", "CAR.DAT")));
        Assert.Equal(Images.Game["SCROBJ/VSBESTLAP.BMP"], File.ReadAllBytes(Path.Combine(data, "SCROBJ", "VSBEST~1.BMP")));
        foreach (var mp3 in new[] { "02.mp3", "03.mp3" })
        {
            var head = File.ReadAllBytes(Path.Combine(data, "BGM", mp3));
            // An MPEG-1 Layer III frame header; bitrate index 9 is 128 kbps.
            Assert.Equal(0xFF, head[0]);
            // The low bit of the second byte is the CRC-protection flag, which may be either
            // value, so it is masked off; what remains, 0xFA, holds the sync, MPEG-1 and Layer III
            // bits.
            Assert.Equal(0xFA, head[1] & 0xFE);
            Assert.Equal(9, head[2] >> 4);
        }
        Assert.True(File.Exists(Path.Combine(output, "README.txt")));
        Assert.Equal(100, progress.Last());
        // Track 02 runs 75 sectors, from its INDEX 01 to track 03's INDEX 00, and 75 sectors make
        // one second, hence 0:01.
        Assert.Contains("  track 02: 0:01", log);
    }

    [Fact]
    public void MusicSkippedOrMissingStillFinishes()
    {
        using var img = new Images();
        var log = new List<string>();
        using (var src = GameSource.Open(img.BinCue(), log.Add))
            new Converter { Log = log.Add, Music = false }.Run(src, Path.Combine(img.Dir, "skipped"), CancellationToken.None);
        Assert.Contains("Music skipped (--no-music).", log);
        Assert.False(Directory.Exists(Path.Combine(img.Dir, "skipped", "data", "segarallychpc", "BGM")));

        using (var src = GameSource.Open(img.Iso(), log.Add))
            new Converter { Log = log.Add }.Run(src, Path.Combine(img.Dir, "none"), CancellationToken.None);
        Assert.Contains(log, l => l.StartsWith("WARNING: no CD audio tracks"));
        Assert.True(File.Exists(Path.Combine(img.Dir, "none", "README.txt")));
    }

    [Fact]
    public void PatchEntriesAreBuiltFromCopiesAndNewBytesAndChecked()
    {
        var original = System.Text.Encoding.ASCII.GetBytes("RALLY original bytes");
        var made = System.Text.Encoding.ASCII.GetBytes("original NEW");
        using var md5 = MD5.Create();
        PatchEntry Entry(byte[] targetMd5) => new()
        {
            Target = "RALLYD3D.EXE", Source = "RALLY.EXE", SourceMd5 = md5.ComputeHash(original), TargetMd5 = targetMd5,
            TargetSize = made.Length, Ops = new byte[] { 0, 6, 9, 1, 3, (byte)'N', (byte)'E', (byte)'W' },
        };
        Assert.Equal(made, Entry(md5.ComputeHash(made)).Apply(original));
        Assert.Contains("not the expected file", Assert.Throws<InvalidDataException>(() => Entry(md5.ComputeHash(made)).Apply(made)).Message);
        // With TargetMd5 set to the source's hash, even the correct 12-byte output fails the final
        // check.
        Assert.Contains("wrong result", Assert.Throws<InvalidDataException>(() => Entry(md5.ComputeHash(original)).Apply(original)).Message);
    }
}
