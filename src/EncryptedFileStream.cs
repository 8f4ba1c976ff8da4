/*
 * Presents a file of AES-GCM encrypted chunks as a read-only, seekable stream of plaintext. The
 * constructor opens the file, parses a 64-byte header for version, chunk size, total plaintext
 * length and base nonce, and keeps a key schedule built from the caller's key. Read maps the
 * position to a chunk; LoadChunk reads that chunk's ciphertext and tag, derives its nonce and
 * decrypts it into a reusable buffer; Read then copies out and wipes the bytes it served. All
 * state changes happen under one lock, and moving the position discards the decrypted chunk.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public sealed class EncryptedFileStream : Stream
{
    private const int HeaderLength = 64;
    private const int TagLength = 16;
    private const int NonceLength = 12;
    /// <summary>
    /// Start of the four nonce bytes that are XORed with the big-endian chunk index, which are the
    /// last four of the 12.
    /// </summary>
    private const int NonceCounterOffset = 8;
    private const int KeyLength = 32;
    /// <summary>
    /// Caps a single Read at 64 KiB; a read also stops at the end of the current chunk, so callers
    /// must loop to fill a larger buffer.
    /// </summary>
    private const int MaxReadLength = 65536;

    private readonly object syncRoot = new object();
    private readonly FileStream fileStream;
    private readonly KeySchedule keySchedule;
    private readonly StreamHeaderHelper.StreamHeader header;
    private readonly int chunkSize;
    private readonly long length;
    private readonly byte[] cipherBuffer;
    private readonly byte[] tagBuffer = new byte[TagLength];
    private readonly byte[] nonceBuffer = new byte[NonceLength];
    private bool disposed;
    private long position;
    /// <summary>
    /// -1 means no chunk is decrypted; only LoadChunk sets a real index, and only after decryption
    /// succeeds.
    /// </summary>
    private long currentChunkIndex = -1L;
    private byte[] plainBuffer = Array.Empty<byte>();
    private int plainLength;

    public EncryptedFileStream(string path, byte[] key)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentNullException(StringTable.Get(-1881677187));
        }

        if (key == null || key.Length != KeyLength)
        {
            throw new ArgumentException(StringTable.Get(-1881677194), StringTable.Get(-1881677239));
        }

        try
        {
            keySchedule = KeySchedule.Create(key);
        }
        finally
        {
            // The caller's key array is wiped even when KeySchedule.Create throws, so the caller
            // cannot reuse it after this call.
            CryptographicOperations.ZeroMemory(key);
        }

        try
        {
            fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);

            byte[] headerBytes = new byte[HeaderLength];

            if (fileStream.Read(headerBytes, 0, headerBytes.Length) != HeaderLength)
            {
                throw new IOException(StringTable.Get(-1881677246));
            }

            using (MemoryStream headerStream = new MemoryStream(headerBytes))
            {
                header = StreamHeaderHelper.ReadHeader(headerStream);
            }

            if (header.GetVersion() != 1)
            {
                throw new IOException(StringTable.Get(-1881676894));
            }

            // Chunk size and plaintext length come from the header; a chunk size of zero (or one
            // past the int range) is refused here, since Read divides by it.
            chunkSize = (int)header.GetChunkSize();
            if (chunkSize <= 0)
            {
                throw new IOException(StringTable.Get(-1881676894));
            }
            length = (long)header.GetTotalLength();
            position = 0L;
            cipherBuffer = new byte[chunkSize];
        }
        catch
        {
            // On any failure the file handle and key schedule are released before rethrowing, and
            // the finally still disposes the key schedule if closing the file throws.
            try
            {
                fileStream?.Dispose();
            }
            finally
            {
                keySchedule?.Dispose();
            }

            throw;
        }
    }

    public override bool CanRead => !disposed;

    public override bool CanSeek => !disposed;

    public override bool CanWrite => false;

    public override long Length => length;

    public override long Position
    {
        get => position;
        set
        {
            lock (syncRoot)
            {
                ObjectDisposedException.ThrowIf(disposed, this);

                if (value < 0L)
                {
                    value = 0L;
                }

                if (value > length)
                {
                    value = length;
                }

                // Any real move drops the decrypted chunk, because bytes already served from it
                // were zeroed and re-reading them needs a fresh decrypt; values outside 0..Length
                // are clamped, not rejected.
                if (value != position)
                {
                    ClearChunk();
                }

                position = value;
            }
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        return Read(buffer.AsSpan(offset, count));
    }

    public int Read(Span<byte> buffer)
    {
        lock (syncRoot)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (buffer.IsEmpty)
            {
                return 0;
            }

            if (position >= length)
            {
                return 0;
            }

            try
            {
                long chunkIndex = position / chunkSize;
                int offsetInChunk = (int)(position % chunkSize);

                if (currentChunkIndex != chunkIndex)
                {
                    LoadChunk(chunkIndex);
                }

                // Example: chunkSize 4096, position 5000 gives chunk 1 at offset 904; with length
                // 10000 that chunk holds 4096 bytes, so at most 3192 are returned.
                int count = Math.Min(Math.Min(buffer.Length, MaxReadLength), plainLength - offsetInChunk);
                plainBuffer.AsSpan(offsetInChunk, count).CopyTo(buffer);
                // Served plaintext is wiped at once, leaving only the unread bytes of the chunk in
                // memory.
                CryptographicOperations.ZeroMemory(plainBuffer.AsSpan(offsetInChunk, count));
                position += count;

                if (offsetInChunk + count == plainLength)
                {
                    // A fully served chunk is cleared, so the next Read loads the following chunk.
                    ClearChunk();
                }

                return count;
            }
            catch
            {
                // A read or decryption failure, including a failed tag check, leaves no chunk
                // marked as loaded before the exception propagates.
                ClearChunk();
                throw;
            }
        }
    }

    private void ClearChunk()
    {
        CryptographicOperations.ZeroMemory(plainBuffer);
        plainLength = 0;
        currentChunkIndex = -1L;
    }

    private void LoadChunk(long chunkIndex)
    {
        ClearChunk();

        // Each stored chunk is its ciphertext followed by a 16-byte tag. Example: chunkSize 4096,
        // chunk 2 starts at 64 + 2 × 4112 = 8288; with length 10000 its plaintext is 10000 − 8192
        // = 1808 bytes, the short final chunk.
        long chunkOffset = HeaderLength + chunkIndex * (chunkSize + TagLength);
        long remainingLength = length - chunkIndex * chunkSize;
        int chunkLength = (int)Math.Min(chunkSize, remainingLength);

        fileStream.Position = chunkOffset;

        if (ReadFully(fileStream, cipherBuffer, 0, chunkLength) != chunkLength)
        {
            throw new EndOfStreamException();
        }

        if (ReadFully(fileStream, tagBuffer, 0, TagLength) != TagLength)
        {
            throw new EndOfStreamException();
        }

        Buffer.BlockCopy(header.GetNonce(), 0, nonceBuffer, 0, NonceLength);
        // Each chunk gets its own nonce derived from the header nonce; an index above the uint
        // range throws OverflowException through the checked cast.
        XorCounter(nonceBuffer, NonceCounterOffset, checked((uint)chunkIndex));

        // plainBuffer only grows and is reused across chunks.
        if (plainBuffer.Length < chunkLength)
        {
            plainBuffer = new byte[chunkLength];
        }

        // AesGcm.Decrypt throws CryptographicException when the tag does not match, so plainLength
        // and currentChunkIndex below are set only for an authenticated chunk.
        keySchedule.UseKey(chunkKey =>
        {
            using AesGcm aesGcm = new AesGcm(chunkKey);
            aesGcm.Decrypt(
                nonceBuffer,
                new ReadOnlySpan<byte>(cipherBuffer, 0, chunkLength),
                tagBuffer,
                new Span<byte>(plainBuffer, 0, chunkLength));
        });

        plainLength = chunkLength;
        currentChunkIndex = chunkIndex;
    }

    private static void XorCounter(byte[] nonce, int offset, uint counter)
    {
        // The counter is written big-endian on any platform; for example index 1 flips only the
        // low bit of the last nonce byte.
        byte[] counterBytes = BitConverter.GetBytes(counter);

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counterBytes);
        }

        for (int index = 0; index < 4; index++)
        {
            nonce[offset + index] ^= counterBytes[index];
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked; this loops until count bytes arrive or the
    /// stream ends, and returns how many were read.
    /// </summary>
    private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
    {
        int totalRead = 0;

        while (totalRead < count)
        {
            int bytesRead = stream.Read(buffer, offset + totalRead, count - totalRead);

            if (bytesRead <= 0)
            {
                break;
            }

            totalRead += bytesRead;
        }

        return totalRead;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        lock (syncRoot)
        {
            long targetPosition = position;

            // An unrecognized origin leaves the target at the current position.
            switch (origin)
            {
                case SeekOrigin.Begin:
                    targetPosition = offset;
                    break;
                case SeekOrigin.Current:
                    targetPosition += offset;
                    break;
                case SeekOrigin.End:
                    targetPosition = length + offset;
                    break;
            }

            // Goes through the Position setter for clamping and chunk clearing; the nested lock
            // works because Monitor locks are re-entrant.
            Position = targetPosition;
            return position;
        }
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (syncRoot)
            {
                // Repeated disposal returns early; the plaintext buffer is wiped before being
                // dropped, and the finally disposes the key schedule even if closing the file
                // throws.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                ClearChunk();
                plainBuffer = Array.Empty<byte>();

                try
                {
                    fileStream?.Dispose();
                }
                finally
                {
                    keySchedule?.Dispose();
                }
            }
        }

        base.Dispose(disposing);
    }
}
