using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace RallyConv;

/// <summary>
/// The change to one file between the disc's game and the converted version. It holds the runs of
/// bytes taken from the original file and the new bytes between them, with the hashes of the
/// original and of the result.
/// </summary>
public sealed class PatchEntry
{
    public string Target; // the path in the game folder
    public string Source; // the path on the disc, empty for a whole new file
    public byte[] SourceMd5;
    public byte[] TargetMd5;
    public byte[] Ops;
    public int TargetSize;
    public bool Whole => Source.Length == 0;

    /// <summary>Make the changed file from the original, and check the result against the hash of the published one.</summary>
    public byte[] Apply(byte[] src)
    {
        // A whole new file has no original to check. Otherwise a wrong original stops the patch
        // before anything is built.
        if (!Whole && !SourceMd5.AsSpan().SequenceEqual(MD5.HashData(src)))
            throw new InvalidDataException(Source + " on the disc is not the expected file.");
        var dst = new byte[TargetSize];
        int o = 0, p = 0;
        int Varint()
        {
            // This reads 7 bits per byte, low group first, with the high bit meaning more follows.
            // E.g. 0x96 0x01 gives 0x16 | 1<<7 = 150.
            int v = 0, s = 0;
            byte b;
            do { b = Ops[p++]; v |= (b & 0x7F) << s; s += 7; } while ((b & 0x80) != 0);
            return v;
        }
        while (p < Ops.Length)
        {
            byte tag = Ops[p++];
            // Tag 0 is followed by an offset into the original and a length to copy.
            if (tag == 0) // take from the original
            {
                int from = Varint(), n = Varint();
                Buffer.BlockCopy(src, from, dst, o, n);
                o += n;
            }
            else // new bytes, written as they are in the patch
            {
                int n = Varint();
                Buffer.BlockCopy(Ops, p, dst, o, n);
                p += n;
                o += n;
            }
        }
        // The result must match both the size and the hash of the published file, byte for byte.
        if (o != TargetSize || !TargetMd5.AsSpan().SequenceEqual(MD5.HashData(dst)))
            throw new InvalidDataException("Patching " + Target + " gave a wrong result.");
        return dst;
    }
}

public static class Patch
{
    /// <summary>The changes to make, from the data written into the tool.</summary>
    public static List<PatchEntry> Load()
    {
        using var raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("patch.bin")
            ?? throw new InvalidDataException("The patch data is missing from the tool.");
        // The resource is zlib-wrapped deflate (with header), so ZLibStream is used and not
        // DeflateStream.
        using var deflate = new ZLibStream(raw, CompressionMode.Decompress);
        using var ms = new MemoryStream();
        deflate.CopyTo(ms);
        var r = new BinaryReader(new MemoryStream(ms.ToArray()));
        // Strings are a UInt16 byte count followed by UTF-8.
        string Str() => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
        // Only the "RLYP" magic with version 1 is read.
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "RLYP" || r.ReadUInt32() != 1)
            throw new InvalidDataException("Bad patch data.");
        int n = (int)r.ReadUInt32();
        var list = new List<PatchEntry>();
        for (int i = 0; i < n; i++)
        {
            // Record order: target, source, source md5, target md5, target size, op length, ops.
            var e = new PatchEntry { Target = Str(), Source = Str(), SourceMd5 = r.ReadBytes(16), TargetMd5 = r.ReadBytes(16) };
            e.TargetSize = (int)r.ReadUInt32();
            e.Ops = r.ReadBytes((int)r.ReadUInt32());
            list.Add(e);
        }
        return list;
    }
}
