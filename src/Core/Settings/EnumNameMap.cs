namespace ButlersMansion.Core.Settings;

/// <summary>
/// One canonical name for each value of a setting enum plus any legacy spellings
/// accepted on load. Declared once, it drives formatting and parsing, so adding a
/// value cannot leave one of those out of sync.
/// </summary>
internal sealed class EnumNameMap<TEnum> where TEnum : struct, Enum
{
    public TEnum Default { get; }

    private readonly Dictionary<TEnum, string> _canonical = new();
    private readonly Dictionary<string, TEnum> _parses = new(StringComparer.OrdinalIgnoreCase);

    public EnumNameMap(TEnum @default, params (TEnum value, string name, string[]? legacy)[] entries)
    {
        Default = @default;
        foreach (var (value, name, legacy) in entries)
        {
            // Later entries overwrite earlier ones for the same value or name. An alias equal to
            // another entry's canonical name rebinds that name for parsing.
            _canonical[value] = name;
            _parses[name] = value;
            if (legacy != null)
            {
                foreach (var alias in legacy)
                {
                    _parses[alias] = value;
                }
            }
        }
    }

    /// <summary>
    /// This falls back to Default's name and throws if Default has no entry.
    /// </summary>
    public string Format(TEnum value) => _canonical.TryGetValue(value, out var name) ? name : _canonical[Default];

    /// <summary>Unknown or empty text collapses to <see cref="Default"/> (saves from builds with fewer values).</summary>
    public TEnum Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Default;
        // Lookup trims surrounding whitespace and ignores case.
        return _parses.TryGetValue(raw.Trim(), out var value) ? value : Default;
    }

    public bool TryParse(string? raw, out TEnum value)
    {
        if (!string.IsNullOrWhiteSpace(raw) && _parses.TryGetValue(raw.Trim(), out value!))
        {
            return true;
        }
        // On failure this is default(TEnum), not Default.
        value = default;
        return false;
    }
}
