using System.Collections.Concurrent;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Messages;
using StackExchange.Redis;

namespace ProtocolConversion.Bus.Redis;

/// <summary>
/// An <see cref="IMessageBus"/> implementation built on Redis Pub/Sub (via StackExchange.Redis).
/// <c>PublishAsync</c> serializes the <see cref="ConversionMessage"/> and calls
/// <c>ISubscriber.PublishAsync</c>. <c>SubscribeAsync</c> creates a
/// <see cref="StackExchange.Redis.ChannelMessageQueue"/>, registers a handler, and wraps the
/// result in a disposable subscription that unsubscribes on dispose.
/// </summary>
public sealed class RedisMessageBus : IMessageBus, IAsyncDisposable
{
    private readonly RedisBusOptions _options;
    private readonly IConnectionMultiplexer _connection;
    private readonly bool _ownsConnection;
    private readonly ConcurrentDictionary<string, ChannelMessageQueue> _queues = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>Creates a <see cref="RedisMessageBus"/> that owns its own connection.</summary>
    public RedisMessageBus(RedisBusOptions options)
        : this(Connect(options), options, ownsConnection: true) { }

    /// <summary>
    /// Creates a <see cref="RedisMessageBus"/> wrapping a caller-supplied
    /// <see cref="IConnectionMultiplexer"/>. The bus will NOT close or dispose the multiplexer.
    /// </summary>
    public RedisMessageBus(IConnectionMultiplexer connection, RedisBusOptions options)
        : this(connection, options, ownsConnection: false) { }

    private RedisMessageBus(IConnectionMultiplexer connection, RedisBusOptions options, bool ownsConnection)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _ownsConnection = ownsConnection;
    }

    /// <inheritdoc/>
    public string Name => _options.Name;

    private static IConnectionMultiplexer Connect(RedisBusOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var cfg = ConfigurationOptions.Parse(options.ConnectionString);
        // ConnectTimeout is in milliseconds, so the default 5000 waits five seconds for the first
        // connection.
        cfg.ConnectTimeout = options.ConnectTimeoutMs;
        // With AbortOnConnectFail off, Connect returns a multiplexer that keeps retrying in the
        // background instead of throwing when the server is down at startup.
        cfg.AbortOnConnectFail = false;
        return ConnectionMultiplexer.Connect(cfg);
    }

    /// <summary>
    /// Literal keeps a prefix or topic containing glob characters such as '*' from being treated as
    /// a pattern subscription.
    /// </summary>
    private RedisChannel ChannelFor(string topic) =>
        RedisChannel.Literal(_options.ChannelPrefix + topic);

    /// <inheritdoc/>
    public async Task PublishAsync(string topic, ConversionMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        ArgumentNullException.ThrowIfNull(message);
        ObjectDisposedException.ThrowIf(_disposed, this);

        byte[] bytes = ConversionMessageSerializer.Serialize(message);
        ISubscriber sub = _connection.GetSubscriber();
        await sub.PublishAsync(ChannelFor(topic), bytes).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<IAsyncDisposable> SubscribeAsync(
        string topic,
        Func<ConversionMessage, CancellationToken, Task> handler,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        ArgumentNullException.ThrowIfNull(handler);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var channel = ChannelFor(topic);
        var sub = _connection.GetSubscriber();
        var queue = await sub.SubscribeAsync(channel).ConfigureAwait(false);

        // The handler runs once per Redis message and always receives CancellationToken.None, so
        // cancelling the subscribe call does not stop later deliveries.
        queue.OnMessage(async redisMessage =>
        {
            try
            {
                // The payload is cast straight to a byte array; a message that fails to decode
                // falls into the catch below and is dropped.
                var msg = ConversionMessageSerializer.Deserialize((byte[])redisMessage.Message!);
                await handler(msg, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Swallow handler exceptions to keep the subscription alive.
            }
        });

        // A fresh GUID per key lets several subscriptions to one topic be tracked side by side
        // without overwriting each other.
        var key = $"{topic}:{Guid.NewGuid():N}";
        _queues[key] = queue;

        return new Subscription(this, channel, queue);
    }

    private async Task UnsubscribeAsync(RedisChannel channel, ChannelMessageQueue queue)
    {
        // Remove the queue from tracking regardless of whether it was already disposed.
        foreach (var kv in _queues.Where(kv => kv.Value == queue).ToArray())
            _queues.TryRemove(kv.Key, out _);

        await queue.UnsubscribeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Every tracked queue is unsubscribed before it is forgotten, so no handler of this bus
        // receives again, even on a borrowed connection that stays open.
        foreach (var queue in _queues.Values)
            await queue.UnsubscribeAsync().ConfigureAwait(false);
        _queues.Clear();

        // Only a connection created by this bus is disposed; one supplied by the caller stays
        // under the caller's control.
        if (_ownsConnection)
            await _connection.DisposeAsync().ConfigureAwait(false);
    }

    // ──────────────────────────────────────────────
    // Subscription handle
    // ──────────────────────────────────────────────

    private sealed class Subscription : IAsyncDisposable
    {
        private readonly RedisMessageBus _bus;
        private readonly RedisChannel _channel;
        private readonly ChannelMessageQueue _queue;

        public Subscription(RedisMessageBus bus, RedisChannel channel, ChannelMessageQueue queue)
        {
            _bus = bus;
            _channel = channel;
            _queue = queue;
        }

        /// <summary>
        /// Each handle unsubscribes only its own queue, so other subscriptions on the same channel
        /// keep receiving.
        /// </summary>
        public ValueTask DisposeAsync()
            => new(_bus.UnsubscribeAsync(_channel, _queue));
    }
}
