namespace Talvetro.Services;

/// <summary>
/// Fixed-capacity byte ring buffer. Single-producer / multi-reader, but
/// readers take a snapshot of the whole buffer to avoid holding locks during
/// high-volume reads.
/// </summary>
public sealed class ScrollbackBuffer
{
    private readonly byte[] buffer;
    private int start;
    private int count;
    private readonly object gate = new();

    public ScrollbackBuffer(int capacity)
    {
        // Zero is rejected because Append divides by the capacity when wrapping.
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be > 0");
        }

        this.buffer = new byte[capacity];
    }

    public int Capacity => this.buffer.Length;

    public int Count
    {
        get { lock (this.gate) return this.count; }
    }

    public void Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        lock (this.gate)
        {
            // If the incoming chunk alone is bigger than the buffer, keep only
            // its tail.
            if (data.Length >= this.buffer.Length)
            {
                // Old content is discarded and only the last Capacity bytes are kept. With
                // capacity 4, chunk ABCDEF leaves CDEF, start 0.
                data = data[^this.buffer.Length..];
                this.start = 0;
                this.count = 0;
            }

            foreach (var b in data)
            {
                // One past the newest byte. Once full, this overwrites the oldest byte and start
                // advances: capacity 4, start 0, the next byte goes to index 0 and start becomes
                // 1.
                var end = (this.start + this.count) % this.buffer.Length;
                this.buffer[end] = b;
                if (this.count < this.buffer.Length)
                {
                    this.count++;
                }
                else
                {
                    this.start = (this.start + 1) % this.buffer.Length;
                }
            }
        }
    }

    /// <summary>Copy a snapshot of the buffer contents in ring order.</summary>
    public byte[] Snapshot()
    {
        lock (this.gate)
        {
            if (this.count == 0)
            {
                return Array.Empty<byte>();
            }

            var result = new byte[this.count];
            // The oldest bytes run from start to the array end, then wrap. With capacity 8, start
            // 6 and count 5, bytes 6..7 are copied, then 0..2.
            var firstPart = Math.Min(this.count, this.buffer.Length - this.start);
            Array.Copy(this.buffer, this.start, result, 0, firstPart);
            if (firstPart < this.count)
            {
                Array.Copy(this.buffer, 0, result, firstPart, this.count - firstPart);
            }

            return result;
        }
    }
}
