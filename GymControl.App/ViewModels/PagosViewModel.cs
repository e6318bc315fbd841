/*
 * Drives the payments screen. Cargar rebuilds every client row and the recent payments, Filtrar
 * narrows the rows by the search box, and choosing a Cliente fills the fee and builds twelve month
 * boxes for Anio through ArmarMeses. The marked months live in _marcados, a set of periods that
 * survives year changes, so one charge can span several years. RegistrarPago charges the sorted
 * selection and then reloads with the same client preselected, so its boxes and status show the
 * new payment.
 */
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>Una fila de la lista de pagos de hoy.</summary>
public sealed record FilaPago(PagoDetalle P, string Moneda)
{
    public string Cliente => P.Cliente;
    public string Mes => P.Pago.Periodo.ToString();
    public string Monto => Moneda + Numero.Monto(P.Pago.Monto);
    public string Metodo => P.Pago.Referencia is null ? P.Pago.Metodo : P.Pago.Metodo + " · Ref. " + P.Pago.Referencia;
    public string Hora => P.Pago.Fecha.ToString("dd/MM HH:mm");
}

/// <summary>Registrar pagos, cara a cara con el cliente.</summary>
public sealed class PagosViewModel : PaginaVm
{
    public PagosViewModel(Servicios s) : base(s)
    {
        _anio = s.Gym.Hoy.Year;
        AnioAnterior = new Comando(() => Anio--);
        AnioSiguiente = new Comando(() => Anio++);
        Registrar = new Comando(RegistrarPago, () => _cliente is not null && Seleccionados.Count > 0);
        Anular = new Comando(p =>
        {
            // PuedeAnular comes from the page base. After confirmation the payment is voided and
            // the screen is reloaded.
            if (p is FilaPago f && PuedeAnular)
            {
                if (!Dialogo.Confirmar($"¿Anular el pago de {f.Cliente} por {f.Mes} ({f.Monto})?\nEl mes volverá a quedar pendiente."))
                    return;
                Gym.Store.AnularPago(f.P.Pago.Id);
                Cargar();
            }
        });
        VerFicha = new Comando(() =>
        {
            if (_cliente is not null)
            {
                S.Shell.Clientes.Abrir(_cliente.Cliente.Id);
                S.Shell.IrA(S.Shell.Clientes);
            }
        }, () => _cliente is not null);
    }

    public override string Titulo => "Pagos";
    public override string Icono => "\uE8C7";

    public static readonly string[] MetodosPago = ["Efectivo", "Pago móvil", "Transferencia", "Punto de venta", "Zelle", "Divisas"];

    private List<FilaCliente> _todas = [];
    private FilaCliente? _cliente;
    private int _anio;
    /// <summary>
    /// Holds a client id to select on the next Cargar. Cargar consumes it, and it takes precedence
    /// over the client currently shown.
    /// </summary>
    private int? _preseleccion;

    public string TotalHoy { get; private set; } = "";
    public string UltimoRegistro { get; private set; } = "";

    public Comando AnioAnterior { get; }
    public Comando AnioSiguiente { get; }
    public Comando Registrar { get; }
    public Comando Anular { get; }
    public Comando VerFicha { get; }

    public string[] Metodos => MetodosPago;
    public string Moneda => Config.Moneda;

    public string Busqueda
    {
        get => _busqueda;
        set { if (Set(ref _busqueda, value)) Filtrar(); }
    }

    public List<FilaCliente> Resultados { get => _resultados; private set => Set(ref _resultados, value); }

    public FilaCliente? Cliente
    {
        get => _cliente;
        set
        {
            // The reset happens only on a real change. The marks, the last-registered message, the
            // fee, the reference and the year all start over for the new client.
            if (!Set(ref _cliente, value)) return;
            _marcados.Clear();
            if (UltimoRegistro.Length > 0) { UltimoRegistro = ""; Avisar(nameof(UltimoRegistro)); }
            if (value is not null)
            {
                Monto = Numero.Monto(Config.CuotaDe(value.Cliente));
                Referencia = "";
                // Opens on the year of the first overdue month in the client's list, so a debt
                // from an earlier year is visible at once. With no overdue month it opens on the
                // current year.
                Anio = value.Estado.MesesVencidos.Count > 0 ? value.Estado.MesesVencidos[0].Anio : Gym.Hoy.Year;
            }
            ArmarMeses();
            Avisar(nameof(HayCliente));
        }
    }
    public bool HayCliente => _cliente is not null;

    public int Anio
    {
        get => _anio;
        set { if (Set(ref _anio, value)) ArmarMeses(); }
    }

    /// <summary>Los meses del año elegido, como casillas.</summary>
    public List<MesCasilla> Meses { get => _meses; private set => Set(ref _meses, value); }

    public string Monto
    {
        get => _monto;
        set { if (Set(ref _monto, value)) Avisar(nameof(Total)); }
    }

    public string Metodo { get => _metodo; set => Set(ref _metodo, value); }
    public string Referencia { get => _referencia; set => Set(ref _referencia, value); }

    public List<FilaPago> Recientes { get => _recientes; private set => Set(ref _recientes, value); }

    /// <summary>Los meses que se van a cobrar, en orden.</summary>
    public List<Periodo> Seleccionados => [.. _marcados.Order()];

    /// <summary>Total del cobro: cuántos meses y cuánto.</summary>
    public string Total
    {
        get
        {
            int n = _marcados.Count;
            if (n == 0) return "Elige los meses que paga";
            // Monto is treated as the price of one month, and unreadable text counts as zero. For
            // example, 3 marked months at "20" give "3 meses · " followed by the currency and the
            // formatted 60.
            decimal unitario = Numero.TryMonto(Monto, out decimal m) ? m : 0;
            return $"{n} {(n == 1 ? "mes" : "meses")} · {Moneda}{Numero.Monto(unitario * n)}";
        }
    }

    public string BotonRegistrar => _marcados.Count > 1 ? $"Registrar {_marcados.Count} meses" : "Registrar pago";

    private List<FilaCliente> _resultados = [];
    private string _busqueda = "";
    private List<MesCasilla> _meses = [];
    private readonly HashSet<Periodo> _marcados = [];
    private string _monto = "";
    private string _metodo = MetodosPago[0];
    private string _referencia = "";
    private List<FilaPago> _recientes = [];

    /// <summary>Una casilla cambió: se refresca el total.</summary>
    internal void SeleccionCambio()
    {
        // Only the boxes of the year on screen are synced into _marcados, so marks made in other
        // years are kept.
        foreach (var m in _meses)
        {
            if (m.Seleccionado) _marcados.Add(m.Periodo);
            else _marcados.Remove(m.Periodo);
        }
        Avisar(nameof(Total));
        Avisar(nameof(BotonRegistrar));
    }

    public void Preseleccionar(int clienteId) => _preseleccion = clienteId;

    public override void Cargar()
    {
        var ahora = Gym.Ahora;
        _todas = [.. Gym.EstadosDeCuenta(true).Select(e => new FilaCliente(e, ahora))];

        // A pending preselection wins over the client already shown. When the target differs, the
        // search is cleared so the list is not still filtered by an old query.
        int? id = _preseleccion ?? _cliente?.Cliente.Id;
        _preseleccion = null;
        if (id is not null && _cliente?.Cliente.Id != id) Busqueda = "";
        Filtrar();

        // Clearing the field directly makes the setter below see a change even when the same
        // client is selected again, so its months and fee are rebuilt from the fresh row.
        _cliente = null;
        Cliente = id is null ? null : _todas.FirstOrDefault(f => f.Cliente.Id == id);
        // With no client, the setter saw null replaced by null and did nothing, so the boxes and
        // the bindings are reset here.
        if (_cliente is null)
        {
            Meses = new List<MesCasilla>();
            Avisar(nameof(Cliente));
            Avisar(nameof(HayCliente));
        }

        Avisar(nameof(Moneda));
        var hoy = Gym.Hoy.ToDateTime(TimeOnly.MinValue);
        // The recent list covers the last 30 days through the end of today. The day total adds
        // only the rows whose date is today.
        var recientes = Gym.Store.PagosEntre(hoy.AddDays(-30), hoy.AddDays(1), 60);
        Recientes = [.. recientes.Select(p => new FilaPago(p, Config.Moneda))];
        TotalHoy = "Hoy: " + Config.Moneda + Numero.Monto(recientes.Where(p => p.Pago.Fecha.Date == hoy).Sum(p => p.Pago.Monto));
        Avisar(nameof(TotalHoy));
    }

    private void Filtrar()
    {
        // Inactive clients are left out. A query matches the name ignoring case, or matches Cedula
        // through the normalized text when that text is not empty. With no query, overdue clients
        // come first, then those about to expire, then the rest, each group sorted by name.
        string q = Busqueda.Trim();
        string qCed = GymStore.NormalizarCedula(q);
        var sub = _todas.Where(f => f.EstadoPago != EstadoPago.Inactivo);
        if (q.Length > 0)
            sub = sub.Where(f => f.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                              || (qCed.Length > 0 && f.Cliente.Cedula.Contains(qCed, StringComparison.OrdinalIgnoreCase)));
        else
            sub = sub.OrderBy(f => f.EstadoPago switch { EstadoPago.Moroso => 0, EstadoPago.PorVencer => 1, _ => 2 })
                     .ThenBy(f => f.Nombre);
        Resultados = [.. sub.Take(200)];
    }

    /// <summary>
    /// Builds the twelve boxes of Anio for the chosen client. When no month is marked yet, it first
    /// seeds the marks with the suggested months.
    /// </summary>
    private void ArmarMeses()
    {
        if (_cliente is null) { Meses = new List<MesCasilla>(); return; }
        var c = _cliente.Cliente;
        var pagos = Gym.Store.PagosDeCliente(c.Id).ToDictionary(p => p.Periodo);
        var vencidos = _cliente.Estado.MesesVencidos.ToHashSet();
        var desde = Periodo.De(c.CobrarDesde);
        var mesActual = Periodo.De(Gym.Hoy);

        if (_marcados.Count == 0)
            foreach (var s in Gym.MesesSugeridos(_cliente.Estado)) _marcados.Add(s);

        var lista = new List<MesCasilla>(12);
        for (int mes = 1; mes <= 12; mes++)
        {
            var p = new Periodo(Anio, mes);
            EstadoMes estado;
            string nota;
            // The first matching rule decides the state. A paid month stays paid even if it is
            // also overdue, months before CobrarDesde do not apply, remaining months up to the
            // current one are pending, and later months can be paid in advance.
            if (pagos.TryGetValue(p, out var pago))
            {
                nota = Moneda + Numero.Monto(pago.Monto);
                estado = EstadoMes.Pagado;
            }
            else if (vencidos.Contains(p))
            {
                estado = EstadoMes.Vencido;
                nota = "Vencido";
            }
            else if (p < desde)
            {
                estado = EstadoMes.NoAplica;
                nota = "—";
            }
            else if (p <= mesActual)
            {
                estado = EstadoMes.Pendiente;
                nota = "Por pagar";
            }
            else
            {
                estado = EstadoMes.Futuro;
                nota = "Adelantar";
            }

            // Paid and not-applicable months are dropped from the marks, so an earlier or
            // suggested mark cannot charge them.
            if (estado is EstadoMes.Pagado or EstadoMes.NoAplica) _marcados.Remove(p);
            lista.Add(new MesCasilla(p, estado, nota, _marcados.Contains(p), this));
        }
        Meses = lista;
        SeleccionCambio();
    }

    private void RegistrarPago()
    {
        if (_cliente is null) return;
        // The amount must parse and be above zero. Argument and duplicate errors from
        // Gym.RegistrarPago are shown to the user, and any other exception propagates.
        if (!Numero.TryMonto(Monto, out decimal monto) || monto <= 0) { Dialogo.Error("Escribe un monto válido."); return; }
        try
        {
            Gym.RegistrarPago(_cliente.Cliente.Id, Seleccionados, monto, Metodo, Referencia);
        }
        catch (Exception ex) when (ex is ArgumentException or DatoDuplicadoException)
        {
            Dialogo.Error(ex.Message);
            return;
        }
        // The message is built after Cargar for two reasons: the Cliente setter clears
        // UltimoRegistro, and the client's new payment status is only known once its row is
        // refreshed.
        _preseleccion = _cliente.Cliente.Id;
        Cargar();
        UltimoRegistro = $"Pago registrado: {_cliente?.Nombre} quedó {(_cliente?.EstadoPago == EstadoPago.AlDia ? "al día" : _cliente?.Detalle.ToLower(Servicios.Es))}.";
        Avisar(nameof(UltimoRegistro));
    }
}
