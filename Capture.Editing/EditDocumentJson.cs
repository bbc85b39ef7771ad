/*
 * Reads and writes edit documents as indented camelCase JSON and checks every loaded document
 * before returning it. Deserialize turns parser failures and a null result into
 * InvalidDataException and then runs Validate. Validate rejects a wrong format name, a newer
 * version, missing parts, an out-of-range crop or finishing value, too many items and non-finite
 * item bounds. Serialize uses the same options, so get-only derived properties are left out of the
 * output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Capture.Editing;

/// <summary>注釈ファイルの読み書き。</summary>
public static class EditDocumentJson
{
    /// <summary>既存の .capture.json と同じ作法：camelCase、書く側の省略は端の値でも書く、未知の値で読み込みを止めない。</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        IgnoreReadOnlyProperties = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { RemoveComputedProperties } },
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        NumberHandling = JsonNumberHandling.Strict,
    };

    /// <summary>レコードの読み取り専用派生プロパティ（ImageArea など）を文書に書かない。既存ファイルの読み込み側は読み取り専用プロパティを破棄するだけなので、この書き込み抑制は後方互換を壊さない。</summary>
    private static void RemoveComputedProperties(JsonTypeInfo info)
    {
        // Only object contracts have properties to prune; enums, collections and primitives are
        // left as they are.
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }
        // Walking backwards keeps the remaining indexes valid while entries are removed.
        for (var i = info.Properties.Count - 1; i >= 0; i--)
        {
            // A missing setter marks a get-only property such as ImageArea or OutputSize, and
            // removing it from the contract keeps it out of the JSON.
            if (info.Properties[i].Set == null)
            {
                info.Properties.RemoveAt(i);
            }
        }
    }

    public static byte[] Serialize(EditDocument doc) => JsonSerializer.SerializeToUtf8Bytes(doc, Options);

    public static EditDocument Deserialize(ReadOnlySpan<byte> json)
    {
        EditDocument? doc;
        try
        {
            doc = JsonSerializer.Deserialize<EditDocument>(json, Options);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("注釈ファイルが壊れているか、新しい版のアプリで作られています: " + e.Message, e);
        }
        // JSON that is just the literal null deserializes to null rather than throwing, so it is
        // caught here.
        if (doc == null)
        {
            throw new InvalidDataException("注釈ファイルが空です。");
        }
        Validate(doc);
        return doc;
    }

    public static void Validate(EditDocument doc)
    {
        if (doc.Format != EditDocument.FormatName)
        {
            throw new InvalidDataException("注釈ファイルの形式が違います: " + doc.Format);
        }
        // Older versions are accepted, and only a number above the current version is refused.
        if (doc.FormatVersion > EditDocument.CurrentFormatVersion)
        {
            throw new InvalidDataException($"注釈ファイルの版（{doc.FormatVersion}）がアプリより新しいため開けません。");
        }
        // A JSON null in base, finish or items (or in the items list) is read as null despite the
        // declared types, so it is refused here before any of them is used.
        if (doc.Base is null || doc.Finish is null || doc.Items is null || doc.Items.Contains(null!))
        {
            throw new InvalidDataException("注釈ファイルに必要な値がありません。");
        }
        if (doc.Base.Width <= 0 || doc.Base.Height <= 0)
        {
            throw new InvalidDataException("原本の大きさが不正です。");
        }
        // The crop must lie wholly inside the base. With a 100×80 base, a crop at X 90 with width
        // 20 reaches 110 and is rejected.
        if (doc.Crop is { } crop && (crop.X < 0 || crop.Y < 0 || crop.Width <= 0 || crop.Height <= 0
                                     || crop.Right > doc.Base.Width || crop.Bottom > doc.Base.Height))
        {
            throw new InvalidDataException("切り抜きの範囲が原本の外です。");
        }
        if (doc.Items.Count > EditDocument.MaxItems)
        {
            throw new InvalidDataException("注釈の数が多すぎます。");
        }
        // ShadowMargin and the item contents are not range-checked here.
        if (doc.Finish.Padding is < 0 or > 1000 || doc.Finish.Border is < 0 or > 200 || doc.Finish.CornerRadius is < 0 or > 500)
        {
            throw new InvalidDataException("仕上げの値が範囲外です。");
        }
        // Every item's bounds must be finite, so NaN or infinite coordinates stop the load here.
        foreach (var item in doc.Items)
        {
            var b = item.Bounds;
            if (!double.IsFinite(b.X) || !double.IsFinite(b.Y) || !double.IsFinite(b.Width) || !double.IsFinite(b.Height))
            {
                throw new InvalidDataException("注釈の座標が不正です。");
            }
        }
    }
}
