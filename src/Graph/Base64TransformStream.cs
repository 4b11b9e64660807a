/*
 * Wraps a source stream and produces the base64 text of its bytes as ASCII on demand, without
 * buffering the whole source. Each pass reads up to 49152 bytes, which is a multiple of 3. Only
 * whole 3-byte groups are encoded, so padding appears only at the very end. The leftover 1 or 2
 * bytes wait in carry, and encoded output waits in pending until callers copy it out.
 */
using System.Text;

namespace EvmeTec.Graph;

public sealed class Base64TransformStream(Stream source) : Stream
{
    private readonly byte[] input = new byte[49152];
    private byte[] pending = [];
    private int pendingOffset;
    private byte[] carry = [];
    private bool sourceEnded;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => 0;
        set => throw new NotSupportedException();
    }

    public override void Flush() { }
    /// <summary>
    /// ReadAsync keeps looping until the buffer is full or the source is exhausted, so a short
    /// count means end of data.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0) { return 0; }
        var written = 0;
        while (written < buffer.Length)
        {
            if (pendingOffset < pending.Length)
            {
                var count = Math.Min(buffer.Length - written, pending.Length - pendingOffset);
                pending.AsMemory(pendingOffset, count).CopyTo(buffer[written..]);
                pendingOffset += count;
                written += count;
                continue;
            }
            // sourceEnded is set only after carry has been flushed and a later source read also
            // returned 0, so 0 is then returned at end.
            if (sourceEnded) { break; }
            var read = await source.ReadAsync(input, cancellationToken);
            if (read == 0)
            {
                // The final 1 or 2 leftover bytes are encoded with padding. For example, a single
                // carried byte becomes 4 characters ending in "==".
                if (carry.Length > 0)
                {
                    pending = Encoding.ASCII.GetBytes(Convert.ToBase64String(carry));
                    pendingOffset = 0;
                    carry = [];
                }
                else { sourceEnded = true; }
                continue;
            }
            var bytes = new byte[carry.Length + read];
            carry.CopyTo(bytes, 0);
            Array.Copy(input, 0, bytes, carry.Length, read);
            // This rounds down to whole 3-byte groups. For example, 10 bytes with an empty carry
            // gives 9 bytes (12 characters), and 1 byte moves to carry.
            var available = bytes.Length - (bytes.Length % 3);
            if (available > 0)
            {
                pending = Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes, 0, available));
                pendingOffset = 0;
            }
            carry = bytes[available..];
        }
        return written;
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
