/*
 * Runs the built RallyConv.exe with --cli as a child mono process and checks its exit code and
 * captured standard output. The first test feeds each kind of source the program accepts, all
 * built by Images around a made RALLY.EXE, and expects the md5 to be printed and then a refusal
 * with code 2. The second expects code 1 and an ERROR line, both for a wrong extension and for a
 * file that does not exist.
 */
using System.Diagnostics;

namespace RallyConv.Tests;

/// <summary>The command line as users run it: the built exe under Mono.</summary>
public class CommandLineTests
{
    private static (int code, string output) Cli(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallyConv.exe");
        // Each argument is wrapped in double quotes so that paths with spaces stay whole; only
        // standard output is redirected, so anything the program writes to standard error is not
        // in the returned text.
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void EveryKindOfSourceIsHashedAndRefused()
    {
        using var img = new Images();
        var cue = img.BinCue();
        var sources = new[]
        {
            cue,
            Path.ChangeExtension(cue, ".bin"),
            img.Bin("nocue.img", 2),
            img.Iso(),
            Path.Combine(img.Dir, "tree", "SRALLY", "RALLY.EXE"),
        };
        foreach (var source in sources)
        {
            var (code, output) = Cli("--cli", source, Path.Combine(img.Dir, "out"));
            Assert.True(code == 2, source + ":\n" + output);
            Assert.Contains("RALLY.EXE: md5 " + Converter.Md5Hex(Images.Game["RALLY.EXE"]), output);
            Assert.Contains("This is not the RALLY.EXE of a retail Sega Rally Championship CD.", output);
        }
        // The refusal comes before the output folder is made, so no folder is left behind.
        Assert.False(Directory.Exists(Path.Combine(img.Dir, "out")));
    }

    [Fact]
    public void UnknownExtensionAndMissingFileAreErrors()
    {
        using var img = new Images();
        var (code, output) = Cli("--cli", Path.Combine(img.Dir, "tree", "AUTORUN.INF"), img.Dir, "--no-music");
        Assert.Equal(1, code);
        Assert.StartsWith("ERROR: Choose a .cue", output);
        (code, output) = Cli("--cli", Path.Combine(img.Dir, "missing.cue"), img.Dir);
        Assert.Equal(1, code);
        Assert.StartsWith("ERROR: ", output);
    }
}
