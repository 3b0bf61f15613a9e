using System.Text.Json;

namespace Calbelio.Launcher;

/// <summary>
/// JSON over System.Text.Json with public fields under their written names. Values typed as
/// object are written by their runtime type; both limits hold for reading and writing.
/// </summary>
public sealed class JavaScriptSerializer
{
    public int MaxJsonLength = 2097152;
    public int RecursionLimit = 100;

    JsonSerializerOptions options;

    // Made on first use, after the limits were set, and kept: the options cache type metadata.
    JsonSerializerOptions Options() => options ??= new() { IncludeFields = true, PropertyNameCaseInsensitive = true, MaxDepth = RecursionLimit };

    public string Serialize(object value)
    {
        string text = JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options());
        Data.Require(text.Length <= MaxJsonLength, "JSON слишком большой.");
        return text;
    }

    public T Deserialize<T>(string text)
    {
        Data.Require(text != null && text.Length <= MaxJsonLength, "JSON слишком большой.");
        return JsonSerializer.Deserialize<T>(text, Options());
    }
}
