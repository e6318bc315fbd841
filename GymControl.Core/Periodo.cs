namespace GymControl.Core;

/// <summary>Un mes de cobro (año y mes), sin día.</summary>
public readonly record struct Periodo(int Anio, int Mes) : IComparable<Periodo>
{
    private static readonly string[] Nombres =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio",
         "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];

    public static Periodo De(DateOnly fecha) => new(fecha.Year, fecha.Month);

    public DateOnly PrimerDia => new(Anio, Mes, 1);

    public Periodo Siguiente() => Sumar(1);
    public Periodo Anterior() => Sumar(-1);

    /// <summary>Avanza (o retrocede, con n negativo) n meses, pasando de año cuando toca.</summary>
    public Periodo Sumar(int n)
    {
        var total = Anio * 12 + (Mes - 1) + n;
        return new Periodo(total / 12, total % 12 + 1);
    }

    /// <summary>«octubre», para «el mes de octubre».</summary>
    public string NombreMes => Nombres[Mes - 1];

    /// <summary>«Oct», para los gráficos y las listas cortas.</summary>
    public string NombreCorto => char.ToUpperInvariant(Nombres[Mes - 1][0]) + Nombres[Mes - 1][1..3];

    public int CompareTo(Periodo otro) => (Anio, Mes).CompareTo((otro.Anio, otro.Mes));

    public static bool operator <(Periodo a, Periodo b) => a.CompareTo(b) < 0;
    public static bool operator <=(Periodo a, Periodo b) => a.CompareTo(b) <= 0;
    public static bool operator >(Periodo a, Periodo b) => a.CompareTo(b) > 0;
    public static bool operator >=(Periodo a, Periodo b) => a.CompareTo(b) >= 0;

    /// <summary>«Octubre 2026».</summary>
    public override string ToString() => char.ToUpperInvariant(NombreMes[0]) + NombreMes[1..] + " " + Anio;
}
