/*
 * Carries one outgoing message with the exchange, routing key, correlation id and message id used
 * to publish it.
 */
namespace LANBERO.CoreTenant.Domain.Messaging;

public class MessagingContext
{

    public required string RoutingKey { get; init; }
    public required string Exchange { get; init; }
    public object Message { get; init; }


    public string CorrelationId { get; set; }
    public string MessageId { get; set; }
}
