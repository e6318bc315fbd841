namespace GymControl.Core;

public sealed class ClaseGrupal
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";

    public int Cupo { get; set; } = 15;
    public DayOfWeek Dia { get; set; }
    public TimeOnly Hora { get; set; }
    public string? Instructor { get; set; }
    public bool Activa { get; set; } = true;

    /// Día y hora en español, con el nombre del día en mayúscula inicial.
    private static readonly System.Globalization.CultureInfo Es =
        System.Globalization.CultureInfo.GetCultureInfo("es-VE");
    public string Horario
        => $"{Es.TextInfo.ToTitleCase(Es.DateTimeFormat.GetDayName(Dia))}" +
           $" {Hora.ToString("h:mm tt", Es)}";
}

public sealed class ReservaClase
{
    public int Id { get; set; }
    public int ClaseId { get; set; }
    public int ClienteId { get; set; }

    /// La fecha concreta del "sábado 14", no solo el día: el cupo se cuenta por fecha.
    public DateOnly Fecha { get; set; }
    public DateTime Creada { get; set; }
}

/// Lo puro de las clases: próxima fecha y las reglas de reservar. Sin base, sin
/// hora: al núcleo le entra la fecha por la puerta, como todo lo demás.
public static class ReglasDeClases
{
    /// La próxima fecha de la clase: hoy si es su día y todavía no es la hora; si ya
    /// pasó, el mismo día de la semana siguiente.
    public static DateOnly ProximaFecha(ClaseGrupal clase, DateTime ahora)
    {
        var hoy = DateOnly.FromDateTime(ahora);
        // Adding 7 before the modulo keeps the result in 0..6 when the class day comes earlier in
        // the week than today; e.g. class Monday (1), today Friday (5): (1-5+7)%7 = 3 days.
        var diasHasta = ((int)clase.Dia - (int)hoy.DayOfWeek + 7) % 7;
        // Same day but the start time has passed (or is exactly now): jump a full week rather than
        // returning today.
        if (diasHasta == 0 && TimeOnly.FromDateTime(ahora) >= clase.Hora)
            diasHasta = 7;
        return hoy.AddDays(diasHasta);
    }

    /// Null si la reserva procede; si no, por qué no — para escribírselo al cliente.
    public static string? ValidarReserva(
        ClaseGrupal? clase, DateOnly fecha, int clienteId,
        IReadOnlyCollection<ReservaClase> reservasDeEsaFecha, DateTime ahora)
    {
        if (clase is null || !clase.Activa) return "Esa clase no existe.";
        if (fecha.DayOfWeek != clase.Dia)
            return $"«{clase.Nombre}» es los {clase.Horario}.";
        // Compares the class start on that date, so a same-day reservation is accepted only until
        // the class begins.
        if (fecha.ToDateTime(clase.Hora) < ahora) return "Esa clase ya empezó.";
        // The duplicate check runs before the capacity check, so a client already booked into a
        // full class is told they have a spot, not that it is full.
        if (reservasDeEsaFecha.Any(r => r.ClienteId == clienteId))
            return "Ya tiene su puesto en esa clase.";
        // The count covers only reservations for this date; the cap applies per date, not per
        // weekly class.
        if (reservasDeEsaFecha.Count >= clase.Cupo)
            return $"La clase está llena ({clase.Cupo} puestos).";
        return null;
    }

    public static string? ValidarClase(ClaseGrupal c)
        => string.IsNullOrWhiteSpace(c.Nombre) ? "Escribe el nombre de la clase."
         : c.Cupo is < 1 or > 200 ? "El cupo debe estar entre 1 y 200."
         : null;
}
