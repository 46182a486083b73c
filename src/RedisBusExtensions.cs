using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ProtocolConversion.Abstractions.Bus;
using ProtocolConversion.Core.Instances;

namespace ProtocolConversion.Bus.Redis;

/// <summary>
/// Fluent extension methods for configuring a <see cref="RedisMessageBus"/>.
/// </summary>
public static class RedisBusExtensions
{
    /// <summary>Attaches a <see cref="RedisMessageBus"/> to the instance builder.</summary>
    public static ConversionInstanceBuilder UseRedisBus(
        this ConversionInstanceBuilder builder,
        Action<RedisBusOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The options object is built and configured once, here, so later changes to the configure
        // delegate's captured state do not reach this bus.
        var opts = new RedisBusOptions();
        configure?.Invoke(opts);

        return builder.UseBus(new RedisMessageBus(opts));
    }

    /// <summary>
    /// Registers a <see cref="RedisMessageBus"/> singleton as <see cref="IMessageBus"/> for use
    /// with the DI-based service host.
    /// </summary>
    public static IServiceCollection AddRedisMessageBus(
        this IServiceCollection services,
        Action<RedisBusOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var options = new RedisBusOptions();
        configure?.Invoke(options);

        // TryAdd leaves an already registered IMessageBus in place, but the options are still
        // built eagerly even when this registration is skipped.
        services.TryAddSingleton<IMessageBus>(_ => new RedisMessageBus(options));
        return services;
    }
}
