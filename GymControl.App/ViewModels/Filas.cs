using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>Fila (tarjeta) de un cliente, con todo lo que se muestra ya formateado.</summary>
public sealed class FilaCliente
{
    public EstadoCuenta Estado { get; }
    // Momento en que se armó la fila: de ahí se cuenta "Hace X días".
    private readonly DateTime _ahora;

    /// <summary>
    /// The moment is fixed here, so the "days since" text does not change while the row is alive.
    /// </summary>
    public FilaCliente(EstadoCuenta e, DateTime ahora) { _ahora = ahora; Estado = e; }

    public Cliente Cliente => Estado.Cliente;
    public string Nombre => Cliente.NombreCompleto;
    public string Iniciales => Cliente.Iniciales;
    public string Cedula => FormatoCedula(Cliente.Cedula);
    public string Telefono => string.IsNullOrWhiteSpace(Cliente.Telefono) ? "Sin teléfono" : Cliente.Telefono;
    public EstadoPago EstadoPago => Estado.Estado;

    public string Detalle => Estado.Estado switch
    {
        EstadoPago.Moroso    => $"Debe {Estado.MesesTexto}",
        EstadoPago.PorVencer  => $"Vence el {Estado.ProximoVencimiento:dd/MM}",
        EstadoPago.AlDia when Estado.UltimoMesPagado is { } u =>
                                 $"Pagado hasta {u.NombreCorto} {u.Anio}",
        EstadoPago.AlDia      => "Al día",
        _                     => "Membresía inactiva"
    };

    /// <summary>"Hace X días" o "Nunca ha venido".</summary>
    public string UltimaVisita => Estado.DiasSinVenir(_ahora) switch
    {
        null => "Nunca ha venido",
        0    => "Vino hoy",
        1    => "Vino ayer",
        var d => $"Hace {d} días"
    };

    /// <summary>
    /// Cédula en formato humano, ej. 12345678 → "V-12.345.678". Los extranjeros
    /// (que sí se escriben con letras) se muestran tal cual.
    /// </summary>
    public static string FormatoCedula(string c) =>
        c.Length > 0 && char.IsDigit(c[0]) && long.TryParse(c, out var num)
            ? "V-" + num.ToString("N0", Servicios.Es)
            : c;
}

/// <summary>Fila de la página de avisos: un cliente con el texto que se le mandaría.</summary>
public sealed class FilaAviso : Observable
{
    public FilaAviso(EstadoCuenta e, TipoAviso tipo, Configuracion c, DateTime ahora, DateTime? ultimoAviso)
    {
        Estado = e;
        Tipo = tipo;
        Mensaje = PlantillaMensaje.Para(tipo, e, c, ahora);
        // A phone counts only if it normalizes for WhatsApp with the configured country code.
        // Telefono relies on this when it uses the null-forgiving operator.
        TieneTelefono = TelefonoWhatsApp.Normalizar(e.Cliente.Telefono, c.CodigoPais) is not null;
        Detalle = tipo == TipoAviso.Pago
            ? $"Debe {e.MesesTexto} · {c.Moneda}{Numero.Monto(e.MontoAdeudado)}"
            : e.DiasSinVenir(ahora) is { } d ? $"{d} días sin venir" : "Nunca ha venido desde que se inscribió";

        _ultimoAviso = TextoAviso(ultimoAviso, ahora);
        // Recent means within a rolling 24 hours, unlike TextoAviso, which compares calendar days.
        // A notice sent at 23:00 yesterday reads "yesterday" but still counts as recent.
        _avisadoReciente = ultimoAviso is { } u && ahora - u < TimeSpan.FromHours(24);
    }

    public EstadoCuenta Estado { get; }
    public TipoAviso Tipo { get; }
    public string Nombre => Estado.Cliente.NombreCompleto;
    public string Iniciales => Estado.Cliente.Iniciales;
    public string Telefono => TieneTelefono ? Estado.Cliente.Telefono! : "Sin teléfono válido";
    public string Detalle { get; }
    public string Mensaje { get; }
    public bool TieneTelefono { get; }
    public decimal Monto => Estado.MontoAdeudado;

    private string _ultimoAviso;
    public string UltimoAviso { get => _ultimoAviso; private set => Set(ref _ultimoAviso, value); }

    private bool _avisadoReciente;
    public bool AvisadoReciente { get => _avisadoReciente; private set => Set(ref _avisadoReciente, value); }

    /// <summary>
    /// Updates both properties together so the row reflects a notice sent now without being
    /// rebuilt.
    /// </summary>
    public void MarcarAvisado(DateTime ahora)
    {
        UltimoAviso = TextoAviso(ahora, ahora);
        AvisadoReciente = true;
    }

    /// <summary>
    /// Today shows the time, yesterday shows only the word, and older notices show day and month.
    /// </summary>
    private static string TextoAviso(DateTime? u, DateTime ahora) => u is not { } a ? "Sin avisos"
        : a.Date == ahora.Date ? $"Avisado hoy {a:HH:mm}"
        : a.Date == ahora.Date.AddDays(-1) ? "Avisado ayer"
        : $"Avisado el {a:dd/MM}";
}

/// <summary>Fila de la tienda: un producto, ya con el precio y la existencia en texto.</summary>
public sealed record FilaProducto(ProductoTienda P, string Nombre, string Precio,
    string Existencia, bool Agotado);

/// <summary>Fila de la tienda de hoy: una venta, ya con hora, detalle y monto en texto.</summary>
public sealed record FilaVenta(VentaTienda V, string Hora, string Detalle, string Monto);

/// <summary>Una línea de totales por forma de pago.</summary>
public sealed record FilaMetodo(string Metodo, string Monto);
