/*
 * Lists the audio tracks of a Windows CD device from its table of contents and reads raw 2352-byte
 * audio sectors from it. Each track holds a reference to the drive and reads through RawRead, so
 * the drive must stay undisposed while tracks are in use.
 */
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;

namespace RallyConv;

/// <summary>Raw sector reads from an optical drive.</summary>
public sealed class CdDrive : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        nint sa, uint disp, uint flags, nint tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool DeviceIoControl(SafeFileHandle h, uint code,
        void* inBuf, int inSize, void* outBuf, int outSize, out int ret, nint ov);

    private const uint IOCTL_CDROM_READ_TOC = 0x00024000;
    private const uint IOCTL_CDROM_RAW_READ = 0x0002403E;

    private readonly SafeFileHandle _h;

    public CdDrive(string letter)
    {
        // Opens the device path read-only as an existing device, sharing read and write access
        // with others.
        _h = CreateFile(@"\\.\" + letter, 0x80000000, 3, 0, 3, 0, 0);
        if (_h.IsInvalid)
            throw new IOException("Cannot open the CD drive " + letter + " (error " +
                                  Marshal.GetLastWin32Error() + ")");
    }

    public unsafe List<AudioTrack> AudioTracks()
    {
        // Room for a 4-byte header plus 100 track entries of 8 bytes each.
        var toc = new byte[804];
        fixed (byte* p = toc)
            if (!DeviceIoControl(_h, IOCTL_CDROM_READ_TOC, null, 0, p, toc.Length, out _, 0))
                throw new IOException("Reading the CD's table of contents failed (error " +
                                      Marshal.GetLastWin32Error() + ")");
        // Turns the minute, second and frame bytes of entry t into a sector number less the
        // 150-frame offset, so 00:02:00 gives 2*75-150 = 0.
        long Lba(int t)
        {
            int o = 4 + t * 8;
            return ((toc[o + 5] * 60L + toc[o + 6]) * 75 + toc[o + 7]) - 150;
        }
        int first = toc[2], last = toc[3];
        var list = new List<AudioTrack>();
        // The entry after the last track is the lead-out, so Lba(i + 1) still works for the final
        // track.
        for (int i = 0; i <= last - first; i++)
        {
            int o = 4 + i * 8;
            // Skips entries whose control bits mark a data track.
            if ((toc[o + 1] & 4) != 0) continue;
            long s = Lba(i), e = Lba(i + 1);
            list.Add(new DriveAudio { Drive = this, Number = toc[o + 2], Start = s, Sectors = e - s });
        }
        return list;
    }

    private sealed class DriveAudio : AudioTrack
    {
        public required CdDrive Drive;
        public long Start;
        public override int Read(long first, int count, byte[] buf)
        {
            // first is relative to the track start, so with 1000 sectors, first 990 and count 20
            // only 10 are read, and a start past the end gives 0.
            long max = Sectors - first;
            int n = (int)Math.Min(count, max);
            return n > 0 ? Drive.RawRead(Start + first, n, buf) : 0;
        }
    }

    /// <summary>
    /// Reads in requests of at most 20 sectors; it returns count or throws, and buf must hold count
    /// * 2352 bytes.
    /// </summary>
    public unsafe int RawRead(long lba, int count, byte[] buf)
    {
        int done = 0;
        byte* rbd = stackalloc byte[16];
        while (done < count)
        {
            int n = Math.Min(20, count - done);
            *(long*)(rbd) = (lba + done) * 2048;      // ByteOffset
            *(int*)(rbd + 8) = n;                     // TransferLength, in sectors
            *(int*)(rbd + 12) = 2;                    // raw audio sectors - no C2 bytes
            fixed (byte* p = &buf[done * 2352])
                if (!DeviceIoControl(_h, IOCTL_CDROM_RAW_READ, rbd, 16, p, n * 2352, out _, 0))
                    throw new IOException($"Reading CD audio at sector {lba + done} failed (error {Marshal.GetLastWin32Error()})");
            done += n;
        }
        return done;
    }

    public void Dispose() => _h.Dispose();
}
