/*
 * Small protected files for the licence state (token, validation stamp, clock watermark). The text
 * is sealed with AES-GCM under a key derived from this device's fingerprint, so a file is neither
 * readable as plain text nor usable after editing or copying to another machine: such a file, like
 * an absent one, reads as null.
 */
using System.Security.Cryptography;
using System.Text;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>Reads and writes device-bound, tamper-evident text files. Never throws.</summary>
public static class SecureStorage
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("LandeNia.SecureStorage|" + DeviceFingerprint.Compute()));

    /// <summary>The stored text, or null when the file is absent, unreadable or was altered.</summary>
    public static string? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            if (data.Length < NonceSize + TagSize) return null;
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Seals and writes the text; a failure is swallowed (the state is then simply not kept).</summary>
    public static void Write(string path, string value)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(value);
            var data = new byte[NonceSize + TagSize + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
            using (var aes = new AesGcm(Key, TagSize))
                aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, data);
        }
        catch
        {
        }
    }

    /// <summary>Removes the file; an absent file is no error.</summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
