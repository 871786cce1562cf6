namespace RallyConv;

/// <summary>One audio track of the CD: its number, its length in sectors, and its sectors read on demand.</summary>
public abstract class AudioTrack
{
    public int Number;
    /// <summary>
    /// Length in CD sectors, at 75 sectors a second, so 4500 is one minute.
    /// </summary>
    public long Sectors;
    public abstract int Read(long first, int count, byte[] buf);
}
