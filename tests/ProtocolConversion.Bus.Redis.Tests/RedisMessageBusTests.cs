/*
 * Checks the Redis-backed message bus end to end against a live server, with every test sharing
 * one static connection and taking a fresh topic. Handlers write each payload's UTF-8 text into an
 * unbounded channel, and assertions read from it under a five-second limit. Raw subscribers on the
 * same connection observe the Redis channels directly, to confirm what the bus puts on the wire or
 * to inject bytes the bus never produced. Absence of delivery is checked by waiting a fixed grace
 * period and then finding the channel empty.
 */
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Core.Instances;
using StackExchange.Redis;
using Xunit;

namespace ProtocolConversion.Bus.Redis.Tests;

/// <summary>Runs the bus against the Redis server on localhost:6379; each test uses its own topic.</summary>
public sealed class RedisMessageBusTests
{
    /// <summary>
    /// Opened once when the type is initialized and borrowed by every test, so no test may close
    /// it.
    /// </summary>
    private static readonly IConnectionMultiplexer Connection = ConnectionMultiplexer.Connect("localhost:6379");
    /// <summary>
    /// How long a test waits before asserting that something did not arrive, since absence cannot
    /// be awaited directly.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so concurrent tests on the same server
    /// never see each other's messages.
    /// </summary>
    private static string NewTopic() => Guid.NewGuid().ToString("N");

    private static ConversionMessage Message(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The channel is unbounded, so the handler's write completes without waiting for a reader.
    /// </summary>
    private static Func<ConversionMessage, CancellationToken, Task> Into(Channel<string> received) =>
        (m, _) => received.Writer.WriteAsync(Encoding.UTF8.GetString(m.Payload)).AsTask();

    /// <summary>
    /// Throws a TimeoutException after five seconds, so a lost message fails the test instead of
    /// hanging it.
    /// </summary>
    private static Task<string> Next(Channel<string> received) =>
        received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

    [Fact]
    public async Task PublishedMessagesReachHandlerAndPrefixedChannel()
    {
        var builder = new ConversionInstanceBuilder().UseRedisBus(o => o.ChannelPrefix = "test:");
        await using var bus = (RedisMessageBus)builder.Bus!;
        var topic = NewTopic();
        var received = Channel.CreateUnbounded<string>();
        // Subscribed before publishing because Redis pub/sub does not keep messages for
        // subscribers that join later.
        var raw = await Connection.GetSubscriber().SubscribeAsync(RedisChannel.Literal("test:" + topic));
        await using var handle = await bus.SubscribeAsync(topic, Into(received));

        await bus.PublishAsync(topic, Message("one"));
        await bus.PublishAsync(topic, Message("two"));

        Assert.Equal("one", await Next(received));
        Assert.Equal("two", await Next(received));
        for (var i = 0; i < 2; i++)
        {
            // Each message seen on "test:" plus the topic must decode with the shared serializer,
            // which shows the prefix was applied and the payload is JSON.
            var payload = (await raw.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5))).Message;
            Assert.NotNull(ConversionMessageSerializer.Deserialize((byte[])payload!));
        }
        await raw.UnsubscribeAsync();
    }

    [Fact]
    public async Task UndecodableMessagesAndThrowingHandlersDoNotEndSubscription()
    {
        await using var bus = new RedisMessageBus(Connection, new RedisBusOptions());
        var topic = NewTopic();
        var received = Channel.CreateUnbounded<string>();
        var calls = 0;
        // Trace: the injected "not json" reaches no handler, "throws" is call 1 and throws,
        // "after" is call 2 and is delivered, so calls ends at 2.
        await using var handle = await bus.SubscribeAsync(topic, async (m, ct) =>
        {
            if (Interlocked.Increment(ref calls) == 1)
                throw new InvalidOperationException("handler fault");
            await Into(received)(m, ct);
        });

        // Bypasses the bus and puts non-JSON bytes on the default "protocol-conversion:" channel.
        await Connection.GetSubscriber().PublishAsync(
            RedisChannel.Literal("protocol-conversion:" + topic), Encoding.UTF8.GetBytes("not json"));
        await bus.PublishAsync(topic, Message("throws"));
        await bus.PublishAsync(topic, Message("after"));

        Assert.Equal("after", await Next(received));
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task DisposingOneHandleStopsOnlyThatSubscription()
    {
        await using var bus = new RedisMessageBus(Connection, new RedisBusOptions());
        var topic = NewTopic();
        var first = Channel.CreateUnbounded<string>();
        var second = Channel.CreateUnbounded<string>();
        var firstHandle = await bus.SubscribeAsync(topic, Into(first));
        await using var secondHandle = await bus.SubscribeAsync(topic, Into(second));

        // Disposed before the publish, so only the second handle should still be receiving.
        await firstHandle.DisposeAsync();
        await bus.PublishAsync(topic, Message("m"));

        Assert.Equal("m", await Next(second));
        await Task.Delay(Grace);
        Assert.False(first.Reader.TryRead(out _));
    }

    [Fact]
    public async Task DisposedBusOnBorrowedConnectionStopsDelivering()
    {
        // Not in a using block because the test disposes it explicitly and then keeps using it.
        var bus = new RedisMessageBus(Connection, new RedisBusOptions());
        var topic = NewTopic();
        var received = Channel.CreateUnbounded<string>();
        await bus.SubscribeAsync(topic, Into(received));

        await bus.DisposeAsync();

        Assert.True(Connection.IsConnected);
        var channel = RedisChannel.Literal("protocol-conversion:" + topic);
        // Receiving "late" on a fresh subscriber proves the message went through the server, so an
        // empty channel afterwards means the disposed bus dropped it.
        var raw = await Connection.GetSubscriber().SubscribeAsync(channel);
        await Connection.GetSubscriber().PublishAsync(channel, ConversionMessageSerializer.Serialize(Message("late")));
        await raw.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        await raw.UnsubscribeAsync();
        await Task.Delay(Grace);
        Assert.False(received.Reader.TryRead(out _));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => bus.PublishAsync(topic, Message("x")));
    }

    [Fact]
    public async Task AddRedisMessageBusRegistersOneNamedBusUnlessOneIsRegistered()
    {
        await using (var provider = new ServiceCollection().AddRedisMessageBus(o => o.Name = "di").BuildServiceProvider())
        {
            var bus = Assert.IsType<RedisMessageBus>(provider.GetRequiredService<IMessageBus>());
            Assert.Equal("di", bus.Name);
            // Resolving twice returns the same instance, so the bus is registered as a singleton.
            Assert.Same(bus, provider.GetRequiredService<IMessageBus>());
        }

        await using var existing = new RedisMessageBus(Connection, new RedisBusOptions());
        // The bus registered first must still be the one resolved, so AddRedisMessageBus adds
        // nothing when an IMessageBus already exists.
        var services = new ServiceCollection().AddSingleton<IMessageBus>(existing).AddRedisMessageBus();
        await using var other = services.BuildServiceProvider();
        Assert.Same(existing, other.GetRequiredService<IMessageBus>());
    }

    [Fact]
    public async Task InvalidArgumentsAreRejected()
    {
        await using var bus = new RedisMessageBus(Connection, new RedisBusOptions());

        // A whitespace-only topic counts as invalid, not just a null or empty one.
        await Assert.ThrowsAsync<ArgumentException>(() => bus.PublishAsync(" ", Message("m")));
        await Assert.ThrowsAsync<ArgumentNullException>(() => bus.PublishAsync("t", null!));
        await Assert.ThrowsAsync<ArgumentNullException>(() => bus.SubscribeAsync("t", null!));
    }
}
