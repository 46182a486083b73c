using ProtocolConversion.Abstractions.Bus;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// Builds a conversion instance; holds the message bus attached to it.
/// </summary>
public sealed class ConversionInstanceBuilder
{
    /// <summary>The attached bus, or <c>null</c> when none is attached.</summary>
    public IMessageBus? Bus { get; private set; }

    /// <summary>Attaches <paramref name="bus"/> and returns this builder.</summary>
    public ConversionInstanceBuilder UseBus(IMessageBus bus)
    {
        ArgumentNullException.ThrowIfNull(bus);
        Bus = bus;
        return this;
    }
}
