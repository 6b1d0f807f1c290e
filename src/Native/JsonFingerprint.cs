using System.Text.Json;

namespace ClassNote.Native;

public static class JsonFingerprint
{
    /// <summary>A JSON array as strings to send back unchanged: strings as they are, other values as their JSON text.
    /// Anything that is not an array gives an empty list.</summary>
    public static string[] Strings(JsonElement array) =>
        NativeServices.Items(array).Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()! : item.GetRawText()).ToArray();
}
