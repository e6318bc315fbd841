using System.Globalization;

namespace GymControl.App.Infra;

/// <summary>Montos del lado del operador.</summary>
public static class Numero
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-VE");

    /// <summary>Acepta punto o coma como separador decimal.
    ///
    /// Sin coma se lee con punto decimal; con coma, como en Venezuela
    /// (coma decimal, punto de miles).
    /// </summary>
    public static bool TryMonto(string? texto, out decimal monto)
    {
        monto = 0;
        if (string.IsNullOrWhiteSpace(texto)) return false;

        // Los espacios no cuentan.
        string t = texto.Trim().Replace(" ", "");
        // Without a comma, dots are decimal points, so "12.50" is 12.5. With a comma, "1.250,50"
        // is 1250.5.
        if (!t.Contains(','))
            return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out monto);
        return decimal.TryParse(t, NumberStyles.Number, Es, out monto);
    }

    /// <summary>«12,50» — con el separador que esperan en Venezuela.</summary>
    public static string Monto(decimal m) => m.ToString("N2", Es);
}
