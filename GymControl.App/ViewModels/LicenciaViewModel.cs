using System.Windows;
using System.Windows.Media;
using GymControl.App.Infra;
using System.Net.Http;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>Una fila del historial de pagos de la licencia. Solo sirve
/// para mostrar: aquí no se calcula nada, el servicio ya lo contó.</summary>
/// <param name="Valida">Si la firma del registro se comprueba; uno
/// alterado en la base se muestra igual, pero como tal.</param>
public sealed record FilaLicencia(PagoLicencia Pago, bool Valida, string Moneda)
{
    public string Fecha => Pago.Fecha.ToString("dd/MM/yyyy");

    public string Periodo => $"{Pago.Desde:dd/MM/yyyy} al {Pago.Hasta:dd/MM/yyyy}";

    public string Meses => Pago.Meses == 1 ? "1 mes" : $"{Pago.Meses} meses";

    /// <summary>Monto con la moneda del gimnasio.</summary>
    public string Monto => Moneda + Numero.Monto(Pago.Monto);

    public string Nota => Valida ? Pago.Nota ?? "" : "Registro alterado: no cuenta";
}

/// <summary>Pantalla «Licencia de la app»: muestra hasta cuándo
/// está al día y solo el superusuario puede mirarla.</summary>
public sealed class LicenciaViewModel : PaginaVm
{
    /// <summary>
    /// A single shared client for the whole app; every online check uses its 15-second limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private InfoLicencia? info;
    private ComandoAsync? activarEnLinea;
    private List<FilaLicencia> historial = [];
    private int meses = 1;
    private string monto = "";
    private string nota = "";
    private string registrado = "";
    private string codigoEnLinea = "";
    private string resultadoEnLinea = "";

    public LicenciaViewModel(Servicios s) : base(s)
    {
        Registrar = new Comando(HacerRegistrar);
        // The service call is not wrapped in try, so an error from AnularPagoLicencia is not
        // caught here.
        Anular = new Comando(p =>
        {
            if (p is not FilaLicencia fila)
                return;
            if (!Dialogo.Confirmar($"¿Anular el pago del {fila.Periodo}?\nLa licencia volverá a la fecha anterior."))
                return;

            S.Seguridad.AnularPagoLicencia(S.Shell.Sesion, fila.Pago.Id);
            Cargar();
        });
    }

    public override string Titulo => "Licencia";
    public override string Icono => "\uE72E";

    public Comando Registrar { get; }

    public Comando Anular { get; }    
    
    /// <summary>
    /// Null info and any state not listed both show "Sin activar".
    /// </summary>
    public string EstadoTexto => info?.Estado switch
    {
        EstadoLicencia.Vigente => "Al día",
        EstadoLicencia.PorVencer => "Por vencer",
        EstadoLicencia.Vencida => "Vencida",        
        EstadoLicencia.Gracia => "En días de gracia",
        EstadoLicencia.RelojAtrasado => "Reloj atrasado",
        _ => "Sin activar",
    };
    
    public string EstadoFondo => info?.Estado switch
    {
        EstadoLicencia.Vigente => "ExitoFondo",
        EstadoLicencia.PorVencer or EstadoLicencia.Gracia => "AlertaFondo",
        _ => "PeligroFondo",
    };
    
    public string EstadoTinta => info?.Estado switch
    {
        EstadoLicencia.Vigente => "ExitoTexto",
        EstadoLicencia.PorVencer or EstadoLicencia.Gracia => "AlertaTexto",
        _ => "PeligroTexto",
    };
    
    public Brush PincelFondo => (Brush)Application.Current.FindResource(EstadoFondo);
    
    public Brush PincelTinta => (Brush)Application.Current.FindResource(EstadoTinta);
    
    public string VenceTexto =>
        info?.Vence?.ToString("d 'de' MMMM 'de' yyyy", Servicios.Es) ?? "—";
    
    /// <summary>
    /// Dias can be negative once expired; -1 reads "Venció hace 1 día" and -4 reads "Venció hace 4
    /// días".
    /// </summary>
    public string DiasTexto => info switch
    {
        null or { Vence: null } => "Registra el primer pago para activar la app.",
        { Dias: > 1 } => $"Quedan {info.Dias} días.",
        { Dias: 1 } => "Vence mañana.",
        { Dias: 0 } => "Vence hoy.",
        _ => $"Venció hace {-info.Dias} {(-info.Dias == 1 ? "día" : "días")}.",
    };

    /// <summary>El texto del servicio, tal cual.</summary>
    public string MensajeEstado => info?.Mensaje ?? "";

    /// <summary>Las reglas de la licencia, para leerlas en la pantalla.</summary>
    public string Reglas =>
        "Al vencer, los usuarios tienen 3 días de gracia; después solo entra el " +
        "superusuario. El aviso sale en la barra superior 5 días antes.";

    /// <summary>
    /// Only setting true changes the value, so a radio button being unticked never resets the
    /// number of months.
    /// </summary>
    public bool M1 { get => meses == 1; set { if (value) Meses = 1; } }

    public bool M3 { get => meses == 3; set { if (value) Meses = 3; } }

    public bool M6 { get => meses == 6; set { if (value) Meses = 6; } }
    
    public bool M12 { get => meses == 12; set { if (value) Meses = 12; } }
    
    private int Meses
    {
        get => meses;
        set
        {
            meses = value;
            foreach (string prop in new[] { nameof(M1), nameof(M3), nameof(M6), nameof(M12), nameof(Cubre) })
                Avisar(prop);
        }
    }

    public string Moneda => Config.Moneda;

    /// <summary>El monto va como texto: hasta que se escribe no es un
    /// número válido (véase <see cref="Numero.TryMonto"/>). Cero vale.</summary>
    public string Monto
    {
        get => monto;
        set => Set(ref monto, value);
    }

    public string Nota
    {
        get => nota;
        set => Set(ref nota, value);
    }

    public string Registrado
    {
        get => registrado;
        private set => Set(ref registrado, value);
    }

    public string Cubre
    {
        get
        {
            // Read from the service on every get, so Cubre must be notified whenever meses changes
            // or a payment is recorded.
            DateOnly desde = S.Seguridad.InicioSiguientePago();
            // One day is subtracted so the period ends the day before the next one starts:
            // starting 15/01/2025, 1 month covers to 14/02/2025 and 12 months to 14/01/2026.
            DateOnly hasta = desde.AddMonths(meses).AddDays(-1);
            return $"Cubre del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";
        }
    }

    public List<FilaLicencia> Historial
    {
        get => historial;
        private set { Set(ref historial, value); Avisar(nameof(SinHistorial)); }
    }

    public bool SinHistorial => historial.Count == 0;

    public override void Cargar()
    {
        if (!S.Shell.EsSuper)
            return;
        info = S.Seguridad.Licencia();
        // The stored code is read only while the field is empty, so text the user is typing
        // survives a reload.
        if (codigoEnLinea.Length == 0)
            codigoEnLinea = S.Seguridad.CodigoEnLinea() ?? "";
        Historial =
        [
            .. S.Seguridad.PagosLicencia(S.Shell.Sesion).Select(
                p => new FilaLicencia(p, S.Seguridad.FirmaValida(p), Config.Moneda))
        ];

        // Avisa de todas las propiedades a la vez: casi todas salen de la
        // licencia recién leída.
        Avisar(string.Empty);

        // Y la cáscara, que también muestra el vencimiento.
        S.Shell.RefrescarLicencia();
    }

    public override void Salir()
    {
        Registrado = "";
        ResultadoEnLinea = "";
        // El código en línea se queda: no se escribe cada vez que se
        // entra a esta pantalla.
    }

    // ------- Comprobar en línea -------

    public string CodigoEnLinea
    {
        get => codigoEnLinea;
        set
        {
            Set(ref codigoEnLinea, value);
        }
    }

    public string ResultadoEnLinea
    {
        get => resultadoEnLinea;
        private set
        {
            Set(ref resultadoEnLinea, value);
        }
    }

    public ComandoAsync ActivarEnLinea => activarEnLinea ??= new ComandoAsync(async () =>
    {
        ComprobacionDeLicencia r = await ComprobarEnLineaAsync(CodigoEnLinea);
        ResultadoEnLinea = r.Mensaje;
        if (r.Valida)
            Cargar();
    });

    /// <summary>Comprueba el código en línea y, si vale, guarda la fecha
    /// de vencimiento que devuelve.</summary>
    public async Task<ComprobacionDeLicencia> ComprobarEnLineaAsync(string codigo)
    {
        LicenciaEnLinea en = new(Http);
        var r = await en.ComprobarAsync(codigo, LicenciaEnLinea.IdDeEstaMaquina());
        // Hay que guardarlo, si no la licencia vuelve a quedar al día del
        // último pago cuando se vuelva a abrir la app.
        if (r is { Valida: true, Vence: DateOnly vence })
            S.Seguridad.GuardarLicenciaEnLinea(codigo, vence);
        return r;
    }

    /// <remarks>Al arrancar, en segundo plano: no toca la pantalla ni
    /// avisa si no se pudo.</remarks>
    public async Task RenovarEnSegundoPlanoAsync()
    {
        string? codigo = S.Seguridad.CodigoEnLinea();
        if (codigo is null)
            return;
        try
        {
            // Solo si vale: la cáscara vuelve a leer la licencia.
            if ((await ComprobarEnLineaAsync(codigo)).Valida)
                S.Shell.RefrescarLicencia();
        }
        catch (Exception) { }
    }

    private void HacerRegistrar()
    {
        // Text that is not a valid amount stops the save before the service is called; zero is
        // accepted.
        if (!Numero.TryMonto(Monto, out decimal monto))
        {
            Dialogo.Error("Escribe el monto que pagó el gimnasio (puede ser 0).");
            return;
        }
        try
        {
            PagoLicencia pago = S.Seguridad.RegistrarPagoLicencia(S.Shell.Sesion, meses, monto, Nota);
            // The fields are cleared before Cargar so a failure in the reload cannot lead to the
            // same payment being recorded twice.
            Monto = "";
            Nota = "";
            Cargar();
            Registrado = $"Listo: la app queda activa hasta el {pago.Hasta.ToString("d 'de' MMMM 'de' yyyy", Servicios.Es)}.";
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
        {
            Dialogo.Error(ex.Message);
        }
    }
}
