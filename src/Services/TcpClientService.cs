/*
 * Keeps one TCP connection to the kiosk at KioskIpAddress:KioskPort, one JSON object a line, and
 * reconnects every few seconds after it fails or ends until StopAsync. Each connection starts with
 * the SessionHandshake steps: the kiosk signs this computer's nonce with the key pinned on first
 * contact, this computer signs the kiosk's challenge with its ComputerIdentity, and with a
 * ClassroomAccessToken both sides also prove the token. The session key comes from the token, or
 * else is wrapped by the kiosk for this computer's public key; every later line is sealed with it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenroFen.Services;

public sealed class TcpClientService : ITcpClientService
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    internal static TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(3);
    private readonly ISettingsService _settings;
    private readonly string _identityPath;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _sync = new();
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private StreamWriter? _writer;
    private byte[]? _sessionKey;

    public TcpClientService(ISettingsService settings) : this(settings, Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ApplicationIdentity.DataFolder, "computer-identity.json"))
    {
    }

    internal TcpClientService(ISettingsService settings, string identityPath)
    {
        _settings = settings;
        _identityPath = identityPath;
    }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<TcpMessage>? MessageReceived;
    public string? ConnectedIpAddress { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            if (_loop is null)
            {
                _stop = new CancellationTokenSource();
                var token = _stop.Token;
                _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
            }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task? loop;
        lock (_sync)
        {
            loop = _loop;
            _loop = null;
            _stop?.Cancel();
        }
        if (loop is not null) await loop.WaitAsync(cancellationToken);
    }

    public async Task<bool> SendCommandAsync(TcpCommand command)
    {
        StreamWriter? writer; byte[]? key;
        lock (_sync) { writer = _writer; key = _sessionKey; }
        if (writer is null) return false;
        await _sendGate.WaitAsync();
        try
        {
            await writer.WriteLineAsync(ClassroomSessionSecurity.EncryptCommand(JsonSerializer.Serialize(command, Json), key));
            return true;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { return false; }
        finally { _sendGate.Release(); }
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var settings = await _settings.LoadAsync();
                StatusChanged?.Invoke(this, $"Kiosk bekleniyor: {settings.KioskIpAddress}:{settings.KioskPort}");
                using var client = new TcpClient();
                await client.ConnectAsync(settings.KioskIpAddress, settings.KioskPort, token);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var key = await HandshakeAsync(reader, writer, settings, token);
                var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                lock (_sync) { _writer = writer; _sessionKey = key; }
                ConnectedIpAddress = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
                ConnectionStateChanged?.Invoke(this, true);
                try
                {
                    while (await reader.ReadLineAsync(token) is { } line)
                    {
                        if (!line.StartsWith("enc:", StringComparison.Ordinal)) throw new InvalidDataException("Kiosk şifresiz mesaj gönderdi.");
                        var json = ClassroomSessionSecurity.Decrypt(Convert.FromBase64String(line[4..]), key);
                        if (JsonSerializer.Deserialize<TcpMessage>(json, Json) is { } message) MessageReceived?.Invoke(this, message);
                    }
                }
                finally
                {
                    lock (_sync) { _writer = null; _sessionKey = null; }
                    ConnectedIpAddress = null;
                    ConnectionStateChanged?.Invoke(this, false);
                }
                StatusChanged?.Invoke(this, "Kiosk bağlantıyı kapattı");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception exception) { StatusChanged?.Invoke(this, "Kiosk bağlantısı kurulamadı: " + exception.Message); }

            try { await Task.Delay(ReconnectDelay, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<byte[]> HandshakeAsync(StreamReader reader, StreamWriter writer, AppSettings settings, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var identity = await ComputerIdentity.LoadAsync(_identityPath, timeout.Token);
        var accessToken = string.IsNullOrWhiteSpace(settings.ClassroomAccessToken) ? null : settings.ClassroomAccessToken;
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await WriteAsync(writer, new SessionHandshake
        {
            DeviceId = identity.DeviceId, PublicKey = identity.PublicKey, Nonce = nonce,
            Name = string.IsNullOrWhiteSpace(settings.ComputerName) ? Environment.MachineName : settings.ComputerName,
            ClassroomId = accessToken is null ? null : settings.SelectedClassroomId
        });
        var hello = await ReadAsync(reader, timeout.Token);
        if (hello.ServerKey is null || hello.Challenge is null || !ComputerIdentity.Verify(hello.ServerKey, nonce, hello.Signature ?? ""))
            throw new InvalidDataException("Kiosk kimliği doğrulanamadı.");
        if (accessToken is not null && !ClassroomSessionSecurity.VerifyProof(accessToken, "kiosk", nonce, hello.Proof ?? ""))
            throw new InvalidDataException("Kiosk sınıf anahtarını kanıtlayamadı.");
        if (identity.PinnedServerKey is null)
        {
            identity.PinnedServerKey = hello.ServerKey;
            await identity.SaveAsync(_identityPath, timeout.Token);
        }
        else if (identity.PinnedServerKey != hello.ServerKey) throw new InvalidDataException("Kiosk anahtarı değişmiş; bağlantı reddedildi.");

        await WriteAsync(writer, new SessionHandshake
        {
            Signature = identity.Sign(hello.Challenge),
            Proof = accessToken is null ? null : ClassroomSessionSecurity.CreateProof(accessToken, "computer", hello.Challenge)
        });
        var session = await ReadAsync(reader, timeout.Token);
        return accessToken is not null
            ? ClassroomSessionSecurity.DeriveSessionKey(accessToken, hello.Challenge)
            : identity.DecryptKey(session.Key ?? throw new InvalidDataException("Kiosk oturum anahtarı göndermedi."));
    }

    private static Task WriteAsync(StreamWriter writer, SessionHandshake step) =>
        writer.WriteLineAsync(JsonSerializer.Serialize(step, Json));

    private static async Task<SessionHandshake> ReadAsync(StreamReader reader, CancellationToken token)
    {
        var line = await reader.ReadLineAsync(token) ?? throw new IOException("Kiosk bağlantıyı kapattı.");
        var step = JsonSerializer.Deserialize<SessionHandshake>(line, Json) ?? throw new InvalidDataException("Kiosk yanıtı okunamadı.");
        return step.Error is null ? step : throw new InvalidOperationException(step.Error);
    }
}
