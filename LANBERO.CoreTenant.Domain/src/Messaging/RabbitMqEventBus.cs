/*
 * Publishes messages to RabbitMQ as camelCase JSON with persistent delivery. The constructor
 * blocks to get the shared channel and to declare a durable topic exchange, so the bus is ready
 * before its first publish. PublishAsync serialises the message and builds properties from the
 * context ids and the message's runtime type name. It then publishes to the context's exchange and
 * routing key under a retry policy.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Polly;

using RabbitMQ.Client;

using System.Text.Json;

namespace LANBERO.CoreTenant.Domain.Messaging;

public interface IRabbitMqNotificationPublisher
{
    Task PublishAsync(MessagingContext @event, CancellationToken ct = default);
}
public class RabbitMqEventBus: IRabbitMqNotificationPublisher
{
    private readonly RabbitMqConnection _connection;
    private readonly ILogger<RabbitMqEventBus> _logger;
    private readonly string _exchangeName;
    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly IAsyncPolicy _retryPolicy;
    private readonly IChannel _channel;
    private readonly IServiceScopeFactory _scopeFactory;

    public RabbitMqEventBus(RabbitMqConnection connection, IServiceScopeFactory scopeFactory, ILogger<RabbitMqEventBus> logger)
    {
        _connection = connection;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _exchangeName = "identity";  
        // Retries any exception twice after the first try, waiting 2^1 = 2s then 2^2 = 4s, since
        // Polly numbers retries from 1, so there are three attempts in all.
        _retryPolicy = Policy.Handle<Exception>()
           .WaitAndRetryAsync(2, i => TimeSpan.FromSeconds(Math.Pow(2, i)), (ex, ts) =>
            {
                _logger.LogWarning(ex, "RabbitMQ publish retry after {Delay}s", ts.TotalSeconds);
            });
        _channel=_connection.CreateChannelAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        // Declares the exchange named in _exchangeName; PublishAsync sends to whatever exchange
        // each context names.
        _channel.ExchangeDeclareAsync(
                        exchange: _exchangeName,
                        type: "topic",
                        durable: true,
                        autoDelete: false
                    ).Wait();
    }

    public async Task PublishAsync(MessagingContext @event, CancellationToken ct = default)
    {
        // The token stops the waits and any retry once the caller cancels.
        await _retryPolicy.ExecuteAsync(async _ =>
        {
            try
            {
                // Runtime type name, so the Type property and logs name the concrete message
                // class.
                string eventName = @event.Message.GetType().Name;
                // Declared as object, so System.Text.Json writes the runtime type's properties, in
                // camelCase.
                byte[] body = JsonSerializer.SerializeToUtf8Bytes(@event.Message, _jsonOptions);
                var props = new BasicProperties
                {
                    DeliveryMode = DeliveryModes.Persistent,
                    CorrelationId = @event.CorrelationId,
                    Headers = new Dictionary<string, object> { ["x-delay"] = 0 },
                    MessageId = @event.MessageId,
                    ContentType = "application/json",
                    Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                    Type = eventName // optional, useful for consumer routing
                };
                try
                {
                    // mandatory is true, so the broker returns a message that no queue is bound to
                    // receive instead of silently dropping it.
                    await _channel.BasicPublishAsync(
                        exchange: @event.Exchange,
                        routingKey: @event.RoutingKey,
                        mandatory: true,
                        basicProperties: props,
                        body: body,
                        cancellationToken: ct
                    );
                }

                catch (Exception ex)
                {
                    // Logged here and again by the outer catch before the policy sees it, so one
                    // failed attempt logs twice.
                    _logger.LogError(ex, "Error publishing event {Event} to exchange {Exchange}", eventName, @event.Exchange);
                    throw;
                }
                _logger.LogInformation("Published {Event} to exchange {Exchange}",
                    eventName, _exchangeName);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error publishing event {Event}", @event.Message.GetType().Name);
                throw;
            }
        }, ct);
    }
}
