namespace RallyConv;

/// <summary>2048-byte sector access to a whole image: the cooked data track of a BIN/CUE
/// pair or a plain .iso.</summary>
public interface ISectorSource : IDisposable
{
    /// <summary>
    /// Returns the 2048 bytes of user data of one sector.
    /// </summary>
    byte[] ReadSector(long lba);
}
