using System.Security.Cryptography;

namespace GymControl.Core;

/// <summary>
/// Reglas de negocio del gimnasio.
///
/// Las fechas se calculan sobre un reloj inyectable (<see cref="Ahora"/>) para que
/// las pruebas no dependan de la fecha real del equipo.
/// </summary>
public sealed class GymService
{
    private readonly GymStore store;
    /// <summary>
    /// Every date and time here is read through this clock, so the rules in this service can be run
    /// against any chosen day.
    /// </summary>
    private readonly Func<DateTime> reloj;

    public GymService(GymStore store, Func<DateTime> reloj)
    {
        this.store = store;
        this.reloj = reloj;
    }

    public GymStore Store => store;

    /// <summary>Momento actual del gimnasio.</summary>
    public DateTime Ahora => reloj();

    /// <summary>Día de hoy (según el reloj del gimnasio).</summary>
    public DateOnly Hoy => DateOnly.FromDateTime(reloj());

    /// <summary>Tiempo durante el que una segunda entrada del mismo cliente no se registra como visita nueva.</summary>
    public static readonly TimeSpan VentanaEntradaDuplicada = TimeSpan.FromMinutes(30);

    // ------------------------------------------------------------------
    // Configuración
    // ------------------------------------------------------------------

    private Configuracion? _config;
    /// <summary>
    /// The configuration is read once and kept; saving a new one clears it so the next access
    /// reloads it.
    /// </summary>
    public Configuracion Config => _config ??= store.ObtenerConfiguracion();

    public void GuardarConfiguracion(Configuracion c)
    {
        // Capped at 28 so the cut-off day exists in every month, February included.
        if (c.DiaCorte is < 1 or > 28)
            throw new ArgumentException("El día de corte debe estar entre 1 y 28.");
        if (c.LongitudPin is < 4 or > 8)
            throw new ArgumentException("El PIN debe tener entre 4 y 8 dígitos.");
        if (c.CuotaMensual < 0)
            throw new ArgumentException("La cuota no puede ser negativa.");
        if (c.DiasAusencia < 1)
            throw new ArgumentException("Los días de ausencia deben ser al menos 1.");
        if (c.MensajeBienvenida.Length > 160)
            throw new ArgumentException("El mensaje de bienvenida es muy largo (máximo 160 letras).");

        store.GuardarConfiguracion(c);
        // Cleared after saving so no later call keeps using the old values.
        _config = null;
    }

    // ------------------------------------------------------------------
    // Clientes
    // ------------------------------------------------------------------

    /// <summary>
    /// Un cliente listo para guardar: día de pago hoy y un PIN distinto a los ya usados.
    /// </summary>
    public Cliente NuevoCliente() =>
        new()
        {
            FechaInscripcion = Hoy,
            CobrarDesde      = Hoy,
            Pin              = GenerarPin(),
        };

    public Cliente GuardarCliente(Cliente c)
    {
        if (string.IsNullOrWhiteSpace(c.Nombre))
            throw new ArgumentException("Escribe el nombre.");
        if (string.IsNullOrWhiteSpace(c.Apellido))
            throw new ArgumentException("Escribe el apellido.");
        // Only the digits of the normalised ID count: it needs at least five.
        if (GymStore.NormalizarCedula(c.Cedula).Count(char.IsDigit) < 5)
            throw new ArgumentException("La cédula no es válida.");

        // The phone is optional, but when given it must be convertible to the WhatsApp format for
        // the configured country code.
        if (!string.IsNullOrWhiteSpace(c.Telefono) &&
            TelefonoWhatsApp.Normalizar(c.Telefono, Config.CodigoPais) is null)
            throw new ArgumentException("El teléfono no es válido. Ejemplo: 0414-1234567.");

        // An empty PIN is accepted here; when present it must be 4 to 8 digits, whatever the
        // configured length.
        if (!string.IsNullOrWhiteSpace(c.Pin))
        {
            var pin = c.Pin.Trim();
            if (pin.Any(ch => !char.IsDigit(ch)) || pin.Length is < 4 or > 8)
                throw new ArgumentException("El PIN debe tener entre 4 y 8 dígitos.");
        }

        if (c.CuotaPersonal is < 0)
            throw new ArgumentException("La cuota no puede ser negativa.");

        // Reactivar un cliente inactivo: empieza a contar su mensualidad desde hoy.
        if (c.Id != 0)
        {
            // The stored record is compared with the incoming one, so billing only restarts today
            // when the client goes from inactive to active.
            var actual = store.ObtenerCliente(c.Id);
            if (actual is not null && !actual.Activo && c.Activo)
                c.CobrarDesde = Hoy;
        }

        return store.GuardarCliente(c);
    }

    /// <summary>Un PIN libre de <see cref="Configuracion.LongitudPin"/> dígitos.</summary>
    public string GenerarPin(int clienteId = 0)
    {
        var digitos = Config.LongitudPin;
        // Exclusive upper bound for the random draw; with 4 digits it is 10000, so PINs run from
        // 0000 to 9999.
        var limite = (int)Math.Pow(10, digitos);
        // Gives up after 1000 tries instead of looping forever when nearly every PIN is taken.
        for (var intento = 0; intento < 1000; intento++)
        {
            // The D format pads with leading zeros, so 42 with 4 digits becomes "0042" and always
            // has the set length.
            var pin = RandomNumberGenerator.GetInt32(0, limite).ToString($"D{digitos}");
            // Descarta 0000 y compañía: PIN de un solo dígito repetido.
            if (pin.Distinct().Count() == 1 || store.PinEnUso(pin, clienteId)) continue;
            return pin;
        }
        // Reached only after 1000 draws were all repeated-digit or already used.
        throw new InvalidOperationException("No hay PIN libres; aumenta la longitud del PIN en Configuración.");
    }

    /// <summary>
    /// Inactive clients are included by default; the dashboard asks for them to be left out.
    /// </summary>
    public List<EstadoCuenta> EstadosDeCuenta(bool incluirInactivos = true)
    {
        // Cuatro consultas en total (clientes, meses pagados, visitas, congelamientos) en vez de tres por cliente.
        var pagos = store.MesesPagadosPorCliente();
        var visitas = store.UltimasAsistencias();
        var congelados = store.CongelamientosPorCliente();
        var hoy = Hoy;

        return store.ObtenerClientes(incluirInactivos)
            .Select(c => CalculadoraEstado.Calcular(
                c,
                pagos.TryGetValue(c.Id, out var m) ? m : new List<Periodo>(),
                hoy,
                Config,
                visitas.TryGetValue(c.Id, out var v) ? v : null,
                congelados.TryGetValue(c.Id, out var q) ? q : null))
            .ToList();
    }

    /// <summary>
    /// Runs its own queries for one client; lists of many clients should use EstadosDeCuenta.
    /// </summary>
    public EstadoCuenta EstadoDe(Cliente c) =>
        CalculadoraEstado.Calcular(
            c,
            store.PagosDeCliente(c.Id).Select(p => p.Periodo),
            Hoy,
            Config,
            store.UltimaAsistencia(c.Id),
            store.CongelamientosDeCliente(c.Id));

    /// <summary>
    /// ¿Este socio lleva más de lo configurado sin venir? Dispara el mensaje de
    /// "te extrañamos". Un socio que acaba de inscribirse no cuenta como ausente.
    /// </summary>
    public bool EstaAusente(EstadoCuenta e)
    {
        // When access control is off there is no visit record to judge by, so nobody counts as
        // absent.
        if (!Config.UsarControlAcceso || e.Estado == EstadoPago.Inactivo) return false;
        // With no visits, absence is counted from the sign-up date, so a new member is not flagged
        // at once.
        var ultima = e.UltimaVisita ?? e.Cliente.FechaInscripcion.ToDateTime(TimeOnly.MinValue);
        // Whole calendar days are compared, not hours: with 7 configured, someone last seen on the
        // 1st is absent from the 8th on.
        return (Ahora.Date - ultima.Date).TotalDays >= Config.DiasAusencia;
    }

    /// <summary>
    /// El aviso que le toca a ese socio: al moroso, el de pago; si no, al ausente, el de
    /// asistencia; si no, el de pago.
    /// </summary>
    public TipoAviso ProximoTipoAviso(EstadoCuenta e) =>
        e.Estado == EstadoPago.Moroso ? TipoAviso.Pago
        : EstaAusente(e) ? TipoAviso.Asistencia
        : TipoAviso.Pago;

    // ------------------------------------------------------------------
    // Pagos
    // ------------------------------------------------------------------

    /// <summary>
    /// Registra uno o varios meses pagados por un cliente. Devuelve los pagos creados.
    /// </summary>
    public List<Pago> RegistrarPago(
        int clienteId,
        IReadOnlyCollection<Periodo> meses,
        decimal montoPorMes,
        string metodo,
        string? referencia)
    {
        if (meses.Count == 0) throw new ArgumentException("Selecciona al menos un mes.");
        if (montoPorMes <= 0) throw new ArgumentException("El monto debe ser mayor que cero.");
        if (store.ObtenerCliente(clienteId) is null) throw new ArgumentException("El cliente no existe.");

        var ahora = Ahora;
        // Repeated months are paid only once and the payments are created in month order, all with
        // the same timestamp.
        var pagos = meses
            .Distinct()
            .OrderBy(m => m)
            .Select(m => new Pago
            {
                ClienteId  = clienteId,
                Periodo    = m,
                Monto      = montoPorMes,
                Fecha      = ahora,
                Metodo     = string.IsNullOrWhiteSpace(metodo) ? MetodosDePago.Efectivo : metodo.Trim(),
                Referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim(),
            })
            .ToList();

        store.RegistrarPagos(pagos);
        return pagos;
    }

    /// <summary>
    /// Meses recomendados para cobrar en la pantalla de cobro: lo que debe primero,
    /// y si está al día, el mes de su próximo vencimiento.
    /// </summary>
    public List<Periodo> MesesSugeridos(EstadoCuenta e)
    {
        // A copy is returned so the caller can change the list without touching the account state.
        if (e.MesesVencidos.Count > 0)
            return new List<Periodo>(e.MesesVencidos);

        // Sin deuda: el mes del próximo vencimiento o, si no lo hay, el mes en curso.
        // Uses the current month when there is no next due date.
        return new List<Periodo> { Periodo.De(e.ProximoVencimiento ?? Hoy) };
    }

    // ------------------------------------------------------------------
    // Control de acceso
    // ------------------------------------------------------------------

    /// <summary>
    /// Lo que ocurre cuando alguien escribe su PIN (o su cédula) en la entrada.
    /// Valida, registra la visita y devuelve el mensaje que se le muestra en pantalla.
    /// </summary>
    public ResultadoAcceso ValidarEntrada(string credencial, MetodoAcceso metodo)
    {
        // A null credential is treated as empty, and surrounding spaces are removed.
        credencial = (credencial ?? "").Trim();

        if (credencial.Length == 0)
            return Denegado("Escribe tu " + (metodo == MetodoAcceso.Cedula ? "cédula" : "PIN"), "");

        var cliente = metodo switch
        {
            MetodoAcceso.Pin    => store.BuscarPorPin(credencial),
            MetodoAcceso.Cedula => store.BuscarPorCedula(credencial),
            // Otros métodos: la credencial es el número de cliente.
            _ => int.TryParse(credencial, out var id) ? store.ObtenerCliente(id) : null,
        };

        // An unknown ID or PIN gives a generic message and returns no client.
        return cliente is not null
            ? ValidarEntrada(cliente, metodo)
            : Denegado(metodo == MetodoAcceso.Cedula ? "Cédula no registrada" : "PIN incorrecto",
                       "Pide ayuda en recepción.");
    }

    /// <summary>Reglas y registro de visita para un cliente ya identificado.</summary>
    public ResultadoAcceso ValidarEntrada(Cliente cliente, MetodoAcceso metodo)
    {
        // Refused before any visit is recorded, so nothing is written while control is off.
        if (!Config.UsarControlAcceso)
            return new ResultadoAcceso(false, "Control de acceso apagado",
                "Actívalo en Configuración › Entrada.", cliente, null);

        // The state is read before the visit is recorded, so UltimaVisita still holds the previous
        // entry for the duplicate check.
        var estado = EstadoDe(cliente);

        // Con la membresía congelada no se entra; un pase vigente avala la entrada
        // aunque el socio no esté al día con la mensualidad.
        var congelado = ReglasDeMembresia.CongelamientoVigente(store.CongelamientosDeCliente(cliente.Id), Hoy);
        // A freeze goes before a pass: a frozen member is refused even with a valid pass.
        if (congelado is not null)
            return new ResultadoAcceso(false, "Hola, " + cliente.Nombre,
                $"Tu membresía está congelada hasta el {congelado.Hasta:dd/MM}. Pasa por recepción si quieres volver antes.",
                cliente, estado);

        var pase = ReglasDeMembresia.PaseVigente(store.PasesDeCliente(cliente.Id), Hoy);
        // A valid pass lets the member in before any check on inactivity or debt.
        if (pase is not null)
        {
            RegistrarEntrada(cliente, metodo, estado);
            var vigencia = pase.Hasta == Hoy ? "vence hoy" : $"vale hasta el {pase.Hasta:dd/MM}";
            return new ResultadoAcceso(true, "Bienvenido, " + cliente.Nombre,
                $"{ReglasDeMembresia.Nombre(pase.Tipo)}: {vigencia}.", cliente, estado);
        }

        if (estado.Estado == EstadoPago.Inactivo)
            return new ResultadoAcceso(false, "Membresía inactiva",
                "Pasa por recepción para reactivarla.", cliente, estado);

        // Debtors are only blocked when the setting is on; otherwise they get in with a reminder
        // below.
        if (estado.Estado == EstadoPago.Moroso && Config.BloquearMorosos)
            return new ResultadoAcceso(false, "Hola, " + cliente.Nombre,
                "Tienes pendiente " + estado.MesesTexto + ". Pasa por recepción para ponerte al día.",
                cliente, estado);

        // Recorded only on the paths that let the person in; refused entries leave no visit.
        RegistrarEntrada(cliente, metodo, estado);

        var mensaje = estado.Estado switch
        {
            EstadoPago.PorVencer => $"Tu mensualidad vence el {estado.ProximoVencimiento:dd/MM}.",
            EstadoPago.Moroso    => "Recuerda: tienes pendiente " + estado.MesesTexto + ".",
            _                    => "¡A entrenar!",
        };

        return new ResultadoAcceso(true, "Bienvenido, " + cliente.Nombre, mensaje, cliente, estado);
    }

    private static ResultadoAcceso Denegado(string titulo, string mensaje) =>
        new(false, titulo, mensaje, null, null);

    /// <summary>
    /// Registra la visita, salvo que el cliente acabe de pasar: si el lector lee la
    /// tarjeta dos veces seguidas no puede partir la racha en dos.
    /// </summary>
    private void RegistrarEntrada(Cliente cliente, MetodoAcceso metodo, EstadoCuenta estado)
    {
        var ahora = Ahora;
        // A second read within 30 minutes of the last visit is not saved, so one arrival counts as
        // one visit.
        if (estado.UltimaVisita is { } ultima && ahora - ultima < VentanaEntradaDuplicada)
            return;

        store.RegistrarAsistencia(new Asistencia
        {
            ClienteId = cliente.Id,
            FechaHora = ahora,
            Metodo    = metodo,
        });
    }

    // ------------------------------------------------------------------
    // Panel
    // ------------------------------------------------------------------

    public ResumenGym Resumen(int meses = 6, int dias = 7)
    {
        // Only active clients count toward the totals and absences.
        var clientes = EstadosDeCuenta(incluirInactivos: false);
        var aldia = clientes.Count(e => e.Estado == EstadoPago.AlDia);
        var porVencer = clientes.Count(e => e.Estado == EstadoPago.PorVencer);
        var morosos = clientes.Count(e => e.Estado == EstadoPago.Moroso);
        var montoPendiente = clientes.Sum(e => e.MontoAdeudado);

        var actual = Periodo.De(Hoy);
        // Range of months ending with the current one: with meses = 6, from five months back up to
        // this month.
        var ingresos = store.IngresosPorMes(actual.Sumar(-(meses - 1)), actual);
        // Indexed directly, assuming IngresosPorMes returns every month in the range, including
        // months with no income.
        var ingresoActual = ingresos[actual];
        var ingresoAnterior = ingresos.TryGetValue(actual.Anterior(), out var prev) ? prev : 0m;

        // Range of days ending today: with dias = 7, today and the six days before.
        var asistencias = store.AsistenciasPorDia(Hoy.AddDays(-(dias - 1)), Hoy);
        var ausentes = clientes.Count(EstaAusente);

        return new ResumenGym(
            clientes.Count, aldia, porVencer, morosos,
            montoPendiente, ingresoActual, ingresoAnterior,
            asistencias[Hoy], ausentes,
            ingresos.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList(),
            asistencias.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList());
    }

    // ------------------------------------------------------------------
    // Pases y días sueltos
    // ------------------------------------------------------------------

    /// <summary>
    /// Vende un pase: semanal, quincenal o un día.
    ///
    /// Si el cliente ya lleva uno vigente, el nuevo empieza cuando acabe ese (las semanas
    /// se compran seguidas por varias semanas); si no, empieza hoy.
    /// </summary>
    public Pase VenderPase(int clienteId, TipoPase tipo, string metodo, decimal? monto = null)
    {
        if (store.ObtenerCliente(clienteId) is null) throw new ArgumentException("El cliente no existe.");
        if (!Enum.IsDefined(tipo)) throw new ArgumentException("Elige un tipo de pase.");

        // An explicit amount overrides the configured price for the pass type.
        var precio = monto ?? ReglasDeMembresia.Precio(tipo, Config);
        if (precio <= 0) throw new ArgumentException("El precio del pase debe ser mayor que cero. Ponlo en Configuración.");

        // A new pass starts after any pass still valid, so passes bought together run one after
        // another.
        var desde = ReglasDeMembresia.InicioDeUnPaseNuevo(store.PasesDeCliente(clienteId), Hoy);

        return store.RegistrarPase(new Pase
        {
            ClienteId = clienteId,
            Tipo      = tipo,
            Desde     = desde,
            Hasta     = desde.AddDays(ReglasDeMembresia.Dias(tipo) - 1),
            Monto     = precio,
            Metodo    = string.IsNullOrWhiteSpace(metodo) ? MetodosDePago.Efectivo : metodo.Trim(),
            Fecha     = Ahora,
        });
    }

    /// <summary>
    /// Congela la membresía del socio: del día <paramref name="desde"/> hasta
    /// <paramref name="hasta"/> inclusive no se corta el cobro ni se le marca moroso.
    /// </summary>
    public Congelamiento Congelar(int clienteId, DateOnly desde, DateOnly hasta, string? motivo)
    {
        if (store.ObtenerCliente(clienteId) is null) throw new ArgumentException("El cliente no existe.");

        // Date order and overlap with earlier freezes are checked by ReglasDeMembresia; any
        // problem comes back as text.
        var problema = ReglasDeMembresia.ValidarCongelamiento(desde, hasta, store.CongelamientosDeCliente(clienteId));
        if (problema is not null) throw new ArgumentException(problema);

        return store.RegistrarCongelamiento(new Congelamiento
        {
            ClienteId = clienteId,
            Desde     = desde,
            Hasta     = hasta,
            Motivo    = string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim(),
        });
    }

    // ------------------------------------------------------------------
    // Medidas del cuerpo
    // ------------------------------------------------------------------

    /// <summary>Guarda una medición. Basta con que al menos una medida esté anotada.</summary>
    public Medicion RegistrarMedicion(Medicion m)
    {
        if (store.ObtenerCliente(m.ClienteId) is null)
            throw new ArgumentException("El cliente no existe.");

        var medidas = new[] { m.Peso, m.Grasa, m.Cintura, m.Pecho, m.Brazo, m.Pierna };
        // A record with every measure empty is refused; each measure on its own is optional.
        if (medidas.All(x => x is null))
            throw new ArgumentException("Anota al menos una medida.");

        // Un 0 ó un negativo casi siempre es un error de dedo, no una medida real.
        if (medidas.Any(x => x is { } v && (v <= 0 || v > 500)))
            throw new ArgumentException("Revisa las medidas: deben ser mayores que cero.");

        if (m.Grasa is { } g && g > 80)
            throw new ArgumentException("El porcentaje de grasa no puede pasar de 80.");

        // A measurement without a date is filed under today.
        if (m.Fecha == default) m.Fecha = Hoy;
        return store.RegistrarMedicion(m);
    }

    // ------------------------------------------------------------------
    // Tienda
    // ------------------------------------------------------------------

    public ProductoTienda GuardarProducto(ProductoTienda p)
    {
        var problema = ReglasDeTienda.ValidarProducto(p);
        if (problema is not null) throw new ArgumentException(problema);
        return store.GuardarProducto(p);
    }

    /// <summary>
    /// Vende un producto y deja el registro de la venta, a nombre del socio si se indica.
    /// </summary>
    public VentaTienda Vender(int productoId, int cantidad, string metodo, int? clienteId = null)
    {
        var producto = store.ProductoTienda(productoId);
        // The product may not exist; ValidarVenta has to reject that before the name is read
        // below.
        var problema = ReglasDeTienda.ValidarVenta(producto, cantidad);
        if (problema is not null) throw new ArgumentException(problema);

        return store.RegistrarVenta(new VentaTienda
        {
            ProductoId     = productoId,
            Producto       = producto!.Nombre,
            Cantidad       = cantidad,
            PrecioUnitario = producto.Precio,
            Metodo         = string.IsNullOrWhiteSpace(metodo) ? MetodosDePago.Efectivo : metodo.Trim(),
            Fecha          = Ahora,
            ClienteId      = clienteId,
        });
    }

    // ------------------------------------------------------------------
    // Caja
    // ------------------------------------------------------------------

    public CajaDelDia Caja(DateOnly dia)
    {
        // Half-open range from midnight of the day to midnight of the next day.
        var (t0, t1) = (dia.ToDateTime(TimeOnly.MinValue), dia.ToDateTime(TimeOnly.MinValue).AddDays(1));
        // int.MaxValue as the limit takes every payment of the day.
        var cobros = store.PagosEntre(t0, t1, int.MaxValue).Select(p => (p.Pago.Metodo, p.Pago.Monto)).ToList();
        var pases = store.PasesVendidosEntre(t0, t1).Select(p => (p.Metodo, p.Monto)).ToList();
        var tienda = store.VentasEntre(t0, t1).Select(v => (v.Metodo, v.Total)).ToList();

        var porMetodo = cobros
            .Concat(pases)
            .Concat(tienda)
            .GroupBy(x => x.Metodo, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Sum(x => x.Item2)))
            .OrderByDescending(g => g.Item2)
            .ToList();

        return new CajaDelDia(dia, cobros.Sum(x => x.Monto), pases.Sum(x => x.Monto), tienda.Sum(x => x.Total), porMetodo);
    }

    // ------------------------------------------------------------------
    // Clases grupales
    // ------------------------------------------------------------------

    public ClaseGrupal GuardarClase(ClaseGrupal c)
    {
        var problema = ReglasDeClases.ValidarClase(c);
        if (problema is not null) throw new ArgumentException(problema);
        return store.GuardarClase(c);
    }

    /// <summary>
    /// Anota a un socio en una clase. Aquí se revisan las reglas contra lo ya reservado.
    ///
    /// Sin un pase para ese día, el socio necesita la membresía activa y, si así está
    /// configurado, estar al día con sus mensualidades.
    /// </summary>
    public ReservaClase Reservar(int claseId, int clienteId, DateOnly fecha)
    {
        var cliente = store.ObtenerCliente(clienteId) ?? throw new ArgumentException("El cliente no existe.");
        var clase = store.Clase(claseId);
        // Capacity and repeat bookings are checked against the bookings already on that class and
        // date.
        var problema = ReglasDeClases.ValidarReserva(clase, fecha, clienteId, store.ReservasDe(claseId, fecha), Ahora);
        if (problema is not null) throw new ArgumentException(problema);

        // The pass is checked for the class date, not today, so a pass bought for a future day
        // counts.
        var conPase = ReglasDeMembresia.PaseVigente(store.PasesDeCliente(clienteId), fecha) is not null;
        if (!cliente.Activo && !conPase)
            throw new ArgumentException($"{cliente.NombreCompleto} no tiene la membresía activa ni un pase para ese día.");
        // With a pass for that day, debt does not block the booking.
        if (!conPase && Config.BloquearMorosos && EstadoDe(cliente).Estado == EstadoPago.Moroso)
            throw new ArgumentException($"{cliente.NombreCompleto} tiene mensualidades pendientes: regístrale el pago antes de reservar.");

        return store.RegistrarReserva(new ReservaClase { ClaseId = claseId, ClienteId = clienteId, Fecha = fecha, Creada = Ahora });
    }
}
