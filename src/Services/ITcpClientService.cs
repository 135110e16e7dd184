/*
 * Connection to the school's kiosk: status and connection events, the messages it sends, and the
 * commands this computer sends back.
 */
namespace ZenroFen.Services;

public interface ITcpClientService
{
    event EventHandler<string>? StatusChanged;
    event EventHandler<bool>? ConnectionStateChanged;
    event EventHandler<TcpMessage>? MessageReceived;
    string? ConnectedIpAddress { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken);
    Task<bool> SendCommandAsync(TcpCommand command);
}
