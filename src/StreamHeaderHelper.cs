using System.IO;

/// <summary>
/// The 64-byte header of a lesson file, little-endian: version (int32) at 0, chunk size (uint32)
/// at 4, plaintext length (uint64) at 8, the 12-byte base nonce at 16; the rest is zero.
/// </summary>
internal static class StreamHeaderHelper
{
    public const int HeaderLength = 64;
    public const int NonceLength = 12;

    public static StreamHeader ReadHeader(Stream stream)
    {
        byte[] bytes = new byte[HeaderLength];
        int read = 0;
        while (read < bytes.Length)
        {
            int n = stream.Read(bytes, read, bytes.Length - read);
            if (n <= 0)
            {
                throw new EndOfStreamException();
            }

            read += n;
        }

        byte[] nonce = new byte[NonceLength];
        Buffer.BlockCopy(bytes, 16, nonce, 0, NonceLength);
        return new StreamHeader(BitConverter.ToInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4), BitConverter.ToUInt64(bytes, 8), nonce);
    }

    internal sealed class StreamHeader
    {
        private readonly int version;
        private readonly uint chunkSize;
        private readonly ulong totalLength;
        private readonly byte[] nonce;

        public StreamHeader(int version, uint chunkSize, ulong totalLength, byte[] nonce)
        {
            this.version = version;
            this.chunkSize = chunkSize;
            this.totalLength = totalLength;
            this.nonce = nonce;
        }

        public int GetVersion() => version;

        /// <summary>The chunk size.</summary>
        public uint GetChunkSize() => chunkSize;

        public ulong GetTotalLength() => totalLength;

        public byte[] GetNonce() => (byte[])nonce.Clone();
    }
}
