using System.Security.Cryptography;

/// <summary>Holds a private copy of a key, lends it to one call at a time and zeroes it when disposed.</summary>
internal sealed class KeySchedule : IDisposable
{
    private readonly byte[] key;
    private bool disposed;

    private KeySchedule(byte[] key)
    {
        this.key = key;
    }

    public static KeySchedule Create(byte[] key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        return new KeySchedule((byte[])key.Clone());
    }

    public void UseKey(Action<byte[]> action)
    {
        lock (key)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(KeySchedule));
            }

            action(key);
        }
    }

    public void Dispose()
    {
        lock (key)
        {
            CryptographicOperations.ZeroMemory(key);
            disposed = true;
        }
    }
}
