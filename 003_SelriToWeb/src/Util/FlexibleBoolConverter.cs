/*
 * Lets System.Text.Json read bool and bool? from JSON booleans, numbers or strings, while still
 * writing plain true/false. The factory picks one of two nested converters by target type. Both
 * share ReadValue, so they accept the same forms, and the nullable one first maps a JSON null
 * token to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Web.Util;

/// Reads a boolean from a JSON boolean, a number, or a string ("true"/"false" or an integer such as "1"/"0").
///
/// Form posts and query strings often carry booleans as numbers or text, which the default converter rejects.
public sealed class FlexibleBoolConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(bool) || typeToConvert == typeof(bool?);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        typeToConvert == typeof(bool) ? new BoolConverter() : new NullableBoolConverter();

    /// <summary>
    /// A number is tried as Int64 first and falls back to double, so 2 and 0.5 give true and 0
    /// gives false. Any token that is not a boolean, number or string throws JsonException.
    /// </summary>
    private static bool ReadValue(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.True  => true,
        JsonTokenType.False => false,
        // Any non-zero number is true.
        JsonTokenType.Number => reader.TryGetInt64(out var i) ? i != 0 : reader.GetDouble() != 0,
        JsonTokenType.String => ParseString(reader.GetString()),
        _ => throw new JsonException($"Could not read {reader.TokenType} as a boolean.")
    };

    private static bool ParseString(string raw)
    {
        if (bool.TryParse(raw, out var b)) return b;
        // Reached only when the text is not true/false: "1" gives true, "0" gives false, and text
        // such as "yes" falls through to the throw.
        if (long.TryParse(raw, out var n)) return n != 0;
        throw new JsonException($"Could not read '{raw}' as a boolean.");
    }

    private sealed class BoolConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            ReadValue(ref reader);

        /// <summary>
        /// Output is always a JSON boolean, so a value read from "1" is written back as true.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
            writer.WriteBooleanValue(value);
    }

    private sealed class NullableBoolConverter : JsonConverter<bool?>
    {
        public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? null : ReadValue(ref reader);

        public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
        {
            if (value is null) writer.WriteNullValue();
            else writer.WriteBooleanValue(value.Value);
        }
    }
}
