/*
 * Chooses from the arguments between a console conversion and the window. The console path prints
 * its log and returns an exit code.
 */
namespace RallyConv;

/// <summary>
/// No arguments: the window. "--cli <input> <output> [--no-music]": for checking, no window.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // A console run needs at least three arguments with --cli first. Anything else opens the
        // window.
        if (args.Length >= 3 && args[0] == "--cli")
        {
            var conv = new Converter
            {
                Log = Console.WriteLine,
                Music = !args.Contains("--no-music")
            };
            try
            {
                using var src = conv.OpenAndCheck(args[1], out _);
                // Exit codes are 2 when the input is not a retail exe, 1 on any exception, and 0
                // on success.
                if (src == null) return 2;
                Console.WriteLine("Source: " + src.Description);
                conv.Run(src, args[2], CancellationToken.None);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }
}
