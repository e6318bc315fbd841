using System.Globalization;

namespace GymControl.Core;

/// Fechas y horas escritas → tipos de .NET, validadas.
public static class Fechas
{
    /// Cultura con la que se leen y escriben las fechas: 14/06/26.
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-VE");

    private static readonly string[] FormatosFecha =
        ["d/M/yyyy", "d/M/yy", "d-M-yyyy", "d.M.yyyy", "yyyy-MM-dd"];

    /// Formatos de hora aceptados: de 24 horas ('9:30', '21') o con AM/PM ('9:30 PM',
    /// '9 PM', '9pm').
    private static readonly string[] FormatosHora =
        ["H:mm", "%H", "h:mm tt", "h tt", "h:mmtt", "htt"];

    public static bool TryFecha(string? texto, DateOnly hoy, out DateOnly fecha)
    {
        fecha = default;
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return false;
        if (DateOnly.TryParseExact(t, FormatosFecha, Es, DateTimeStyles.None, out fecha))
            return true;

        // "14/06" sin año: el del año en curso.
        // A missing year is taken from the supplied date, never from the system clock, before the
        // day is checked: 29/02 is valid only in a leap year.
        if (DateOnly.TryParseExact(t + "/" + hoy.Year.ToString(CultureInfo.InvariantCulture), "d/M/yyyy", Es, DateTimeStyles.None, out fecha))
            return true;

        return false;
    }

    public static bool TryHora(string? texto, out TimeOnly hora)
    {
        var t = (texto ?? "").Trim();
        // Lower-casing and stripping dots and spaces make "9 p.m.", "9 PM" and "9pm" all turn into
        // "9pm" before the suffix is rewritten.
        var normal = t.ToLowerInvariant().Replace(".", "").Replace(" ", "");
        // "9pm" → "9 PM": sin el espacio no hay formato que lo parsee.
        normal = normal.EndsWith("pm", StringComparison.Ordinal)
            ? normal[..^2] + " PM" : normal.EndsWith("am", StringComparison.Ordinal)
            ? normal[..^2] + " AM" : normal;
        return TimeOnly.TryParseExact(normal, FormatosHora,
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out hora)
            || TimeOnly.TryParseExact(t, FormatosHora, Es, DateTimeStyles.None, out hora);
    }

    public static string Texto(DateOnly f) => f.ToString("dd/MM/yyyy", Es);
    public static string Largo(this DateOnly f)
    {
        var s = f.ToString("dddd d 'de' MMMM", Es);
        // The Spanish day name comes out in lower case, so only the first letter is capitalised.
        return char.ToUpper(s[0], Es) + s[1..];
    }
}
