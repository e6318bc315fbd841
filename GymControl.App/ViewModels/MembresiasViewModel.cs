/*
 * The view model backs a page where a chosen member can be sold a fixed-type pass, have their
 * membership frozen for a date range, and get body measurements recorded or deleted. Picking a
 * member in the BuscadorDeSocios raises Cambio, which clears the last success message and calls
 * CargarSocio to rebuild the text rows and status line from the store. Selling, measuring,
 * cancelling, unfreezing and deleting all write through Gym or Gym.Store and then call
 * CargarSocio, while freezing reloads the member list instead. Cargar runs when the page is shown:
 * it resets the pass amount from configuration, fills the empty freeze dates and loads the
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>Página Membresías: pases vigentes, congelar y las medidas del cuerpo.</summary>
public sealed class MembresiasViewModel : PaginaVm
{
    /// <summary>Orden fijo de la lista; <see cref="TipoElegido"/> lo traduce a <see cref="TipoPase"/>.</summary>
    public static readonly string[] TiposDePase = { "Un día", "Semanal", "15 días" };

    /// <summary>
    /// Defaults pick the first pass type and the first payment method, so the selectors have a
    /// value before the user chooses one.
    /// </summary>
    private string _tipo = TiposDePase[0], _metodo = PagosViewModel.MetodosPago[0];
    /// <summary>
    /// Desde and Hasta start empty so that Cargar can tell they were never filled and seed them
    /// itself.
    /// </summary>
    private string _montoPase = "", _desde = "", _hasta = "", _motivo = "";
    /// <summary>
    /// Measurements stay as raw text until HacerMedir parses them, where a blank field means the
    /// measurement was not taken.
    /// </summary>
    private string _peso = "", _grasa = "", _cintura = "", _pecho = "", _brazo = "", _pierna = "";
    private string _hecho = "";

    public BuscadorDeSocios Socios { get; }
    public Comando VenderPase { get; }
    public Comando AnularPase { get; }
    public Comando Congelar { get; }
    public Comando Descongelar { get; }
    public Comando Medir { get; }
    public Comando BorrarMedicion { get; }

    public string[] Tipos => TiposDePase;
    public string[] Metodos => PagosViewModel.MetodosPago;
    public string Moneda => Config.Moneda;

    /// <summary>Lo que dice, en una línea, el estado del socio elegido.</summary>
    public string EstadoSocio { get; private set; } = "";
    /// <summary>
    /// The lists are replaced whole rather than changed in place, so CargarSocio must announce them
    /// and the count-based flags below.
    /// </summary>
    public List<FilaPase> Pases { get; private set; } = new();
    public List<FilaCongelamiento> Congelamientos { get; private set; } = new();
    public List<FilaMedicion> Mediciones { get; private set; } = new();
    public List<FilaCambio> Progreso { get; private set; } = new();
    public string Hecho { get => _hecho; private set => Set(ref _hecho, value); }
    public bool SinPases => Pases.Count == 0;
    public bool SinCongelamientos => Congelamientos.Count == 0;
    public bool SinMediciones => Mediciones.Count == 0;
    public bool HayProgreso => Progreso.Count > 0;

    public MembresiasViewModel(Servicios s) : base(s)
    {
        Socios = new BuscadorDeSocios();
        // Clearing Hecho before reloading stops a success message about the previous member from
        // showing beside the new one.
        Socios.Cambio += _ => { Hecho = ""; CargarSocio(); };
        // Selling, freezing and measuring are enabled only while a member is picked; each handler
        // still checks Socios.Elegido for null itself.
        VenderPase = new Comando(HacerVenderPase, () => Socios.HayElegido);
        AnularPase = new Comando(p =>
        {
            // The parameter is the clicked row: anything that is not a FilaPase, or a call while
            // PuedeAnular is false, is ignored.
            if (p is not FilaPase f || !PuedeAnular) return;
            if (!Dialogo.Confirmar($"¿Anular el {f.Tipo.ToLower(Servicios.Es)} ({f.Vigencia})?")) return;
            Gym.Store.AnularPase(f.Pase.Id);
            CargarSocio();
        }, _ => PuedeAnular);
        Congelar = new Comando(HacerCongelar, () => Socios.HayElegido);
        Descongelar = new Comando(p =>
        {
            if (p is not FilaCongelamiento f) return;
            // The prompt warns that the months inside the removed period go back to being billed.
            if (!Dialogo.Confirmar($"¿Quitar el congelamiento {f.Periodo}?\nLos meses de ese período vuelven a cobrarse.")) return;
            Gym.Store.QuitarCongelamiento(f.C.Id);
            CargarSocio();
        });
        Medir = new Comando(HacerMedir, () => Socios.HayElegido);
        BorrarMedicion = new Comando(p =>
        {
            if (p is not FilaMedicion f || !Dialogo.Confirmar($"¿Borrar la medición del {f.Fecha}?")) return;
            Gym.Store.BorrarMedicion(f.M.Id);
            CargarSocio();
        });
    }

    public override string Titulo => "Membresías";
    public override string Icono => "\uE95E";

    /// <summary>El pase a vender es fijo por tipo; el monto lo trae la configuración.</summary>
    public string Tipo
    {
        get => _tipo;
        set
        {
            // The price is refilled only when Set reports an actual change, and a null from the
            // list falls back to the first type.
            if (Set(ref _tipo, value ?? TiposDePase[0]))
                MontoPase = Numero.Monto(ReglasDeMembresia.Precio(TipoElegido, Config));
        }
    }
    /// <summary>
    /// The position in TiposDePase picks the enum: "15 días" is index 2 and maps to Quincena, while
    /// index 0 or text not in the list (index -1) falls to Dia.
    /// </summary>
    private TipoPase TipoElegido => Array.IndexOf(TiposDePase, _tipo) switch
    {
        1 => TipoPase.Semana, 2 => TipoPase.Quincena, _ => TipoPase.Dia
    };
    public string Metodo { get => _metodo; set => Set(ref _metodo, value ?? PagosViewModel.MetodosPago[0]); }
    public string MontoPase { get => _montoPase; set => Set(ref _montoPase, value); }
    public string Desde { get => _desde; set => Set(ref _desde, value); }
    public string Hasta { get => _hasta; set => Set(ref _hasta, value); }
    public string Motivo { get => _motivo; set => Set(ref _motivo, value); }

    public string NotaCongelar =>
        "Mientras está congelada no entra y los meses que vencen en ese período no se cobran. Máximo 90 días.";

    public string Peso { get => _peso; set => Set(ref _peso, value); }
    public string Grasa { get => _grasa; set => Set(ref _grasa, value); }
    public string Cintura { get => _cintura; set => Set(ref _cintura, value); }
    public string Pecho { get => _pecho; set => Set(ref _pecho, value); }
    public string Brazo { get => _brazo; set => Set(ref _brazo, value); }
    public string Pierna { get => _pierna; set => Set(ref _pierna, value); }

    public override void Cargar()
    {
        // El monto de un pase se llena solo con el precio del pase; si quedó el de uno anterior, lo
        // reparamos al volver aquí.
        MontoPase = Numero.Monto(ReglasDeMembresia.Precio(TipoElegido, Config));
        var hoy = Gym.Hoy;
        // Only empty dates are seeded, so a range the user typed survives leaving and returning;
        // today plus 29 gives a 30-day span counting both ends.
        if (Desde.Length == 0) Desde = Fechas.Texto(hoy);
        if (Hasta.Length == 0) Hasta = Fechas.Texto(hoy.AddDays(29));
        Socios.Cargar(Gym);
        // Moneda reads Config directly and has no field of its own, so it is announced here in
        // case the currency changed.
        Avisar(nameof(Moneda));
    }

    /// <summary>Toma de la regla el estado del socio y arma sus pases, congelamientos y medidas en listas de texto.</summary>
    private void CargarSocio()
    {
        var fila = Socios.Elegido;
        var hoy = Gym.Hoy;
        // With no member, every list and the status are emptied, and the notifications below still
        // run so the view clears.
        if (fila is null)
        {
            Pases = new(); Congelamientos = new(); Mediciones = new(); Progreso = new(); EstadoSocio = "";
        }
        else
        {
            var id = fila.Cliente.Id;
            var pases = Gym.Store.PasesDeCliente(id);
            var congelamientos = Gym.Store.CongelamientosDeCliente(id);
            var mediciones = Gym.Store.MedicionesDeCliente(id);
            var vigente = ReglasDeMembresia.PaseVigente(pases, hoy);
            var congelacion = ReglasDeMembresia.CongelamientoVigente(congelamientos, hoy);
            // Only the 30 most recent passes by start date are listed; a pass counts as current
            // while its end date is today or later, so one bought for today stays current all day.
            Pases = pases.OrderByDescending(p => p.Desde).Take(30)
                .Select(p => new FilaPase(p, ReglasDeMembresia.Nombre(p.Tipo),
                    // Un día suelto se nombra por la fecha; uno de varios, por el tramo.
                    p.Desde == p.Hasta ? Fechas.Texto(p.Desde) : $"{p.Desde:dd/MM} al {p.Hasta:dd/MM/yyyy}",
                    Moneda + Numero.Monto(p.Monto) + " · " + p.Metodo, p.Hasta >= hoy)).ToList();
            // A freeze is marked current when today falls between its start and end dates, both
            // included.
            Congelamientos = congelamientos.OrderByDescending(c => c.Desde).Select(c =>
                new FilaCongelamiento(c, $"del {c.Desde:dd/MM/yyyy} al {c.Hasta:dd/MM/yyyy}", c.Motivo ?? "Sin motivo",
                    c.Desde <= hoy && hoy <= c.Hasta)).ToList();
            Mediciones = mediciones.OrderByDescending(m => m.Fecha).Select(m =>
                new FilaMedicion(m, Fechas.Texto(m.Fecha), Medidas(m))).ToList();
            // A negative Diferencia marks the change as a drop, for example a waist going from 90
            // to 87 cm.
            Progreso = ReglasDeMembresia.Progreso(mediciones).Select(c =>
                new FilaCambio(c.Medida, Numero.Monto(c.Antes) + " " + c.Unidad, Numero.Monto(c.Ahora) + " " + c.Unidad,
                    ReglasDeMembresia.TextoDeCambio(c), c.Diferencia < 0)).ToList();
            // A current freeze wins over a current pass, which wins over the inactive-payment
            // message; otherwise the row's own detail is shown with a period added.
            EstadoSocio = congelacion is not null ? $"Membresía congelada hasta el {congelacion.Hasta:dd/MM/yyyy}."
                : vigente is not null
                ? $"{ReglasDeMembresia.Nombre(vigente.Tipo)} vigente hasta el {vigente.Hasta:dd/MM/yyyy}."
                : fila.EstadoPago == EstadoPago.Inactivo
                ? "Sin membresía activa ni pase: véndele un pase para que entre."
                : fila.Detalle + ".";
        }
        // The Sin/Hay flags are computed from the counts, so they need their own notifications
        // next to the lists they depend on.
        foreach (var p in new[] { nameof(Pases), nameof(Congelamientos), nameof(Mediciones), nameof(Progreso),
                                  nameof(EstadoSocio), nameof(SinPases), nameof(SinCongelamientos), nameof(SinMediciones), nameof(HayProgreso) })
            Avisar(p);
    }

    /// <summary>Solo las medidas que llenaron; una línea de grasa sin masa no obliga a inventar el peso.</summary>
    private static string Medidas(Medicion m)
    {
        var partes = new List<string>();
        // Null values are skipped, so a measurement with only weight and fat shows just those two
        // parts, in this fixed order, joined by " · ".
        void Agregar(string nombre, decimal? v, string unidad)
        {
            if (v is not null) partes.Add($"{nombre} {Numero.Monto(v.Value)} {unidad}");
        }
        Agregar("Peso", m.Peso, "kg");
        Agregar("Grasa", m.Grasa, "%");
        Agregar("Cintura", m.Cintura, "cm");
        Agregar("Pecho", m.Pecho, "cm");
        Agregar("Brazo", m.Brazo, "cm");
        Agregar("Pierna", m.Pierna, "cm");
        return string.Join(" · ", partes);
    }

    private void HacerVenderPase()
    {
        var fila = Socios.Elegido; if (fila is null) return;
        // The amount must parse and be above zero; zero or a negative amount shows an error and
        // nothing is sold.
        if (!Numero.TryMonto(MontoPase, out var monto) || monto <= 0) { Dialogo.Error("Escribe un monto válido."); return; }
        try
        {
            // Rejections from Gym arrive as ArgumentException and are shown in a dialog; the
            // return skips the reload so the lists stay as they were.
            var pase = Gym.VenderPase(fila.Cliente.Id, TipoElegido, Metodo, monto);
            Hecho = $"{ReglasDeMembresia.Nombre(pase.Tipo)} vendido: {fila.Nombre} entra hasta el {pase.Hasta:dd/MM/yyyy}.";
        }
        catch (ArgumentException ex) { Dialogo.Error(ex.Message); return; }
        CargarSocio();
    }

    private void HacerCongelar()
    {
        var fila = Socios.Elegido; if (fila is null) return;
        var hoy = Gym.Hoy;
        // Both dates must parse before anything is written, so one bad date stops the freeze.
        if (!Fechas.TryFecha(Desde, hoy, out var d) || !Fechas.TryFecha(Hasta, hoy, out var h))
        { Dialogo.Error("Escribe las fechas como día/mes/año, por ejemplo 15/11/2026."); return; }
        try
        {
            // Motivo is cleared only after Gym.Congelar succeeds, so a rejected freeze keeps the
            // typed reason for correction.
            Gym.Congelar(fila.Cliente.Id, d, h, Motivo);
            Motivo = "";
            Socios.Cargar(Gym);
            Hecho = $"Membresía de {fila.Nombre} congelada del {d:dd/MM} al {h:dd/MM/yyyy}.";
        }
        catch (ArgumentException ex) { Dialogo.Error(ex.Message); }
    }

    private void HacerMedir()
    {
        var fila = Socios.Elegido; if (fila is null) return;
        // Ninguna medida es obligatoria: un campo vacío no se toma por cero.
        decimal? Leer(string t, string nombre)
        {
            // A blank field gives null, and a non-number throws ArgumentException, which the catch
            // below turns into an error dialog, so one bad field blocks the whole measurement.
            if (string.IsNullOrWhiteSpace(t)) return null;
            if (!Numero.TryMonto(t, out var v)) throw new ArgumentException($"{nombre} no es un número válido.");
            return v;
        }
        try
        {
            // The date is always Gym.Hoy; the page offers no way to record a measurement for
            // another day.
            Gym.RegistrarMedicion(new Medicion
            {
                ClienteId = fila.Cliente.Id, Fecha = Gym.Hoy,
                Peso = Leer(Peso, "El peso"), Grasa = Leer(Grasa, "La grasa"),
                Cintura = Leer(Cintura, "La cintura"), Pecho = Leer(Pecho, "El pecho"),
                Brazo = Leer(Brazo, "El brazo"), Pierna = Leer(Pierna, "La pierna")
            });
        }
        catch (ArgumentException ex) { Dialogo.Error(ex.Message); return; }
        // The fields are cleared only after a successful save, so a failed attempt keeps what was
        // typed.
        Peso = Grasa = Cintura = Pecho = Brazo = Pierna = "";
        Hecho = "Medición de " + fila.Nombre + " guardada.";
        CargarSocio();
    }
}

/// <summary>
/// Each row keeps its stored entity so the unfreeze and delete commands can reach its Id, along
/// with the text already formatted for display.
/// </summary>
public sealed record FilaCongelamiento(Congelamiento C, string Periodo, string Motivo, bool Vigente);
public sealed record FilaMedicion(Medicion M, string Fecha, string Medidas);
public sealed record FilaCambio(string Medida, string Antes, string Ahora, string Cambio, bool Baja);
