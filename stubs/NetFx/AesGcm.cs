// 대체 구현(stand-in): .NET 8의 System.Security.Cryptography.AesGcm — net48에는 없음.
// MqttCrypto가 부르는 생성자/Encrypt/Decrypt/Dispose만, 실제 AES-GCM은 BouncyCastle에 넘김.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes) { _key = (byte[])key.Clone(); _tagSize = tagSizeInBytes; }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
    {
        var output = Run(true, nonce, plaintext);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        // A failed tag check throws a plain CryptographicException in this stub, whereas .NET 8
        // throws its subclass AuthenticationTagMismatchException.
        try { Buffer.BlockCopy(Run(false, nonce, input), 0, plaintext, 0, ciphertext.Length); }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("인증 태그 불일치", ex); }
    }

    private byte[] Run(bool encrypt, byte[] nonce, byte[] input)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
