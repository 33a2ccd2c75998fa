/*
 * Lets System.Text.Json read any List<T> from a plain JSON array or from an object that wraps the
 * array under a known property name. Any other JSON gives an empty list. The factory builds one
 * typed converter per item type. Reading buffers the value into a JsonDocument and then unwraps
 * recursively, while writing always emits an ordinary array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JaldeVio.IntakeSender.Core.Services;

internal sealed class FlexibleListJsonConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// These names are tried in this order and the first one present wins, so an object holding
    /// both "items" and "data" is read from "items".
    /// </summary>
    private static readonly string[] WrapperPropertyNames = ["$values", "values", "items", "data", "result"];

    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(List<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var itemType = typeToConvert.GetGenericArguments()[0];
        return (JsonConverter)Activator.CreateInstance(typeof(FlexibleListJsonConverter<>).MakeGenericType(itemType))!;
    }

    private sealed class FlexibleListJsonConverter<T> : JsonConverter<List<T>>
    {
        /// <summary>
        /// Setting this means JSON null also reaches Read, which returns an empty list instead of
        /// null.
        /// </summary>
        public override bool HandleNull => true;

        public override List<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return ReadList(document.RootElement, options);
        }

        public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
        {
            // The value is serialized as IEnumerable<T>, which CanConvert rejects, so this
            // converter is not picked again for the same value.
            JsonSerializer.Serialize<IEnumerable<T>>(writer, value, options);
        }

        private static List<T> ReadList(JsonElement element, JsonSerializerOptions options)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                var list = new List<T>();
                foreach (var item in element.EnumerateArray())
                {
                    var value = JsonSerializer.Deserialize<T>(item.GetRawText(), options);
                    // Array entries that deserialize to null are dropped, not added.
                    if (value is not null)
                        list.Add(value);
                }
                return list;
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var propertyName in WrapperPropertyNames)
                {
                    // Recursion unwraps nested wrappers, so {"data":{"items":[1,2]}} yields [1,2].
                    if (element.TryGetProperty(propertyName, out var nested))
                        return ReadList(nested, options);
                }
            }

            // Strings, numbers, null and objects without a known wrapper all end up here.
            return [];
        }
    }
}
