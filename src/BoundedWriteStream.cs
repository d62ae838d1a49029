/*
 * MemoryStream that refuses to grow past a fixed byte limit: the three write overrides check the
 * bytes they would add from the current position, and SetLength checks the requested length,
 * throwing InvalidDataException before writing.
 */
using System;
using System.IO;

namespace CaldeVio;

/// <summary>Exact-size failure guard for complete document and ZIP package buffers.</summary>
public sealed class BoundedWriteStream : MemoryStream
{
    private readonly long _maximum;
    public BoundedWriteStream(long maximum)
    {
        if (maximum < 0 || maximum > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        _maximum = maximum;
    }

    private void Check(long count)
    {
        // With maximum 100 and Position 90, count 10 passes and ends exactly at 100, while 11
        // throws; subtracting from the limit avoids overflowing Position plus count.
        if (count < 0 || Position > _maximum - count)
            throw new InvalidDataException("The serialized content exceeds its safe size limit; the previous saved content is unchanged.");
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        Check(count);
        base.Write(buffer, offset, count);
    }
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Check(buffer.Length);
        base.Write(buffer);
    }
    public override void WriteByte(byte value)
    {
        Check(1);
        base.WriteByte(value);
    }
    public override void SetLength(long value)
    {
        if (value < 0 || value > _maximum)
            throw new InvalidDataException("The requested stream size exceeds its safety limit.");
        base.SetLength(value);
    }
}
