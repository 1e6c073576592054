/*
 * Assigns a display color to each destination, keeping a stored color when it is a valid hex value
 * not already taken earlier in the list. Every other destination gets the next candidate, first
 * from a fixed palette and then from generated hues, skipping colors any valid stored entry
 * reserves and any already assigned. Results are produced lazily, in input order.
 */
using System.Text.RegularExpressions;

namespace BroadcastBrowser.App;

/// <summary>Uses stored colors when valid and gives each destination a separate, stable color when not.</summary>
internal static partial class OutputColors
{
    /// <summary>
    /// Requires exactly '#' followed by six hex digits, with nothing before or after.
    /// </summary>
    internal static bool Valid(string? color) => color is not null && ColorRegex().IsMatch(color);

    public static IEnumerable<DestinationSettings> Assign(IEnumerable<DestinationSettings> configurations)
    {
        var configured = configurations.ToList();
        var reserved = configured.Where(c => Valid(c.ColorHex)).Select(c => c.ColorHex!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int next = 0;
        foreach (var configuration in configured)
        {
            // Comparison ignores case, so a later duplicate such as "#50d7bc" after "#50D7BC"
            // receives a new color.
            if (Valid(configuration.ColorHex) && assigned.Add(configuration.ColorHex!)) { yield return configuration; continue; }
            string color;
            // Skipping reserved colors keeps a later destination's stored color from being handed
            // to an earlier one.
            do color = Candidate(next++); while (reserved.Contains(color) || !assigned.Add(color));
            yield return configuration with { ColorHex = color };
        }
    }

    private static string Candidate(int index)
    {
        if (index < Palette.Length) return Palette[index];
        // High-contrast colors spaced by the golden angle keep many assigned destinations distinguishable.
        double hue = index * 137.508 % 360 / 60, second = 1 - Math.Abs(hue % 2 - 1);
        var (red, green, blue) = (int)hue switch
        {
            0 => (1.0, second, 0.0), 1 => (second, 1.0, 0.0), 2 => (0.0, 1.0, second),
            3 => (0.0, second, 1.0), 4 => (second, 0.0, 1.0), _ => (1.0, 0.0, second),
        };
        return $"#{(int)(80 + 165 * red):X2}{(int)(80 + 165 * green):X2}{(int)(80 + 165 * blue):X2}";
    }

    [GeneratedRegex(@"\A#[0-9A-Fa-f]{6}\z")]
    private static partial Regex ColorRegex();
    private static readonly string[] Palette =
        ["#50D7BC", "#F2B65D", "#81A9FF", "#E88EBB", "#B9A0FF", "#F08070", "#A6D76C", "#67CEE9"];
}
