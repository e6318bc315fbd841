using System.Windows;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

// Portada del día. Cada cifra responde a una pregunta distinta:
//  · «Cómo nos va» … ingresos del mes y socios activos.
//  · «Qué tengo al día y qué no paga» … cobro al día y pendientes.
//  · «Quién no ha venido» … entradas hoy y ausencias.
//  · «Hacia dónde vamos» … los últimos 12 meses, seis o doce a la vista.
//  · «Qué hacer primero» … quién debe y unos botones para avisarle.
//
// Todo se refresca al volver a cargar el apartado.
public sealed class DashboardViewModel : PaginaVm
{
    // El resumen entero, guardado al cargar. Así, cuando el usuario cambia el
    // rango de seis a doce meses, el gráfico se redibuja sin volver a consultar.
    ResumenGym? _resumen;

    bool _doceMeses;

    // Altura útil de la barra más alta del gráfico por día de la semana, en puntos.
    const double AltoGrafico = 190;

    public DashboardViewModel(Servicios s) : base(s)
    {
        IrPagos      = new Comando(() => S.Shell.IrA(S.Shell.Pagos));
        IrAcceso     = new Comando(() => S.Shell.IrA(S.Shell.Acceso));
        IrClientes   = new Comando(() => S.Shell.IrA(S.Shell.Clientes));
        // The new member form opens only if navigating to Clientes succeeded.
        NuevoCliente = new Comando(() => { if (S.Shell.IrA(S.Shell.Clientes)) S.Shell.Clientes.Nuevo.Execute(null); });

        // Acceso al centro de control: se elige el gimnasio y, desde ahí, todo
        // se personaliza (nombre en la portada, mensaje, la app de acceso…).
        Personalizar = new Comando(() =>
        {
            // The section is set before navigating, so the settings page opens directly on the gym
            // section.
            S.Shell.Configuracion.Seccion = SeccionConfig.Gimnasio;
            S.Shell.IrA(S.Shell.Configuracion);
        });

        VerAvisos = new Comando(() =>
        {
            // The tab is chosen before navigating, so Avisos opens on the payments tab.
            S.Shell.Avisos.Pestana = PestanaAvisos.Pagos;
            S.Shell.IrA(S.Shell.Avisos);
        });

        EnviarAviso = new ComandoAsync(async p =>
        {
            // The row comes as the command parameter. Anything that is not a FilaAviso is ignored.
            if (p is not FilaAviso f) return;
            ResultadoEnvio r = await S.Avisos().EnviarAsync(f.Estado, f.Tipo);
            // The row is marked only if sending succeeded. On failure the row stays as it was and
            // the detail is shown.
            if (r.Exito) f.MarcarAvisado(Gym.Ahora);
            else Dialogo.Error(r.Detalle);
        }, p => PuedeAvisos && p is FilaAviso a && a.TieneTelefono);

        Cobrar = new Comando(p =>
        {
            // Taking a payment also requires payment permission; without it the command does
            // nothing.
            if (p is FilaAviso a && PuedePagos)
            {
                S.Shell.Pagos.Preseleccionar(a.Estado.Cliente.Id);
                S.Shell.IrA(S.Shell.Pagos);
            }
        });
    }

    public override string Titulo => "Panel";
    public override string Icono  => "\uE80F";

    public Comando IrPagos      { get; }
    public Comando IrAcceso     { get; }
    public Comando IrClientes   { get; }
    public Comando NuevoCliente { get; }
    public Comando Personalizar { get; }
    public Comando VerAvisos    { get; }

    public string NombreGym => Config.NombreGym;

    // La portada se declara con nombre y apellido: encima del resto del panel
    // va el gimnasio. Si el nombre viene vacío, el encabezado se queda en el
    // saludo.
    public string Saludo => Gym.Ahora.Hour switch { < 12 => "Buenos días", < 19 => "Buenas tardes", _ => "Buenas noches" };

    /// <summary>
    /// A name that is blank or only whitespace leaves just the greeting. Example: at 20:00 with
    /// name "Centro", this gives "Buenas noches, Centro".
    /// </summary>
    public string Encabezado => string.IsNullOrWhiteSpace(NombreGym) ? Saludo : Saludo + ", " + NombreGym;

    // Bajo la cabecera, un mensaje que el gimnasio puede deslizar cuando le da
    // por: un recordatorio, un horario especial, un anuncio. Si está en blanco,
    // la portada muestra una frase fija.
    public string Bienvenida => string.IsNullOrWhiteSpace(Config.MensajeBienvenida)
        ? "Así va tu gimnasio hoy."
        : Config.MensajeBienvenida.Trim();

    public bool UsaAcceso => Config.UsarControlAcceso;

    public ComandoAsync EnviarAviso { get; }
    public Comando      Cobrar      { get; }

    // ── Ingresos: la tarjeta grande, con gráfico de seis meses ──────────
    public string IngresosMes => _resumen == null ? "" : Config.Moneda + Numero.Monto(_resumen.IngresosMes);

    public Tendencia? TendenciaIngresos => _resumen == null ? null
        : Tendencia.Entre((double)_resumen.IngresosMes, (double)_resumen.IngresosMesAnterior, "vs. el mes pasado");

    // Solo los valores, para el minigráfico del encabezado.
    public List<double> ChispaIngresos => _resumen == null ? new()
        : _resumen.IngresosUltimosMeses.TakeLast(6).Select(x => (double)x.Ingreso).ToList();

    // ── Socios: la tarjeta mediana explica la distribución ──────────────
    public int SociosActivos => _resumen?.ClientesActivos ?? 0;

    public string Titular => _resumen == null ? ""
        : _resumen.ClientesActivos == 1 ? "1 socio activo" : $"{_resumen.ClientesActivos} socios activos";

    public string NotaSocios => _resumen == null ? ""
        : _resumen.ClientesActivos == 0 ? "Empieza inscribiendo a tu primer socio"
        : $"{_resumen.AlDia} al día · {_resumen.PorVencer} por vencer · {_resumen.Morosos} deben";

    // Anchos proporcionales: cada tramo ocupa lo que pesa, así la barra queda
    // honesta aunque los tamaños sean muy distintos entre gimnasios.
    public GridLength ColAlDia    => Estrella(_resumen?.AlDia);
    public GridLength ColPorVencer => Estrella(_resumen?.PorVencer);
    public GridLength ColMorosos   => Estrella(_resumen?.Morosos);

    /// <summary>
    /// A null summary or a negative count gives a width of 0 stars, so that part of the bar
    /// disappears.
    /// </summary>
    static GridLength Estrella(int? n) => new(Math.Max(0, n ?? 0), GridUnitType.Star);

    public int AlDia      => _resumen?.AlDia      ?? 0;
    public int PorVencer  => _resumen?.PorVencer  ?? 0;
    public int Morosos    => _resumen?.Morosos    ?? 0;

    public string Deuda  => _resumen == null ? "" : Config.Moneda + Numero.Monto(_resumen.DeudaTotal) + " por cobrar";
    public string NotaMorosos => Morosos switch
    {
        0 => "Nadie debe meses",
        1 => "1 socio tiene meses vencidos",
        _ => $"{Morosos} socios tienen meses vencidos",
    };

    // ── Entradas: un número fuerte, con su serie de los últimos días ────
    public int EntradasHoy => _resumen?.EntradasHoy ?? 0;

    public Tendencia? TendenciaEntradas { get; private set; }
    public string Ausentes => _resumen == null ? "" : $"{_resumen.Ausentes} sin venir hace {Config.DiasAusencia}+ días";
    public string NotaPorVencer => $"Tienen hasta el día {Config.DiaCorte} para pagar";

    // ── Los últimos 12 meses: seis o doce a la vista, con su propio conmutador.
    // Cambiar el rango no vuelve a consultar nada: se reajusta sobre lo ya cargado.
    public bool DoceMeses
    {
        get => _doceMeses;
        // Only a real change of value redraws the chart. SeisMeses is the inverse of this flag, so
        // its change is announced from ArmarIngresos.
        set { if (Set(ref _doceMeses, value)) ArmarIngresos(); }
    }
    /// <summary>
    /// Six and twelve are two views of one flag. Setting SeisMeses to false means twelve months.
    /// </summary>
    public bool SeisMeses { get => !_doceMeses; set => DoceMeses = !value; }

    public string NotaRango => DoceMeses ? "en los últimos 12 meses" : "en los últimos 6 meses";

    List<double>   _valoresIngresos     = new();
    List<string>   _etiquetasIngresos   = new();
    public List<double> ChispaEntradas  { get; private set; } = new();
    public List<double> ValoresIngresos   => _valoresIngresos;
    public List<string> EtiquetasIngresos => _etiquetasIngresos;
    public string      TotalRango       { get; private set; } = "";

    public List<Barra> BarrasSemana { get; private set; } = new();

    public string MejorDia { get; private set; } = "";
    public bool HayMejorDia => MejorDia.Length > 0;

    // ── Pendientes: quién te debe, con los botones de avisar ────────────
    List<FilaAviso> _pendientes = new();
    public List<FilaAviso> Pendientes { get => _pendientes; private set => Set(ref _pendientes, value); }

    public List<FilaEstado> EstadoSocios { get; private set; } = new();

    public string TituloPendientes => Morosos == 0 ? "Nadie debe meses" : $"Pagos pendientes ({Morosos})";
    public bool HayPendientes => Morosos > 0;

    // Los botones solo tienen sentido si hay quien deba y el dueño puede avisar.
    public bool MostrarAvisos => HayPendientes && PuedeAvisos;

    // Reparte la serie de ingresos (los meses calendario, del más viejo al más
    // reciente) según el rango elegido: seis o doce meses, cada uno con su
    // etiqueta, y el total del rango.
    void ArmarIngresos()
    {
        // Before the first load there is no summary, so the chart stays empty.
        if (_resumen == null) return;
        // The series runs from oldest to newest, so TakeLast keeps the most recent months. If
        // fewer than 12 are loaded, the twelve-month view shows only what there is.
        List<(Periodo Mes, decimal Ingreso)> serie = _resumen.IngresosUltimosMeses.TakeLast(DoceMeses ? 12 : 6).ToList();

        _valoresIngresos   = serie.Select(x => (double)x.Ingreso).ToList();
        _etiquetasIngresos = serie.Select(x => x.Mes.NombreCorto).ToList();
        TotalRango         = Config.Moneda + Numero.Monto(serie.Sum(x => x.Ingreso));

        Avisar(nameof(ValoresIngresos));
        Avisar(nameof(EtiquetasIngresos));
        Avisar(nameof(TotalRango));
        Avisar(nameof(NotaRango));
        Avisar(nameof(SeisMeses));
    }

    public override void Cargar()
    {
        // El resumen del panel: los ingresos de los últimos 12 meses, los
        // contadores de socios y las entradas de los últimos 28 días.
        _resumen = Gym.Resumen(12, 28);
        // The time is read once, so all the reminder rows use the same moment.
        DateTime ahora = Gym.Ahora;

        // The income chart is built before the rest of the load and announces its own properties.
        ArmarIngresos();

        // Serie diaria: el número de hoy con su minigráfico y la variación.
        List<(DateOnly Dia, int Entradas)> diario = _resumen.EntradasUltimosDias.TakeLast(7).ToList();
        ChispaEntradas     = diario.Select(x => (double)x.Entradas).ToList();
        // The change needs today and the previous day; with fewer than two days in the series no
        // trend is shown.
        TendenciaEntradas  = diario.Count < 2 ? null
            : Tendencia.Entre(diario[^1].Entradas, diario[^2].Entradas, "vs. ayer");

        // ── Por día: en qué días viene más gente, como barras verticales ───
        var promedios = Enumerable.Range(0, 7).Select(i =>
        {
            // Index 0 maps to Monday: (0+1)%7 = 1 is Monday, and index 6 gives (6+1)%7 = 0,
            // Sunday, so the week runs Monday to Sunday.
            DayOfWeek dia = (DayOfWeek)(((i + 1) % 7));  // lunes primero
            var filas = _resumen.EntradasUltimosDias.Where(x => x.Dia.DayOfWeek == dia).ToList();
            return (Dia: dia, Promedio: filas.Count == 0 ? 0d : filas.Average(x => x.Entradas));
        }).ToList();

        // The floor of 1 keeps the division below from being by zero when no one came on any day;
        // every bar then uses its own average against 1.
        double maxProm = Math.Max(1d, promedios.Max(x => x.Promedio));
        // MaxBy returns the first of equal maxima, so on a tie the earlier day in the Monday-first
        // order is the one highlighted.
        var mejor      = promedios.MaxBy(x => x.Promedio);

        // Each bar is at least 6 points tall, so days with no entries still show. Example:
        // averages 3 and 12 give 3/12*190 = 47.5 and 190 points.
        BarrasSemana = promedios.Select(x => new Barra(
            Servicios.Es.TextInfo.ToTitleCase(Servicios.Es.DateTimeFormat.GetAbbreviatedDayName(x.Dia).TrimEnd('.')),
            x.Promedio.ToString("0.#", Servicios.Es),
            Math.Max(6, x.Promedio / maxProm * AltoGrafico),
            x.Dia == mejor.Dia && mejor.Promedio > 0)).ToList();

        // When every average is zero there is no best day, so the text stays empty and HayMejorDia
        // turns false.
        MejorDia     = mejor.Promedio > 0 ? Servicios.Es.DateTimeFormat.GetDayName(mejor.Dia) : "";

        // ── Socios: reparto por estado de pago sobre los activos.
        int total = Math.Max(1, _resumen.ClientesActivos);
        EstadoSocios = new()
        {
            new FilaEstado("Al día",      _resumen.AlDia,     total, "Exito"),
            new FilaEstado("Por vencer",  _resumen.PorVencer, total, "Alerta"),
            new FilaEstado("Deben meses", _resumen.Morosos,   total, "Peligro"),
        };

        // ── Últimos avisos enviados, por socio y tipo ──────────────────────
        var avisos = Gym.Store.UltimosAvisos();

        // Los pendientes del panel: los que deben, de mayor a menor deuda,
        // seis como mucho.
        Pendientes = Gym.EstadosDeCuenta(false).Where(e => e.Estado == EstadoPago.Moroso)
            .OrderByDescending(e => e.MontoAdeudado).ThenBy(e => e.Cliente.Nombre)
            .Take(6)
            .Select(e =>
            {
                // The stored date is looked up for the reminder type that would be sent next, not
                // for the last type sent.
                TipoAviso t = Gym.ProximoTipoAviso(e);
                // If no reminder of this type was sent to this member, TryGetValue leaves the date
                // at default, which is passed on as null.
                avisos.TryGetValue((e.Cliente.Id, t), out DateTime ultimoAviso);
                return new FilaAviso(e, t, Config, ahora, ultimoAviso == default ? null : ultimoAviso);
            }).ToList();

        // Se avisa de todas las propiedades a la vez.
        Avisar(string.Empty);
    }

    // Una barra del gráfico por día de la semana. Vertical: la altura dice el
    // promedio de gente.
    public sealed record Barra(string Dia, string Valor, double Alto, bool Destacado);
}
