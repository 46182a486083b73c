namespace ProtocolConversion.Abstractions.Messages;

/// <summary>
/// A message carried by an <see cref="Bus.IMessageBus"/>.
/// </summary>
/// <param name="Payload">The message body.</param>
public sealed record ConversionMessage(byte[] Payload);
