using System.Globalization;
using System.Text.Json;

namespace Legend.Native.Services;

/// <summary>One vital bar: its label, current value and maximum.</summary>
public sealed record VitalValue(string Name, double Current, double Maximum);

/// <summary>
/// Keeps health, mana and stamina from GMCP Char.Vitals and from Wizard V frames.
/// A V frame holds ten-digit numbers in the Char.Vitals order: hp, maxhp, mana, maxmana,
/// stamina, maxstamina; the two further numbers of an 80-digit WinMOO frame are not shown.
/// </summary>
internal sealed class VitalsTracker
{
    /// <summary>
    /// This order fixes both the GMCP keys and the ten-digit slots of a V frame. Each current value
    /// sits directly before its maximum, which Values reads at index + 1.
    /// </summary>
    private static readonly string[] Keys = ["hp", "maxhp", "mana", "maxmana", "stamina", "maxstamina"];
    /// <summary>
    /// Null means not yet received; a vital appears only once both of its numbers are known.
    /// </summary>
    private readonly double?[] _numbers = new double?[Keys.Length];
    private string _healthLabel = "Health", _energyLabel = "Mana";
    private bool _usesStamina = true;

    public event Action? Changed;

    /// <summary>The vitals with both a current value and a maximum: health, stamina, then mana.</summary>
    public IReadOnlyList<VitalValue> Values =>
    [
        .. new[] { (Name: _healthLabel, Index: 0), (Name: "Stamina", Index: 4), (Name: _energyLabel, Index: 2) }
            .Where(vital => (vital.Index != 4 || _usesStamina) && _numbers[vital.Index] is not null && _numbers[vital.Index + 1] is not null)
            .Select(vital => new VitalValue(vital.Name, _numbers[vital.Index]!.Value, _numbers[vital.Index + 1]!.Value))
    ];

    public void Reset()
    {
        // Labels and the stamina flag return to their defaults too, and Changed fires so panels
        // clear.
        Array.Clear(_numbers);
        _healthLabel = "Health";
        _energyLabel = "Mana";
        _usesStamina = true;
        Changed?.Invoke();
    }

    // Missing keys keep their last value; values of the wrong kind and bad JSON are ignored.
    public void FeedGmcp(string module, string payload)
    {
        // Other modules and blank payloads return without raising Changed.
        if (!module.Equals("Char.Vitals", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(payload)) return;
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            // A value may be a JSON number or a numeric string. "many", null, NaN or an infinity
            // keeps the previous value.
            for (var i = 0; i < Keys.Length; i++)
                if (root.TryGetProperty(Keys[i], out var value) && value.ValueKind is JsonValueKind.Number or JsonValueKind.String
                    && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
                    _numbers[i] = number;
            if (root.TryGetProperty("health_label", out var health) && health.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(health.GetString()))
                _healthLabel = health.GetString()!;
            if (root.TryGetProperty("energy_label", out var energy) && energy.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(energy.GetString()))
                _energyLabel = energy.GetString()!;
            if (root.TryGetProperty("uses_stamina", out var stamina) && stamina.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _usesStamina = stamina.GetBoolean();
            // Changed fires after every object payload, even one that changed nothing.
            Changed?.Invoke();
        }
        catch (JsonException) { /* MUD servers must not be able to crash the UI. */ }
    }

    /// <summary>Reads the V frames that <see cref="WizardTagFilter.Metadata"/> hands on.</summary>
    public void FeedWizard(char op, string value)
    {
        // Only all-digit values of 60 or 80 characters are read. An 80-digit frame holds eight
        // numbers, but only the first six are used.
        if (op != 'V' || value.Length is not (60 or 80) || !value.All(char.IsAsciiDigit)) return;
        for (var i = 0; i < Keys.Length; i++)
            _numbers[i] = long.Parse(value.AsSpan(i * 10, 10), CultureInfo.InvariantCulture);
        Changed?.Invoke();
    }
}
