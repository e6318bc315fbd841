namespace GymControl.Core;

public enum EstadoPago
{
    /// Al corriente: todo lo cobrable está pagado y el corte todavía no pasa.
    AlDia,
    /// No ha pagado el mes actual y aún no vence.
    PorVencer,
    /// Tiene meses sin pagar ya vencidos. Moroso is a separate state from Inactivo, so a debtor is
    /// not the same as an inactive member.
    Moroso,
    /// Ya no viene / fue desactivado.
    Inactivo,
}

/// <summary>Estado de cuenta calculado de un cliente. Todo es derivado: no se guarda nada
/// en la base, se recalcula cada vez que hay un pago, se toma asistencia o se abre el
/// dashboard. Así nunca puede quedar desincronizado.</summary>
public sealed record EstadoCuenta(
    Cliente Cliente,
    EstadoPago Estado,
    /// Meses cobrables sin pago y con el corte ya vencido, de más viejo a más nuevo.
    IReadOnlyList<Periodo> MesesVencidos,
    /// Lo adeudado de los meses vencidos. El mes en curso sin pagar que aún no vence no
    /// cuenta como adeudado: no ha pasado su fecha de corte.
    decimal MontoAdeudado,
    /// El mes pagado más reciente.
    Periodo? UltimoMesPagado,
    DateTime? UltimaVisita,
    /// Cuándo vence el primer mes pendiente (o el siguiente mes sin pagar, si no queda
    /// nada pendiente).
    DateOnly? ProximoVencimiento)
{
    public int CantidadMesesVencidos => MesesVencidos.Count;

    public int? DiasSinVenir(DateTime ahora)
        => UltimaVisita is { } v ? (ahora.Date - v.Date).Days : null;

    /// Los meses vencidos, dichos en palabras.
    public string MesesTexto => MesesVencidos.Count switch
    {
        0 => "ningún mes",
        1 => "el mes de " + MesesVencidos[0].NombreMes,
        _ => $"{MesesVencidos.Count} meses ({string.Join(", ", MesesVencidos.Select(m => m.NombreCorto))})"
    };
}

public static class CalculadoraEstado
{
    /// <summary>El vencimiento del mes, en fecha real: el día de corte de ESE mes. En el
    /// primer mes cobrable, si se empezó a cobrar después del corte, vence el día en que
    /// se empezó a cobrar. En febrero un corte del 30 cae el 28 ó 29.</summary>
    public static DateOnly Vencimiento(Periodo p, Cliente c, int diaCorte)
    {
        // The cut-off day is clamped to the month's length: a cut-off of 31 in April falls on the
        // 30th, and a value below 1 becomes the 1st.
        var dia = Math.Clamp(diaCorte, 1, DateTime.DaysInMonth(p.Anio, p.Mes));
        var fecha = new DateOnly(p.Anio, p.Mes, dia);
        var inicio = Periodo.De(c.CobrarDesde);
        // Only in the first billable month, and only when billing started after that month's
        // cut-off, does the due date move to the billing start date.
        return p == inicio && c.CobrarDesde > fecha ? c.CobrarDesde : fecha;
    }

    /// <param name="hoy">"Ahora": por parámetro para razonar sin pelear con el reloj.</param>
    public static EstadoCuenta Calcular(
        Cliente cliente,
        IEnumerable<Periodo> mesesPagados,
        DateOnly hoy,
        Configuracion config,
        DateTime? ultimaVisita,
        /// Un mes congelado no puede quedar inferido como moroso — el dinero no entró,
        /// pero el gimnasio no le cobró.
        IReadOnlyCollection<Congelamiento>? congelamientos = null)
    {
        var pagados = mesesPagados.ToHashSet();
        var ultimoPagado = pagados.Count == 0 ? (Periodo?)null : pagados.Max();
        // Frozen months are added to the paid set, so they are never counted as overdue nor as the
        // month still to be paid.
        if (congelamientos is { Count: > 0 })
        {
            // The walk ends at the month of the latest freeze end, which may fall after the
            // current month.
            var hasta = Periodo.De(congelamientos.Max(c => c.Hasta));
            for (var p = Periodo.De(cliente.CobrarDesde); p <= hasta; p = p.Siguiente())
                if (ReglasDeMembresia.MesCongelado(p, cliente, config.DiaCorte, congelamientos))
                    pagados.Add(p);
        }

        // Inactive clients report no debt and no due date, though the last paid month is still
        // kept.
        if (!cliente.Activo)
            return new EstadoCuenta(cliente, EstadoPago.Inactivo, [], 0m, ultimoPagado, ultimaVisita, null);

        var mesActual = Periodo.De(hoy);
        var inicio = Periodo.De(cliente.CobrarDesde);
        var vencidos = new List<Periodo>();
        DateOnly? proximoVencimiento = null;

        // Recorrido completo: no se salta ningún mes aunque el anterior esté pagado por
        // adelantado.
        for (var p = inicio; p <= mesActual; p = p.Siguiente())
        {
            if (pagados.Contains(p)) continue;
            var v = Vencimiento(p, cliente, config.DiaCorte);
            // A month is overdue only the day after its due date; on the due date itself it is
            // still pending.
            if (hoy > v) vencidos.Add(p);
            else proximoVencimiento ??= v;
        }
        // Si no quedó nada pendiente, el próximo vencimiento es el del primer mes sin pagar.
        proximoVencimiento ??= Vencimiento(
            PrimerImpago(mesActual < inicio ? inicio : mesActual.Siguiente(), pagados),
            cliente, config.DiaCorte);

        // Overdue takes precedence; pending applies only when billing has already begun and the
        // current month is unpaid.
        var estado = vencidos.Count > 0 ? EstadoPago.Moroso
            : mesActual >= inicio && !pagados.Contains(mesActual) ? EstadoPago.PorVencer
            : EstadoPago.AlDia;

        return new EstadoCuenta(cliente, estado, vencidos,
            vencidos.Count * config.CuotaDe(cliente), ultimoPagado, ultimaVisita, proximoVencimiento);
    }

    private static Periodo PrimerImpago(Periodo desde, HashSet<Periodo> pagados)
    {
        var x = desde;
        while (pagados.Contains(x)) x = x.Siguiente();
        return x;
    }
}
