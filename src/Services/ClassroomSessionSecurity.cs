/*
 * Session security shared with teachers' devices, keyed by a token both sides hold. HMAC-SHA256
 * over the token gives challenge proofs and a 32-byte AES-GCM session key. Commands are sealed
 * into a versioned packet, and incoming packets are opened from the same layout. A null session
 * key makes both directions pass data through unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroFen.Services;

internal static class ClassroomSessionSecurity
{
    public static string CreateProof(string token, string purpose, string challenge)
    {
        // The MAC covers a fixed prefix, the purpose and the challenge, joined by colons.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("welteto-classroom:" + purpose + ":" + challenge)));
    }

    public static bool VerifyProof(string token, string purpose, string challenge, string suppliedProof)
    {
        if (string.IsNullOrWhiteSpace(suppliedProof)) return false;
        byte[] supplied;
        try { supplied = Convert.FromBase64String(suppliedProof); } catch (FormatException) { return false; }
        var expected = Convert.FromBase64String(CreateProof(token, purpose, challenge));
        // Recomputes the expected proof and compares it in fixed time; blank or non-Base64 proofs
        // have already returned false above.
        return expected.Length == supplied.Length && CryptographicOperations.FixedTimeEquals(expected, supplied);
    }

    public static byte[] DeriveSessionKey(string token, string challenge)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token));
        // The 32-byte HMAC output is used directly as an AES-256 key.
        return hmac.ComputeHash(Encoding.UTF8.GetBytes("welteto-classroom:session:" + challenge));
    }

    public static byte[] Decrypt(byte[] payload, byte[]? sessionKey)
    {
        if (sessionKey is null) return payload;
        // Layout: byte 0 is format 1, bytes 1-12 are the nonce, 13-28 the tag and the rest the
        // ciphertext, so 29 bytes is an empty message; a wrong tag makes AesGcm throw.
        if (payload.Length < 29 || payload[0] != 1) throw new InvalidDataException("Şifreli sınıf paketi geçersiz.");
        var nonce = payload.AsSpan(1, 12); var tag = payload.AsSpan(13, 16); var cipher = payload.AsSpan(29);
        var plain = new byte[cipher.Length]; using var gcm = new AesGcm(sessionKey, tag.Length); gcm.Decrypt(nonce, cipher, tag, plain); return plain;
    }

    public static string EncryptCommand(string payload, byte[]? sessionKey)
    {
        // Without a key the command goes out as plain text, with no enc: prefix.
        if (sessionKey is null) return payload;
        var plain = Encoding.UTF8.GetBytes(payload); var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[plain.Length];
        using var gcm = new AesGcm(sessionKey, tag.Length); gcm.Encrypt(nonce, plain, cipher, tag);
        // Builds the layout Decrypt reads, using a fresh random 12-byte nonce for each command.
        var packet = new byte[1 + nonce.Length + tag.Length + cipher.Length]; packet[0] = 1;
        Buffer.BlockCopy(nonce, 0, packet, 1, nonce.Length); Buffer.BlockCopy(tag, 0, packet, 13, tag.Length); Buffer.BlockCopy(cipher, 0, packet, 29, cipher.Length);
        return "enc:" + Convert.ToBase64String(packet);
    }
}
