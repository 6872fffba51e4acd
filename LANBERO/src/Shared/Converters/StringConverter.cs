using System.Globalization;

namespace LANBERO.Shared.Converters;

/// <summary>
/// Turns filter text into the value it reads as: bool, number, Guid or date, else the text itself.
/// </summary>
public class StringConverter
{
    public static StringConverter Default { get; } = new();

    public object TryConvert(string value)
    {
        var culture = CultureInfo.InvariantCulture;

        if (bool.TryParse(value, out var boolean)) return boolean;
        if (int.TryParse(value, NumberStyles.Integer, culture, out var integer)) return integer;
        if (long.TryParse(value, NumberStyles.Integer, culture, out var longInteger)) return longInteger;
        if (decimal.TryParse(value, NumberStyles.Number, culture, out var number)) return number;
        if (Guid.TryParse(value, out var guid)) return guid;
        if (DateTime.TryParse(value, culture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)) return date;

        return value;
    }
}
