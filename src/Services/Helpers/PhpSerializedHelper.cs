/*
 * Reads PHP serialize() text into System.Text.Json nodes. Parse checks the outer shape with
 * IsSerialized, turns the trimmed text into UTF-8 bytes and calls the recursive Read, which moves
 * one shared position forward through the bytes using ReadToken and Expect; arrays and objects
 * recurse through ReadMany. Format, overflow, argument and stack-depth errors turn into a null
 * result. ToNode sends a JsonElement to this reader, to the JSON parser or to a plain string
 * value.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Minimal PHP serialize() reader for WooCommerce form_fields and extra_data.
/// It never stores serialized strings as values: returns null
/// when nothing can be parsed.
/// </summary>
public static class PhpSerializedHelper
{
    public static bool IsSerialized(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        text = text.Trim();

        // "N;" is the only accepted form shorter than four characters.
        if (text == "N;")
            return true;

        // Checks only the type letter, the colon after it and the last character, so "i:5;"
        // passes; Read validates the body.
        return text.Length >= 4 &&
               text[1] == ':' &&
               text[0] is 'O' or 'a' or 's' or 'i' or 'b' or 'd' &&
               text[^1] is ';' or '}';
    }

    public static JsonNode? Parse(string? text)
    {
        if (!IsSerialized(text))
            return null;

        try
        {
            // PHP string lengths count bytes, so parsing works on UTF-8 bytes rather than chars.
            var bytes = Encoding.UTF8.GetBytes(text!.Trim());
            var position = 0;
            return Read(bytes, ref position);
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or InsufficientExecutionStackException)
        {
            return null;
        }
    }

    private static JsonNode? Read(byte[] bytes, ref int position)
    {
        if (position >= bytes.Length)
            throw new FormatException("Unexpected end of serialized data.");

        // Deep nesting throws InsufficientExecutionStackException, which Parse turns into null.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        var type = (char)bytes[position];

        switch (type)
        {
            case 'N':
                Expect(bytes, ref position, "N;");
                return null;

            case 'b':
                // Skips the letter and colon; "b:1;" gives true, and any other token gives false.
                position += 2;
                return JsonValue.Create(ReadToken(bytes, ref position, ';') == "1");

            case 'i':
                position += 2;
                var integerToken = ReadToken(bytes, ref position, ';');

                // Values outside the long range are kept as the raw token text.
                return long.TryParse(integerToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)
                    ? JsonValue.Create(integer)
                    : JsonValue.Create(integerToken);

            case 'd':
                position += 2;
                var decimalToken = ReadToken(bytes, ref position, ';');

                return decimal.TryParse(decimalToken, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? JsonValue.Create(number)
                    : JsonValue.Create(decimalToken);

            case 's':
                position += 2;
                // Example s:5:"hello"; reads length 5, the opening quote, five bytes, then the
                // closing quote and semicolon.
                var length = int.Parse(ReadToken(bytes, ref position, ':'), CultureInfo.InvariantCulture);
                Expect(bytes, ref position, "\"");

                if (position + length > bytes.Length)
                    throw new FormatException("String length exceeds data.");

                var text = Encoding.UTF8.GetString(bytes, position, length);
                position += length;

                Expect(bytes, ref position, "\";");

                return JsonValue.Create(text);

            case 'a':
                position += 2;
                // Example a:2:{i:0;s:1:"x";i:1;b:1;} reads count 2, two key/value pairs and the
                // closing brace, giving ["x",true].
                var itemCount = int.Parse(ReadToken(bytes, ref position, ':'), CultureInfo.InvariantCulture);
                Expect(bytes, ref position, "{");

                var items = ReadMany(bytes, ref position, itemCount);

                Expect(bytes, ref position, "}");

                return BuildArrayOrObject(items);

            case 'O':
                position += 2;
                var nameLength = int.Parse(ReadToken(bytes, ref position, ':'), CultureInfo.InvariantCulture);
                // Skips the class name unchecked: nameLength bytes plus its two quotes and the
                // following colon, e.g. "stdClass": after O:8:.
                position += nameLength + 3;
                var propertyCount = int.Parse(ReadToken(bytes, ref position, ':'), CultureInfo.InvariantCulture);
                Expect(bytes, ref position, "{");

                var properties = ReadMany(bytes, ref position, propertyCount);

                Expect(bytes, ref position, "}");

                var instance = new JsonObject();
                foreach (var (key, value) in properties)
                {
                    // PHP prefixes protected property names with "\0*\0"; trimming leading null
                    // and asterisk characters yields the bare name, and duplicate keys keep the
                    // last value.
                    instance[key.TrimStart('\0', '*')] = value;
                }

                return instance;

            default:
                throw new FormatException($"Unknown type '{type}' at {position}");
        }
    }

    private static List<(string Key, JsonNode? Value)> ReadMany(byte[] bytes, ref int position, int count)
    {
        // Capacity is capped by the bytes left, so a huge declared count cannot force a huge
        // allocation up front.
        var result = new List<(string, JsonNode?)>(Math.Min(count, bytes.Length - position));

        for (var index = 0; index < count; index++)
        {
            // Keys go through Read too, so integer keys become their digit text and a null key
            // becomes an empty string.
            var key = Read(bytes, ref position);
            var value = Read(bytes, ref position);

            result.Add((key?.ToString() ?? string.Empty, value));
        }

        return result;
    }

    private static JsonNode? BuildArrayOrObject(List<(string Key, JsonNode? Value)> items)
    {
        // Only keys exactly "0", "1", … in order make an array, and an empty list becomes an empty
        // array; keys "0","2" give an object.
        var isArray = items.Select((item, index) => item.Key == index.ToString(CultureInfo.InvariantCulture)).All(match => match);

        if (isArray)
        {
            var array = new JsonArray();
            foreach (var (_, value) in items)
            {
                array.Add(value);
            }

            return array;
        }

        var map = new JsonObject();
        foreach (var (key, value) in items)
        {
            // Indexer assignment overwrites, so for duplicate keys the last value wins.
            map[key] = value;
        }

        return map;
    }

    private static string ReadToken(byte[] bytes, ref int position, char terminator)
    {
        var start = position;

        while (position < bytes.Length && bytes[position] != (byte)terminator)
            position++;

        if (position >= bytes.Length)
            throw new FormatException($"Missing '{terminator}");

        // Tokens here are numbers and lengths, so ASCII decoding is enough.
        var token = Encoding.ASCII.GetString(bytes, start, position - start);
        // Consumes the terminator so the next read starts after it.
        position++;

        return token;
    }

    private static void Expect(byte[] bytes, ref int position, string text)
    {
        foreach (var character in text)
        {
            if (position >= bytes.Length || bytes[position] != (byte)character)
                throw new FormatException($"Expected '{text}' at {position}");

            position++;
        }
    }

    /// <summary>
    /// Normalizes a raw WooCommerce value into JSON: serialized strings,
    /// JSON-encoded strings and plain strings all come through
    /// the same path.
    /// </summary>
    public static JsonNode? ToNode(JsonElement? value)
    {
        if (value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        // Numbers, booleans, arrays and objects are copied as JSON directly.
        if (value.Value.ValueKind != JsonValueKind.String)
            return JsonNode.Parse(value.Value.GetRawText());

        var text = value.Value.GetString();

        // Serialized text that fails to parse gives null, never the raw string.
        if (IsSerialized(text))
            return Parse(text);

        var trimmed = text?.Trim() ?? string.Empty;

        // Text that looks like JSON but fails to parse falls through and is kept as a string.
        if (trimmed.StartsWith('[') || trimmed.StartsWith('{'))
        {
            try
            {
                return JsonNode.Parse(trimmed);
            }
            catch (JsonException)
            {
            }
        }

        // The original untrimmed text is stored.
        return string.IsNullOrEmpty(text) ? null : JsonValue.Create(text);
    }
}
