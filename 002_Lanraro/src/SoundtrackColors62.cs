/*
 * Returns an exact #RRGGBB colour in uppercase; null or any other form becomes an empty string.
 */
using System.Text.RegularExpressions;

namespace Lanraro;

internal static class SoundtrackColors62
{
    public static string Normalize(string? value)=>value is not null&&Regex.IsMatch(value,@"\A#[0-9a-fA-F]{6}\z")
        ?value.ToUpperInvariant():"";
}
