// Stand-in for the NAudio.Lame package, which no registry here serves: the one writer that
// Converter calls, encoding through the system's LAME library (Debian's libmp3lame0).
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>A write-only stream that encodes the 16-bit interleaved PCM written to it into MP3
    /// frames on the stream it was given.</summary>
    public sealed class LameMP3FileWriter : Stream
    {
        private const string Lib = "libmp3lame.so.0";
        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr lame, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr lame, int channels);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr lame, int kbps);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr lame);
        [DllImport(Lib)] private static extern unsafe int lame_encode_buffer_interleaved(IntPtr lame, byte* pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr lame, byte[] mp3, int mp3Size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr lame);

        private readonly Stream _out;
        private readonly int _blockAlign;
        private IntPtr _lame;
        private byte[] _mp3 = new byte[7200];

        /// <summary>The last parameter (ID3 data) is not used: null is passed.</summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate, object? id3)
        {
            _out = outStream;
            _blockAlign = format.BlockAlign;
            _lame = lame_init();
            if (_lame == IntPtr.Zero) throw new InvalidOperationException("LAME could not start.");
            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, format.Channels);
            lame_set_brate(_lame, bitRate);
            if (lame_init_params(_lame) < 0)
            {
                lame_close(_lame);
                throw new ArgumentException("LAME refused the format or bitrate.");
            }
        }

        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            // Each call encodes only the whole samples in the buffer it gets and drops any
            // trailing bytes short of one BlockAlign, whereas NAudio.Lame's writer gathers written
            // bytes in its own buffer across calls; with 16-bit stereo (BlockAlign 4), a 4098-byte
            // write encodes 1024 samples per channel and loses 2 bytes.
            int samples = count / _blockAlign;
            // LAME's own bound on the output of one call: 1.25 × samples + 7200 bytes.
            int size = samples * 5 / 4 + 7200;
            if (_mp3.Length < size) _mp3 = new byte[size];
            int n;
            fixed (byte* pcm = &buffer[offset])
                n = lame_encode_buffer_interleaved(_lame, pcm, samples, _mp3, _mp3.Length);
            if (n < 0) throw new IOException("LAME failed to encode (" + n + ").");
            _out.Write(_mp3, 0, n);
        }

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                int n = lame_encode_flush(_lame, _mp3, _mp3.Length);
                if (n > 0) _out.Write(_mp3, 0, n);
                lame_close(_lame);
                _lame = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => _out.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
