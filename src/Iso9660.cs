using System.Text;

namespace RallyConv;

/// <summary>
/// A minimal ISO 9660 (+ Joliet) reader for CD images. User data starts 16 bytes into a raw Mode 1 sector
/// and 24 into a raw Mode 2 (Form 1) one.
/// </summary>
public interface ISectorSource : IDisposable
{
    /// <summary>
    /// The lba counts from the source's first sector.
    /// </summary>
    byte[] ReadSector(long lba);   // returns the sector's 2048 user bytes
}

public sealed class FileSectorSource : ISectorSource
{
    private readonly FileStream _f;
    private readonly long _start;
    private readonly int _size;   // 2048 for .ISO, 2336, or 2352
    private readonly int _skip;   // the user data offset within a sector (0 for plain 2048 streams, 8 for 2336)

    /// <summary>
    /// A sector stream starting at <paramref name="startSector"/>. For raw 2352-byte sectors the mode byte
    /// of the first sector decides where the user data starts.
    /// </summary>
    public FileSectorSource(string path, long startSector, int sectorSize)
    {
        _f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        _size = sectorSize;
        // A byte offset, not a sector number.
        _start = startSector * sectorSize;
        _skip = sectorSize == 2336 ? 8 : 0;

        if (sectorSize == 2352)
        {
            Span<byte> head = stackalloc byte[16];
            _f.Position = _start;
            _f.ReadExactly(head);
            // Mode 2 (Form 1) sectors hold their data at 24, Mode 1 ones at 16.
            _skip = head[15] == 2 ? 24 : 16;
        }
    }

    /// <summary>A raw image starts with a sector sync mark; a .ISO file has none.</summary>
    public static bool LooksRaw(string path)
    {
        using var f = File.OpenRead(path);
        Span<byte> h = stackalloc byte[12];
        // A file under 12 bytes cannot be raw.
        if (f.Read(h) < 12) return false;
        // The sync mark: 00, ten FF, 00.
        return h[0] == 0 && h[11] == 0 && h[1..11].ToArray().All(x => x == 0xFF);
    }

    public byte[] ReadSector(long lba)
    {
        var s = new byte[2048];
        // Mode 1 raw, lba 16: 16*2352 + 16 = 37648.
        _f.Position = _start + lba * _size + _skip;
        _f.ReadExactly(s);
        return s;
    }

    public void Dispose() => _f.Dispose();
}

public sealed class IsoFile
{
    public string Path = "";
    public long Lba;
    public long Size;
}

public sealed class Iso9660
{
    private readonly ISectorSource _src;
    public readonly List<IsoFile> Files = new();

    public Iso9660(ISectorSource src)
    {
        _src = src;
        byte[]? pvd = null, svd = null;
        // Volume descriptors start at sector 16; the scan ends at the terminator or after 48
        // sectors.
        for (long lba = 16; lba < 64; lba++)
        {
            var s = src.ReadSector(lba);
            // Every descriptor must carry "CD001"; anything else means no ISO 9660 volume.
            if (s[1] != 'C' || s[2] != 'D' || s[3] != '0' || s[4] != '0' || s[5] != '1')
                throw new InvalidDataException("No ISO 9660 file system on the data track.");
            if (s[0] == 0xFF) break;
            if (s[0] == 1 && pvd == null) pvd = s;
            if (s[0] == 2 && s[88] == 0x25 && s[89] == 0x2F)   // escape: a Joliet Unicode level
                if (s[90] == 0x40 || s[90] == 0x43 || s[90] == 0x45)
                    svd = s;
        }
        // Joliet is preferred for its long names; the last Joliet descriptor found wins.
        var root = svd ?? pvd ?? throw new InvalidDataException("No volume descriptor.");
        bool joliet = svd != null;
        // The root directory record starts at 156; its extent is at +2 and its size at +10, read
        // as the little-endian halves of both-endian fields.
        Walk(BitConverter.ToUInt32(root, 158), BitConverter.ToUInt32(root, 166), "", joliet, 0);
    }

    private void Walk(long lba, long size, string path, bool joliet, int depth)
    {
        // The depth cap stops a looping directory tree in a damaged image.
        if (depth > 16) return;
        var dir = ReadExtent(lba, size);
        int p = 0;
        while (p < dir.Length)
        {
            int len = dir[p];
            if (len == 0) { p = (p / 2048 + 1) * 2048; continue; }   // records never cross a sector
            // A record running past the extent ends this directory.
            if (p + len > dir.Length) break;
            long ext = BitConverter.ToUInt32(dir, p + 2);
            long sz = BitConverter.ToUInt32(dir, p + 10);
            int flags = dir[p + 25];
            int nlen = dir[p + 32];
            // Single-byte names 0 and 1 are the "." and ".." entries.
            string? name = nlen is 1 && (dir[p + 33] == 0 || dir[p + 33] == 1) ? null
                         : joliet ? Encoding.BigEndianUnicode.GetString(dir, p + 33, nlen & ~1)
                         : Encoding.Latin1.GetString(dir, p + 33, nlen);
            p += len;
            if (name == null) continue;
            int semi = name.IndexOf(';');
            // Drops the ";1" version suffix.
            if (semi >= 0) name = name[..semi];
            // Plain ISO names without an extension carry a trailing dot.
            if (!joliet && name.EndsWith('.')) name = name[..^1];
            var child = path.Length == 0 ? name : path + "/" + name;
            // Flag bit 1 marks a directory.
            if ((flags & 2) != 0) Walk(ext, sz, child, joliet, depth + 1);
            else Files.Add(new IsoFile { Path = child, Lba = ext, Size = sz });
        }
    }

    private byte[] ReadExtent(long lba, long size)
    {
        var data = new byte[size];
        long off = 0, sector = lba;
        while (off < size)
        {
            var s = _src.ReadSector(sector++);
            // The last sector of an extent may be partly used.
            int n = (int)Math.Min(2048, size - off);
            Array.Copy(s, 0, data, off, n);
            off += n;
        }
        return data;
    }

    public byte[] Read(IsoFile f) => ReadExtent(f.Lba, f.Size);
}
