/*
 * Builds images with Images and checks the rules that CueSheet.Parse, DiscImageSource,
 * FileSectorSource, Iso9660 and GameSource.Open rest on. These cover track lengths set by INDEX
 * 00, the byte order of MOTOROLA audio, 2336-byte Mode 2 sectors, the refusal of bad CUE sheets,
 * raw versus 2048-byte sectors, Joliet versus plain names, and how Open picks a reader and a CUE
 * sheet.
 */
namespace RallyConv.Tests;

/// <summary>The rules the disc readers rest on.</summary>
public class ReaderTests
{
    [Fact]
    public void IndexZeroEndsThePreviousTrackAndSetsTheAudioLengths()
    {
        using var img = new Images();
        using var src = new DiscImageSource(CueSheet.Parse(img.BinCue()), _ => { });
        // Track 2 runs from its INDEX 01 at n+10 to track 3's INDEX 00 at n+85, which is 75
        // sectors. Track 3 has no next index, so it runs from n+95 to the file's end at n+155,
        // which is 60 sectors.
        Assert.Equal(new[] { (2, 75L), (3, 60L) }, src.Audio.Select(a => (a.Number, a.Sectors)));
        var buf = new byte[2352 * 64];
        // Asked for 64 sectors from its start, the last track yields only the 60 it has, and they
        // begin after its 10-sector pregap.
        Assert.Equal(60, src.Audio[1].Read(0, 64, buf));
        Assert.Equal(Images.Pcm(70, 5).Skip(10 * 2352).Take(60 * 2352), buf.Take(60 * 2352));
        Assert.Equal(Images.Game.Keys.OrderBy(k => k), src.GameFiles().OrderBy(k => k));
    }

    [Fact]
    public void MotorolaSamplesComeOutSwapped()
    {
        using var img = new Images();
        var pcm = Images.Pcm(2, 1);
        img.Bin("big.bin", 1);
        File.WriteAllBytes(Path.Combine(img.Dir, "big.raw"), pcm);
        var cue = img.Cue("big.cue", $"FILE \"big.bin\" BINARY\nTRACK 01 MODE1/2352\nINDEX 01 00:00:00\n" +
            $"FILE \"big.raw\" MOTOROLA\nTRACK 02 AUDIO\nINDEX 01 00:00:00\n");
        using var src = new DiscImageSource(CueSheet.Parse(cue), _ => { });
        var buf = new byte[2352 * 2];
        Assert.Equal(2, src.Audio.Single().Read(0, 2, buf));
        // Pcm(2, 1) starts 0, 1, 2, 3, so once each 16-bit sample is swapped the bytes read 1, 0,
        // 3, 2.
        Assert.Equal(new byte[] { 1, 0, 3, 2 }, buf.Take(4));
    }

    [Fact]
    public void Mode2TracksOf2336ByteSectorsAreReadPastTheSubheader()
    {
        using var img = new Images();
        // Each 2336-byte sector holds the 8-byte subheader and then the 2048 data bytes, which sat
        // at offset 24 of the full raw sector.
        img.Bin("m2.bin", 2336);
        var cue = img.Cue("m2.cue", "FILE \"m2.bin\" BINARY\nTRACK 01 MODE2/2336\nINDEX 01 00:00:00\n");
        using var src = new DiscImageSource(CueSheet.Parse(cue), _ => { });
        Assert.Equal(Images.Game["MODELS/CAR.DAT"], src.ReadGameFile("MODELS/CAR.DAT"));
    }

    [Fact]
    public void CueSheetsNamingAMissingFileOrNoDataTrackAreRefused()
    {
        using var img = new Images();
        var missing = img.Cue("missing.cue", "FILE \"gone.bin\" BINARY\nTRACK 01 MODE1/2352\nINDEX 01 00:00:00\n");
        Assert.Contains("gone.bin", Assert.Throws<FileNotFoundException>(() => CueSheet.Parse(missing)).Message);
        File.WriteAllBytes(Path.Combine(img.Dir, "music.bin"), Images.Pcm(1, 1));
        var audioOnly = img.Cue("music.cue", "FILE \"music.bin\" BINARY\nTRACK 01 AUDIO\nINDEX 01 00:00:00\n");
        Assert.Throws<InvalidDataException>(() => CueSheet.Parse(audioOnly));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void SectorsAreToldApartByTheSyncMark(int mode)
    {
        using var img = new Images();
        var path = mode == 0 ? img.Iso() : img.Bin("raw.bin", mode);
        // Mode 0 is the plain ISO, which LooksRaw must judge not raw, so that sectors are read
        // 2048 bytes apart. In all three cases, sector 16, the ISO 9660 primary volume descriptor,
        // must come back as the same 2048 user bytes.
        using var sectors = new FileSectorSource(path, 0, FileSectorSource.LooksRaw(path) ? 2352 : 2048);
        Assert.Equal(File.ReadAllBytes(img.Iso()).Skip(16 * 2048).Take(2048), sectors.ReadSector(16));
    }

    [Theory]
    [InlineData(true, "SRALLY/SCROBJ/VSBESTLAP.BMP")]
    [InlineData(false, "SRALLY/SCROBJ/VSBESTLA.BMP")]
    public void JolietNamesAreReadWhenPresent(bool joliet, string name)
    {
        using var img = new Images();
        using var sectors = new FileSectorSource(img.Iso(joliet), 0, 2048);
        var iso = new Iso9660(sectors);
        // With plain names, genisoimage cuts VSBESTLAP to eight characters. Iso9660 paths keep the
        // SRALLY prefix that GameFiles leaves off, and AUTORUN.INF sits at the root in both cases.
        Assert.Equal(Images.Game["SCROBJ/VSBESTLAP.BMP"], iso.Read(iso.Files.Single(f => f.Path == name)));
        Assert.Contains(iso.Files, f => f.Path == "AUTORUN.INF");
    }

    [Fact]
    public void OpenChoosesTheReaderByExtensionAndFindsTheCueThatNamesABin()
    {
        using var img = new Images();
        var bin = img.Bin("Game Disc.BIN", 1, Images.Pcm(75, 3));
        long n = new FileInfo(bin).Length / 2352 - 75;
        // The sheet's name differs from the BIN's, and the BIN's name has a space and an
        // upper-case extension, so Open must find the sheet by the FILE line that names the BIN.
        // Track 2 starts at n, which leaves it 75 audio sectors.
        img.Cue("other.cue", $"FILE \"Game Disc.BIN\" BINARY\nTRACK 01 MODE1/2352\nINDEX 01 00:00:00\nTRACK 02 AUDIO\nINDEX 01 {Images.Msf(n)}\n");
        var log = new List<string>();
        using (var src = GameSource.Open(bin, log.Add))
            Assert.Equal(75, src.Audio.Single().Sectors);
        Assert.Contains("Using the CUE sheet other.cue", log);
        Assert.Throws<InvalidDataException>(() => GameSource.Open(Path.Combine(img.Dir, "tree", "AUTORUN.INF"), log.Add));
    }
}
