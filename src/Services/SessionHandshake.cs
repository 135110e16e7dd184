/*
 * One line of the session handshake between this computer and the kiosk; each step fills only its
 * own fields. The computer sends DeviceId, PublicKey, Nonce, Name (and ClassroomId with a token);
 * the kiosk answers Challenge, ServerKey, Signature over the nonce (and Proof with a token); the
 * computer sends Signature over the challenge (and Proof); the kiosk ends with Key, the session key
 * wrapped for the computer's public key when there is no token, or Error when it refuses.
 */
namespace ZenroFen.Services;

public sealed class SessionHandshake
{
    public string? DeviceId { get; set; }
    public string? PublicKey { get; set; }
    public string? Nonce { get; set; }
    public string? Name { get; set; }
    public long? ClassroomId { get; set; }
    public string? Challenge { get; set; }
    public string? ServerKey { get; set; }
    public string? Signature { get; set; }
    public string? Proof { get; set; }
    public string? Key { get; set; }
    public string? Error { get; set; }
}
