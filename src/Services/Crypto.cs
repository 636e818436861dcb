/*
 * Turns a password into a 32-byte key with Argon2id, using salt and cost values carried in
 * KdfParams, and seals or opens byte arrays with AES-GCM under that key. The same password and
 * KdfParams always give the same key, so the values from NewKdf have to be kept with the data.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Konscious.Security.Cryptography;

namespace Elbelio.Services;

// Стойкий к GPU-перебору вывод ключа и шифрование AES-256-GCM
public static class Crypto
{
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int SaltSize = 16;

    // Параметры новой базы. 64 МБ и 3 прохода
    public static Models.KdfParams NewKdf() => new()
    {
        Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltSize)),
        MemoryKb = 64 * 1024,
        Iterations = 3,
        Parallelism = 4,
    };

    public static byte[] DeriveKey(string password, Models.KdfParams kdf)
    {
        // The UTF-8 copy of the password is zeroed in finally even if Argon2 throws, but the
        // string itself cannot be cleared.
        byte[] pwd = Encoding.UTF8.GetBytes(password);
        try
        {
            using var argon = new Argon2id(pwd)
            {
                Salt = Convert.FromBase64String(kdf.Salt),
                MemorySize = kdf.MemoryKb,
                Iterations = kdf.Iterations,
                DegreeOfParallelism = kdf.Parallelism,
            };
            // The returned array belongs to the caller, which can clear it with Wipe.
            return argon.GetBytes(KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pwd);
        }
    }

    // Argon2id работает долго и требует много памяти, на UI-потоке нельзя
    public static Task<byte[]> DeriveKeyAsync(string password, Models.KdfParams kdf) =>
        Task.Run(() => DeriveKey(password, kdf));

    // Результат = nonce(12) + шифртекст + тег(16)
    public static byte[] Encrypt(byte[] key, byte[] plain, string aad)
    {
        // For example, 100 plaintext bytes give 12 + 100 + 16 = 128.
        byte[] blob = new byte[NonceSize + plain.Length + TagSize];
        var span = blob.AsSpan(0, NonceSize);
        // A fresh random nonce is drawn on each call, so equal inputs encrypt differently; GCM
        // must never reuse a nonce under the same key.
        RandomNumberGenerator.Fill(span);
        using var gcm = new AesGcm(key, TagSize);
        // The aad is authenticated but not stored in the blob, so Decrypt must be given the
        // identical string.
        gcm.Encrypt(span, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), Encoding.UTF8.GetBytes(aad));
        return blob;
    }

    public static byte[] Decrypt(byte[] key, byte[] blob, string aad)
    {
        // 28 bytes is the smallest valid blob and holds an empty plaintext.
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Поврежденные данные");
        }
        int ctLen = blob.Length - NonceSize - TagSize;
        byte[] plain = new byte[ctLen];
        using var gcm = new AesGcm(key, TagSize);
        // Throws a CryptographicException instead of returning data on a wrong key, altered bytes
        // or a different aad.
        gcm.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, ctLen), blob.AsSpan(NonceSize + ctLen), plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }

    public static void Wipe(byte[]? data)
    {
        if (data != null)
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }
}
