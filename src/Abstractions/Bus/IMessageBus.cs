using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Bus;

/// <summary>
/// A message bus that publishes <see cref="ConversionMessage"/>s to topics and delivers them to subscribers.
/// </summary>
public interface IMessageBus
{
    /// <summary>Logical name of the bus.</summary>
    string Name { get; }

    /// <summary>Publishes <paramref name="message"/> to <paramref name="topic"/>.</summary>
    Task PublishAsync(string topic, ConversionMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Delivers each message published to <paramref name="topic"/> to <paramref name="handler"/> until
    /// the returned handle is disposed.
    /// </summary>
    Task<IAsyncDisposable> SubscribeAsync(
        string topic,
        Func<ConversionMessage, CancellationToken, Task> handler,
        CancellationToken cancellationToken = default);
}
