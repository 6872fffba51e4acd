/*
 * Keeps one shared RabbitMQ connection and one shared channel behind a single semaphore.
 * TryConnectAsync opens the connection and wires shutdown, callback-exception and blocked handlers
 * that reconnect through it again. CreateChannelAsync first ensures a connection, then returns the
 * open channel or opens a new one. Dispose sets a flag that makes IsConnected false and the
 * handlers do nothing.
 */
using Microsoft.Extensions.Logging;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

using System.Net.Sockets;

namespace LANBERO.CoreTenant.Domain.Messaging;

public class RabbitMqConnection : IDisposable
{
    private readonly IConnectionFactory _factory;
    private readonly ILogger<RabbitMqConnection> _logger;
    /// <summary>
    /// Count 1: one caller at a time connects or creates the channel. CreateChannelAsync calls
    /// TryConnectAsync before taking it, since SemaphoreSlim is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);

    private IConnection _connection;
    /// <summary>
    /// With 1, the loop makes one attempt: a caught failure waits 2^0 = 1 second, then
    /// InvalidOperationException is thrown.
    /// </summary>
    private readonly int _retryCount = 1;

    private bool _disposed;

    private IChannel _channel;

    public RabbitMqConnection(IConnectionFactory factory, ILogger<RabbitMqConnection> logger)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsConnected => _connection != null && _connection.IsOpen && !_disposed;

    public async Task<IConnection> TryConnectAsync()
    {
        if (IsConnected) return _connection;

        await _connectionLock.WaitAsync();
        try
        {
            // Rechecks under the lock, so a caller that waited while another connected returns
            // that connection.
            if (IsConnected) return _connection;

            _logger.LogInformation("RabbitMQ Client is trying to connect...");

            // The old channel was opened on the previous connection, so it is closed and cleared
            // first.
            if (_channel != null)
            {
                await _channel.CloseAsync();
                _channel = null;
            }
            var retry = 0;
            while (retry < _retryCount)
            {
                try
                {


                    _connection = await _factory.CreateConnectionAsync();

                    _connection.ConnectionShutdownAsync += OnConnectionShutdownAsync;
                    _connection.CallbackExceptionAsync += OnCallbackExceptionAsync;
                    _connection.ConnectionBlockedAsync += OnConnectionBlockedAsync;

                    // A connection that is not open after creation moves the loop on with no
                    // delay.
                    if (IsConnected)
                    {
                        _logger.LogInformation("RabbitMQ persistent connection acquired to host '{HostName}'.", _connection.Endpoint.HostName);
                        return _connection;
                    }
                }
                catch (BrokerUnreachableException bre)
                {
                    // The delay is 2^retry seconds: 1, 2, 4 for attempts 0, 1, 2. Other exception
                    // types leave the method at once, with the finally still releasing the lock.
                    _logger.LogWarning(bre, "RabbitMQ Broker unreachable, retrying in {Delay}s...", Math.Pow(2, retry));
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retry)));
                }
                catch (SocketException se)
                {
                    _logger.LogWarning(se, "RabbitMQ Socket exception, retrying in {Delay}s...", Math.Pow(2, retry));
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retry)));
                }
                retry++;
            }

            throw new InvalidOperationException("FATAL ERROR: Could not connect to RabbitMQ after retries.");
        }
        finally
        {
            _connectionLock.Release();
        }
    }
    public async Task<IChannel> CreateChannelAsync()
    {
        if (!IsConnected)
            await TryConnectAsync();

        // Under the connection lock, so callers at the same time share one channel.
        await _connectionLock.WaitAsync();
        try
        {
            if (_channel is not null && _channel.IsOpen) return this._channel;

            _channel = await _connection.CreateChannelAsync();

            return _channel;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Ignores events after Dispose; otherwise logs and reconnects, which returns at once while the
    /// connection still reports open.
    /// </summary>
    private Task OnConnectionBlockedAsync(object sender, ConnectionBlockedEventArgs e)
    {
        if (_disposed) return Task.CompletedTask;
        _logger.LogWarning("RabbitMQ connection is blocked. Reason: {Reason}", e.Reason);
        return TryReconnectAsync();
    }

    private Task OnCallbackExceptionAsync(object sender, CallbackExceptionEventArgs e)
    {
        if (_disposed) return Task.CompletedTask;
        _logger.LogError(e.Exception, "RabbitMQ connection callback exception occurred.");
        return TryReconnectAsync();
    }

    private Task OnConnectionShutdownAsync(object sender, ShutdownEventArgs e)
    {
        if (_disposed) return Task.CompletedTask;
        _logger.LogWarning("RabbitMQ connection is shutting down: {ReplyText}", e.ReplyText);
        return TryReconnectAsync();
    }

    private async Task TryReconnectAsync()
    {
        _logger.LogInformation("Attempting to reconnect to RabbitMQ...");
        await TryConnectAsync(); 
    }

    /// <summary>
    /// _disposed is set before the connection is disposed, so shutdown events raised meanwhile
    /// start no reconnect.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _channel?.Dispose();
        _disposed = true;
        _connection?.Dispose();
    }
}
