using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solreren.Protocol;

/// <summary>
/// An id or an index may arrive as a JSON number or as a string of digits; <see cref="Wire.Json"/>
/// reads numbers strictly, so these properties read both. Anything else is a <see cref="JsonException"/>.
/// Written as a plain number. Serves <c>int</c> and <c>long</c>.
/// </summary>
public sealed class IndexValueConverter : JsonConverterFactory
{
    public override bool CanConvert(Type t) => t == typeof(int) || t == typeof(long);

    public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
        t == typeof(int) ? new Int() : new Long();

    internal static long ReadLong(ref Utf8JsonReader r)
    {
        // A number with a fraction, or outside the range of long, fails here and, not being a
        // string, ends in the exception.
        if (r.TokenType == JsonTokenType.Number && r.TryGetInt64(out long n)) return n;
        // Only a leading sign is allowed, in invariant culture, so "-12" reads but " 12", "1,000"
        // and "1.0" do not.
        if (r.TokenType == JsonTokenType.String
            && long.TryParse(r.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
        throw new JsonException("Expected a whole number or a string of digits.");
    }

    private sealed class Int : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            long n = ReadLong(ref r);
            // The range is checked so that "3000000000" throws instead of wrapping to a negative
            // int.
            return n is >= int.MinValue and <= int.MaxValue ? (int)n : throw new JsonException("The number is out of range.");
        }
        public override void Write(Utf8JsonWriter w, int v, JsonSerializerOptions o) => w.WriteNumberValue(v);
    }

    private sealed class Long : JsonConverter<long>
    {
        public override long Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => ReadLong(ref r);
        public override void Write(Utf8JsonWriter w, long v, JsonSerializerOptions o) => w.WriteNumberValue(v);
    }
}

/// <summary>An array of <see cref="IndexValueConverter"/> values.</summary>
public sealed class IndexValuesConverter : JsonConverter<int[]>
{
    /// <summary>
    /// This is built once with Wire.Json, but each read passes on the caller's options.
    /// </summary>
    private static readonly JsonConverter<int> One = (JsonConverter<int>)new IndexValueConverter().CreateConverter(typeof(int), Wire.Json);

    public override int[] Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
    {
        if (r.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected an array.");
        var all = new List<int>();
        while (r.Read() && r.TokenType != JsonTokenType.EndArray) all.Add(One.Read(ref r, typeof(int), o));
        return all.ToArray();
    }

    public override void Write(Utf8JsonWriter w, int[] v, JsonSerializerOptions o)
    {
        w.WriteStartArray();
        // Written as plain numbers, never as strings.
        foreach (int n in v) w.WriteNumberValue(n);
        w.WriteEndArray();
    }
}
