using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Bus.Redis;
using ProtocolConversion.Core.Instances;

// Subscribes to TOPIC through a builder's bus, publishes each line of standard input through a bus
// resolved from DI, and waits until every line has come back.
var topic = args.Length > 0 ? args[0] : "demo";
var sent = 0;
var received = 0;

var builder = new ConversionInstanceBuilder().UseRedisBus();
await using var subscriber = (RedisMessageBus)builder.Bus!;
var subscription = await builder.Bus!.SubscribeAsync(topic, (message, _) =>
{
    Console.WriteLine($"received on {topic}: {Encoding.UTF8.GetString(message.Payload)}");
    Interlocked.Increment(ref received);
    return Task.CompletedTask;
}).ConfigureAwait(false);

await using var provider = new ServiceCollection().AddRedisMessageBus().BuildServiceProvider();
var publisher = provider.GetRequiredService<IMessageBus>();
while (Console.ReadLine() is { } line)
{
    await publisher.PublishAsync(topic, new ConversionMessage(Encoding.UTF8.GetBytes(line))).ConfigureAwait(false);
    sent++;
}

var deadline = DateTime.UtcNow.AddSeconds(5);
while (Volatile.Read(ref received) < sent && DateTime.UtcNow < deadline)
    await Task.Delay(50).ConfigureAwait(false);
await subscription.DisposeAsync().ConfigureAwait(false);
