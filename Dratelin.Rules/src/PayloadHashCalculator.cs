/*
 * Produces SHA-256 hex digests of JSON payloads in a canonical form, so equal content hashes the
 * same whatever its property order or whitespace. ComputeHash serializes a typed payload with
 * camelCase names and passes the text to ComputeCanonicalJsonHash. That method wraps the canonical
 * body with a trimmed operation name before hashing. ComputeCanonicalPayloadDigest canonicalizes
 * the body alone and, when the text is not JSON, hashes the trimmed text as is. Every JSON path
 * relies on WriteCanonicalElement, which recursively rewrites parsed elements with object keys
 * sorted.
 */
using System;
using System.Linq;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dratelin.Rules;

public static class PayloadHashCalculator
{
    /// <summary>
    /// Camel-case naming means a property Amount is hashed as "amount", so renaming a member or
    /// changing this policy changes every hash that ComputeHash produces.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    public static string ComputeHash<TPayload>(string operationType, TPayload payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationType, nameof(operationType));
        ArgumentNullException.ThrowIfNull(payload, nameof(payload));

        var serialized = JsonSerializer.Serialize(payload, SerializerOptions);

        return ComputeCanonicalJsonHash(operationType, serialized);
    }

    public static string ComputeCanonicalJsonHash(string operationType, string jsonPayload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationType, nameof(operationType));
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonPayload, nameof(jsonPayload));

        // Invalid JSON text throws a JsonException out of this method, unlike
        // ComputeCanonicalPayloadDigest, which catches it and falls back.
        using var document = JsonDocument.Parse(jsonPayload);
        var stream = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        }))
        {
            // The hashed bytes have the shape {"op":"<trimmed op>","body":<canonical body>}, so
            // the same body under two operation names yields different digests.
            writer.WriteStartObject();
            writer.WriteString("op", operationType.Trim());
            writer.WritePropertyName("body");
            WriteCanonicalElement(writer, document.RootElement);
            writer.WriteEndObject();
        }

        // Lowercase hex, 64 characters for the 32-byte SHA-256 result.
        return Convert.ToHexStringLower(SHA256.HashData(stream.WrittenSpan));
    }

    public static string ComputeCanonicalPayloadDigest(string payloadText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadText, nameof(payloadText));

        var trimmed = payloadText.Trim();

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var stream = new ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                Indented = false
            }))
            {
                WriteCanonicalElement(writer, document.RootElement);
            }

            // Uppercase hex here, unlike the lowercase output of ComputeCanonicalJsonHash, so
            // strings from the two methods do not match even for the same body.
            return Convert.ToHexString(SHA256.HashData(stream.WrittenSpan));
        }
        catch (JsonException)
        {
            // Non-JSON text is hashed as its trimmed UTF-8 bytes, so outer whitespace never
            // changes the digest but inner whitespace does.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(trimmed)));
        }
    }

    private static void WriteCanonicalElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();

                // Ordinal order sorts by UTF-16 code units, so "B" comes before "a". For example
                // {"b":1,"a":[2,1]} is written as {"a":[2,1],"b":1}, and the array keeps its
                // order.
                foreach (JsonProperty property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalElement(writer, property.Value);
                }

                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();

                foreach (JsonElement item in element.EnumerateArray())
                {
                    WriteCanonicalElement(writer, item);
                }

                writer.WriteEndArray();
                break;

            default:
                // Strings, numbers, booleans and null are written by the element itself.
                element.WriteTo(writer);
                break;
        }
    }
}
