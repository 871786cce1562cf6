using System.Diagnostics;
using System.Text;

namespace RallyConv.Tests;

/// <summary>Small disc images made at test time: a game tree made into an ISO by genisoimage, its
/// sectors wrapped raw for a BIN, audio tracks of 16-bit stereo PCM after it, and CUE sheets.</summary>
public sealed class Images : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "rallyconv-" + Guid.NewGuid().ToString("N"));

    /// <summary>The files under SRALLY, as Joliet names them.</summary>
    public static readonly Dictionary<string, byte[]> Game = new()
    {
        ["RALLY.EXE"] = Encoding.ASCII.GetBytes("a made exe, not a retail CD's"),
        ["SCROBJ/VSBESTLAP.BMP"] = Encoding.ASCII.GetBytes("best lap picture"),
        ["MODELS/CAR.DAT"] = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray(),
    };

    public Images()
    {
        foreach (var f in Game)
        {
            var p = Path.Combine(Dir, "tree", "SRALLY", f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, f.Value);
        }
        File.WriteAllText(Path.Combine(Dir, "tree", "AUTORUN.INF"), "not a game file");
    }

    public string Iso(bool joliet = true)
    {
        var iso = Path.Combine(Dir, joliet ? "joliet.iso" : "plain.iso");
        if (File.Exists(iso)) return iso;
        var p = Process.Start(new ProcessStartInfo("genisoimage",
            $"-quiet {(joliet ? "-J " : "")}-o \"{iso}\" \"{Path.Combine(Dir, "tree")}\"") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return iso;
    }

    /// <summary>The ISO's sectors as raw 2352-byte Mode 1 or Mode 2 sectors (mode 2336: Mode 2 without
    /// the 16-byte sync and header), then the audio.</summary>
    public string Bin(string name, int mode, params byte[][] audio)
    {
        var iso = File.ReadAllBytes(Iso());
        var bin = Path.Combine(Dir, name);
        using var f = File.Create(bin);
        for (int s = 0; s < iso.Length / 2048; s++)
        {
            var raw = new byte[2352];
            for (int i = 1; i < 11; i++) raw[i] = 0xFF;
            raw[15] = (byte)mode;
            Array.Copy(iso, s * 2048, raw, mode == 1 ? 16 : 24, 2048);
            f.Write(raw, mode == 2336 ? 16 : 0, mode == 2336 ? 2336 : raw.Length);
        }
        foreach (var a in audio) f.Write(a, 0, a.Length);
        return bin;
    }

    public string Cue(string name, string text) { var p = Path.Combine(Dir, name); File.WriteAllText(p, text); return p; }

    /// <summary>Raw PCM of some sectors, each byte a function of its place.</summary>
    public static byte[] Pcm(int sectors, int seed) => Enumerable.Range(0, sectors * 2352).Select(i => (byte)(i * seed)).ToArray();

    /// <summary>A sector number as a CUE sheet's MM:SS:FF.</summary>
    public static string Msf(long s) => $"{s / 4500:00}:{s / 75 % 60:00}:{s % 75:00}";

    /// <summary>A BIN/CUE: Mode 1 data, then track 2 (10-sector pregap, 75 sectors) and track 3
    /// (10-sector pregap, 60 sectors).</summary>
    public string BinCue()
    {
        var bin = Bin("game.bin", 1, Pcm(85, 3), Pcm(70, 5));
        long n = new FileInfo(bin).Length / 2352 - 155;
        return Cue("game.cue", $"FILE \"game.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
            $"  TRACK 02 AUDIO\n    INDEX 00 {Msf(n)}\n    INDEX 01 {Msf(n + 10)}\n" +
            $"  TRACK 03 AUDIO\n    INDEX 00 {Msf(n + 85)}\n    INDEX 01 {Msf(n + 95)}\n");
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}
