// Stand-in for the course's lesson-file maker, which the program does not hold (it only reads
// lesson files): writes the format EncryptedFileStream reads, for the course server stand-in and
// the tests. 64-byte header (see StreamHeaderHelper), then each chunk's AES-256-GCM ciphertext and
// 16-byte tag; a chunk's nonce is the header nonce with bytes 8..11 XORed with its index (big-endian).
using System.IO;
using System.Security.Cryptography;

public static class LessonFileWriter
{
    public static void Encrypt(string sourcePath, string destinationPath, byte[] key, int chunkSize = 65536)
    {
        byte[] plain = File.ReadAllBytes(sourcePath);
        byte[] nonce = new byte[12];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(nonce);
        }

        byte[] header = new byte[64];
        BitConverter.GetBytes(1).CopyTo(header, 0);
        BitConverter.GetBytes((uint)chunkSize).CopyTo(header, 4);
        BitConverter.GetBytes((ulong)plain.LongLength).CopyTo(header, 8);
        Buffer.BlockCopy(nonce, 0, header, 16, nonce.Length);

        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
        output.Write(header, 0, header.Length);
        using var aes = new AesGcm(key);
        byte[] tag = new byte[16];
        for (int index = 0; (long)index * chunkSize < plain.LongLength; index++)
        {
            int offset = index * chunkSize;
            int length = Math.Min(chunkSize, plain.Length - offset);
            byte[] chunkNonce = (byte[])nonce.Clone();
            chunkNonce[8] ^= (byte)(index >> 24);
            chunkNonce[9] ^= (byte)(index >> 16);
            chunkNonce[10] ^= (byte)(index >> 8);
            chunkNonce[11] ^= (byte)index;
            byte[] cipher = new byte[length];
            aes.Encrypt(chunkNonce, new ReadOnlySpan<byte>(plain, offset, length), cipher, tag);
            output.Write(cipher, 0, length);
            output.Write(tag, 0, tag.Length);
        }
    }
}
