// net48 shims: members of newer .NET that the code calls and that neither net48 nor Polyfill
// gives; each does the real work on net48 (AES-GCM through BouncyCastle).
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM with a 12-byte nonce and a 16-byte tag, through BouncyCastle.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] key;

        public AesGcm(byte[] key)
        {
            this.key = (byte[])key.Clone();
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
        {
            var output = Run(true, nonce, plaintext.ToArray(), tag.Length);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
        {
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            byte[] output;
            try
            {
                output = Run(false, nonce, input, tag.Length);
            }
            catch (InvalidCipherTextException e)
            {
                plaintext.Clear();
                throw new CryptographicException(e.Message, e);
            }
            output.CopyTo(plaintext);
        }

        private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, int tagLength)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagLength * 8, nonce.ToArray()));
            var output = new byte[cipher.GetOutputSize(input.Length)];
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            return output;
        }

        public void Dispose()
        {
            Array.Clear(key, 0, key.Length);
        }
    }
}

namespace System.Net.Http
{
    public enum HttpVersionPolicy
    {
        RequestVersionOrLower,
        RequestVersionOrHigher,
        RequestVersionExact
    }
}

public static class Net48Shims
{
    private sealed class ClientVersion
    {
        public Version Version = HttpVersion.Version11;
        public HttpVersionPolicy Policy;
    }

    private static readonly ConditionalWeakTable<HttpClient, ClientVersion> clientVersions = new ConditionalWeakTable<HttpClient, ClientVersion>();
    private static readonly ConditionalWeakTable<HttpRequestMessage, ClientVersion> requestPolicies = new ConditionalWeakTable<HttpRequestMessage, ClientVersion>();

    /// <summary>Stream.ValidateBufferArguments of newer .NET, in scope through a global using static.</summary>
    public static void ValidateBufferArguments(byte[] buffer, int offset, int count)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        if (offset < 0 || count < 0 || count > buffer.Length - offset)
        {
            throw new ArgumentOutOfRangeException(offset < 0 ? nameof(offset) : nameof(count));
        }
    }

    extension(HttpVersion)
    {
        public static Version Version20 => new Version(2, 0);
    }

    extension(HttpClient client)
    {
        public Version DefaultRequestVersion
        {
            get => clientVersions.GetOrCreateValue(client).Version;
            set => clientVersions.GetOrCreateValue(client).Version = value;
        }

        public HttpVersionPolicy DefaultVersionPolicy
        {
            get => clientVersions.GetOrCreateValue(client).Policy;
            set => clientVersions.GetOrCreateValue(client).Policy = value;
        }
    }

    extension(HttpRequestMessage request)
    {
        /// <summary>net48 speaks HTTP/1.1 at most: a request that may go lower goes out as 1.1.</summary>
        public HttpVersionPolicy VersionPolicy
        {
            get => requestPolicies.GetOrCreateValue(request).Policy;
            set
            {
                requestPolicies.GetOrCreateValue(request).Policy = value;
                if (value == HttpVersionPolicy.RequestVersionOrLower && request.Version > HttpVersion.Version11)
                {
                    request.Version = HttpVersion.Version11;
                }
            }
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition)
            {
                throw new ObjectDisposedException(instance?.GetType().FullName);
            }
        }
    }

    extension(RSA rsa)
    {
        /// <summary>Reads a PEM public or private RSA key into this instance.</summary>
        public void ImportFromPem(string input)
        {
            var pem = new PemReader(new StringReader(input)).ReadObject();
            var key = pem is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)pem;
            rsa.ImportParameters(key is RsaPrivateCrtKeyParameters priv
                ? DotNetUtilities.ToRSAParameters(priv)
                : DotNetUtilities.ToRSAParameters((RsaKeyParameters)key));
        }
    }

    extension(TextBox textBox)
    {
        /// <summary>net48's TextBox draws no placeholder, so there is none to keep.</summary>
        public string PlaceholderText
        {
            get => string.Empty;
            set { }
        }
    }
}
