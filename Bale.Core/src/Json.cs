using System.Text.Json;

namespace Bale.Core;

/// <summary>
/// Safe readers for parsed JSON: any missing, mistyped, or out-of-range field comes back as the
/// caller's default (null, false, 0) rather than as an exception. Records and token files are
/// untrusted, potentially hand-edited input, and a wrong-typed field must never take the process down.
/// </summary>
internal static class Json
{
    public static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public static bool Bool(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-integral or out-of-range numbers fail TryGetInt64 and come back as 0, not a rounded
    /// value.
    /// </summary>
    public static long Long(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : 0L;

    /// Like <see cref="Long"/>, but clamped into int range so a gigantic number can't throw on the narrowing.
    public static int Int(JsonElement obj, string name)
        => (int)Math.Clamp(Long(obj, name), int.MinValue, int.MaxValue);

    public static JsonElement? Obj(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : null;
}
