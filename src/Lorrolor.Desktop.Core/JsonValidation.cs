/*
 * Walks a parsed JSON tree recursively and throws JsonException at the first object that repeats a
 * property name, compared case-sensitively, so callers can reject such input before deserializing
 * it. Scalars pass unchecked.
 */
using System.Text.Json;

namespace Lorrolor.Desktop.Core;

public static class JsonValidation
{
    /// <summary>Refuses duplicate property names at any depth; System.Text.Json would keep the last one.</summary>
    public static void Validate(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Each object gets its own set, so the same name in sibling or nested objects is
                // allowed.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                        throw new JsonException($"Duplicate JSON property '{property.Name}'.");
                    Validate(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    Validate(item);
                break;
        }
    }
}
