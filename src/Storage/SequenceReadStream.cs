/*
 * Presents a ReadOnlySequence<byte> as a forward-only, read-only Stream. The segment enumerator,
 * the current segment and an offset within it form a cursor. Each read copies across segment
 * boundaries until the buffer is full or the sequence runs out. Seeking, writing and resizing
 * throw NotSupportedException.
 */
using System.Buffers;

namespace EvmeTec.Storage;

internal sealed class SequenceReadStream : Stream
{
    private readonly ReadOnlySequence<byte> _sequence;
    /// <summary>
    /// This field is not readonly because the enumerator is a mutable struct; a readonly field
    /// would make MoveNext advance a copy.
    /// </summary>
    private ReadOnlySequence<byte>.Enumerator _segments;
    private ReadOnlyMemory<byte> _current;
    /// <summary>
    /// _current starts empty, so the first read moves straight to the first segment.
    /// </summary>
    private int _offset;

    public SequenceReadStream(ReadOnlySequence<byte> sequence)
    {
        _sequence = sequence;
        _segments = _sequence.GetEnumerator();
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _sequence.Length;
    /// <summary>
    /// Position always reports 0, however much has been read.
    /// </summary>
    public override long Position { get => 0; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.Length == 0) return 0;
        int copied = 0;
        while (copied < buffer.Length)
        {
            // For example, with segments of 3 and 5 bytes and a 6-byte buffer, the first pass
            // copies 3 bytes. The second pass moves to the next segment and copies 3 more, leaving
            // _offset at 3. A result of 0 means the sequence is exhausted.
            if (_offset >= _current.Length && !_segments.MoveNext()) break;
            if (_offset >= _current.Length)
            {
                _current = _segments.Current;
                _offset = 0;
            }
            var count = Math.Min(buffer.Length - copied, _current.Length - _offset);
            _current.Span.Slice(_offset, count).CopyTo(buffer[copied..]);
            copied += count;
            _offset += count;
        }
        return copied;
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Read(buffer.Span));
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
