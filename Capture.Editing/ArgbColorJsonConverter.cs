using System.Text.Json;
using System.Text.Json.Serialization;

namespace Capture.Editing;

/// <summary>色は "#RRGGBBAA" の文字列で書く。読めない値は JsonException。</summary>
public sealed class ArgbColorJsonConverter : JsonConverter<ArgbColor>
{
    public override ArgbColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String && ArgbColor.TryParse(reader.GetString(), out var color)
            ? color
            : throw new JsonException("色の形式が違います（#RRGGBB または #RRGGBBAA）。");

    public override void Write(Utf8JsonWriter writer, ArgbColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
