/*
 * Persistent device identity: an id and an RSA private key stored as JSON, with signing,
 * verification and key wrapping built on that key. LoadAsync returns the stored identity, or
 * creates and saves one with a new 2048-bit key. SaveAsync writes through a temporary file so the
 * target is replaced whole.
 */
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;

namespace ZenroFen.Services;

public sealed class ComputerIdentity
{
    /// <summary>
    /// Static, so loads are serialized across all instances and two first-time callers cannot each
    /// generate and save a key.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    public string PrivateKey { get; set; } = "";
    public string? PinnedServerKey { get; set; }
    /// <summary>
    /// Recomputed from PrivateKey on every read, in the SubjectPublicKeyInfo form that Verify and
    /// EncryptKey import.
    /// </summary>
    public string PublicKey
    {
        get
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPrivateKey(Convert.FromBase64String(PrivateKey), out _);
            return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        }
    }

    public static async Task<ComputerIdentity> LoadAsync(string path, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            // A file that deserializes to null throws instead of being regenerated, so a stored
            // key is never silently replaced.
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<ComputerIdentity>(
                    await File.ReadAllTextAsync(path, ct)) ?? throw new InvalidDataException("Bilgisayar kimliği okunamadı.");
            }
            using var rsa = RSA.Create(2048);
            var identity = new ComputerIdentity { PrivateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey()) };
            await identity.SaveAsync(path, ct);
            return identity;
        }
        finally { Gate.Release(); }
    }

    public async Task SaveAsync(string path, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name with CreateNew avoids clashing with another save in progress; on
        // Unix the file is readable and writable only by its owner.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(
                temporary,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
                }))
            {
                await JsonSerializer.SerializeAsync(file, this, cancellationToken: ct);
                file.Flush(flushToDisk: true);
            }
            // Flushed to disk, then renamed over the target; after a successful move the finally
            // block has nothing to delete.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    public string Sign(string text)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPrivateKey(Convert.FromBase64String(PrivateKey), out _);
        return Convert.ToBase64String(rsa.SignData(System.Text.Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }
    public static bool Verify(string publicKey, string text, string proof)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Keys outside 2048-4096 bits are rejected, and malformed Base64 or key data returns
            // false instead of throwing.
            return rsa.KeySize is >= 2048 and <= 4096 &&
                rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(text),
                    Convert.FromBase64String(proof), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }
    public static string EncryptKey(string publicKey, byte[] key)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // OAEP with SHA-256 on a 2048-bit key carries at most 256 - 2·32 - 2 = 190 bytes, which is
        // enough for a 32-byte session key.
        return Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256));
    }
    public byte[] DecryptKey(string encrypted)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPrivateKey(Convert.FromBase64String(PrivateKey), out _);
        return rsa.Decrypt(Convert.FromBase64String(encrypted), RSAEncryptionPadding.OaepSHA256);
    }
}
