using System.Text.Json;

namespace ProtocolConversion.Abstractions.Messages;

/// <summary>
/// Turns a <see cref="ConversionMessage"/> into UTF-8 JSON bytes and back.
/// </summary>
public static class ConversionMessageSerializer
{
    /// <summary>Serializes <paramref name="message"/> to UTF-8 JSON.</summary>
    public static byte[] Serialize(ConversionMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.SerializeToUtf8Bytes(message);
    }

    /// <summary>
    /// Deserializes a message; throws <see cref="JsonException"/> when <paramref name="bytes"/> hold no message.
    /// </summary>
    public static ConversionMessage Deserialize(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return JsonSerializer.Deserialize<ConversionMessage>(bytes)
            ?? throw new JsonException("The bytes hold no message.");
    }
}
