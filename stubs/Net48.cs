// Stand-in: what .NET 6+ has and net48 lacks, used by src/ (compiled into RallyConv), so that its
// lines build unchanged as net48 for Mono. net48 has no high-DPI mode or dialog title option, so the
// first two change nothing.
namespace System.Windows.Forms
{
    public enum HighDpiMode { SystemAware }

    internal static class Net48Extensions
    {
        extension(Application)
        {
            /// <summary>Answers false, as where the mode can't be set.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}

namespace System.IO.Compression
{
    /// <summary>Decompression only: reads past the two-byte zlib header and inflates the rest.</summary>
    public sealed class ZLibStream : DeflateStream
    {
        public ZLibStream(Stream stream, CompressionMode mode) : base(SkipHeader(stream), mode) { }

        private static Stream SkipHeader(Stream stream)
        {
            stream.ReadByte();
            stream.ReadByte();
            return stream;
        }
    }
}
