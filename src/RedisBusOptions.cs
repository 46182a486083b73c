namespace ProtocolConversion.Bus.Redis;

/// <summary>
/// Configuration for <see cref="RedisMessageBus"/>.
/// </summary>
public sealed class RedisBusOptions
{
    /// <summary>Logical name surfaced via <see cref="Abstractions.Bus.IMessageBus.Name"/>.</summary>
    public string Name { get; set; } = "redis";

    /// <summary>
    /// StackExchange.Redis configuration string, e.g. <c>"localhost:6379"</c>.
    /// </summary>
    public string ConnectionString { get; set; } = "localhost:6379";

    /// <summary>
    /// Channel namespace prefix. Publishes to topic <c>"Topic"</c> arrive on Redis channel
    /// <c>"{ChannelPrefix}Topic"</c>. Defaults to <c>"protocol-conversion:"</c>.
    /// </summary>
    public string ChannelPrefix { get; set; } = "protocol-conversion:";

    /// <summary>Milliseconds to wait for the Redis connection to establish. Defaults to 5000.</summary>
    public int ConnectTimeoutMs { get; set; } = 5000;
}
