namespace GymControl.Core;

/// <summary>Socio del gimnasio.</summary>
public sealed class Cliente
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Apellido { get; set; } = "";
    /// <summary>Guardada normalizada: «V-12.345.678» queda «12345678».</summary>
    public string Cedula { get; set; } = "";
    public string Telefono { get; set; } = "";
    /// <summary>Null cuando no tiene PIN.</summary>
    public string? Pin { get; set; }
    public DateOnly FechaInscripcion { get; set; }
    /// <summary>Primer día cobrable; al reactivarlo vuelve a ser el día de hoy.</summary>
    public DateOnly CobrarDesde { get; set; }
    public bool Activo { get; set; } = true;
    /// <summary>Cuota propia; null toma la cuota general de la configuración.</summary>
    public decimal? CuotaPersonal { get; set; }
    public string? Notas { get; set; }

    public string NombreCompleto => $"{Nombre} {Apellido}".Trim();

    /// <summary>«Ana Pérez» → «AP».</summary>
    public string Iniciales => string.Concat(new[] { Nombre, Apellido }
        .Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0])));
}
