/*
 * Lists the gym's clients with counts per payment state, filters them by state and by a search on
 * name, cédula or phone, and edits the selected client in a form. Cargar rebuilds every row from
 * the account states into _todas, and Filtrar narrows _todas into Lista, which also runs whenever
 * Busqueda or Filtro changes. Picking a row through Seleccionada calls Editar, which reloads the
 * client into _cliente and fills the form fields through LlenarFormulario. GuardarCliente
 * validates the form, saves it, reloads the list and refills the form. Cobrar, the notice and
 * biometric commands act on _cliente only once it has a positive Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

public sealed class ClientesViewModel : PaginaVm
{
    public override string Titulo => "Clientes";
    public override string Icono => "\uE716";

    public Comando Nuevo { get; }
    public Comando Guardar { get; }
    public Comando Cancelar { get; }
    public Comando GenerarPin { get; }
    public Comando Cobrar { get; }
    public ComandoAsync EnviarAviso { get; }
    public ComandoAsync RegistrarBiometria { get; }

    /// <summary>
    /// The second argument of each command is its enablement check: Guardar needs an open form, and
    /// the client commands need a saved client.
    /// </summary>
    public ClientesViewModel(Servicios s) : base(s)
    {
        Nuevo = new(NuevoCliente);
        Guardar = new(GuardarCliente, () => Editando);
        // Setting Seleccionada to null skips Editar, and clearing Editando disables Guardar.
        Cancelar = new(() =>
        {
            Seleccionada = null;
            Editando = false;
        });
        // A client that is new or missing passes 0 as the Id.
        GenerarPin = new(() => Pin = Gym.GenerarPin(_cliente?.Id ?? 0));

        Cobrar = new(() =>
        {
            if (_cliente is not { Id: > 0 } || !PuedePagos) return;
            S.Shell.Pagos.Preseleccionar(_cliente.Id);
            S.Shell.IrA(S.Shell.Pagos);
        }, () => _cliente is { Id: > 0 });

        EnviarAviso = new(async _ =>
        {
            if (_cliente is not { Id: > 0 }) return;
            var e = Gym.EstadoDe(_cliente);
            // The client sheet sends the one payment notice, whatever the client's state.
            var r = await S.Avisos().EnviarAsync(e, TipoAviso.Pago);
            if (!r.Exito) Dialogo.Error(r.Detalle);
        }, _ => _cliente is { Id: > 0 });

        RegistrarBiometria = new(async _ =>
        {
            if (_cliente is not { Id: > 0 }) return;
            var biometrico = S.Biometrico(Config.MetodoAcceso);
            if (!biometrico.Disponible)
            {
                Dialogo.Info(biometrico.Nombre + ": no hay ningún dispositivo conectado.\n\nMientras tanto el cliente puede entrar con su PIN ("
                    + (_cliente.Pin ?? "sin PIN") + ").");
                return;
            }
            // Enrollment is cancelled after 30 seconds, and the token source is disposed when the
            // lambda ends.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var ok = await biometrico.EnrolarAsync(_cliente.Id, cts.Token);
            Dialogo.Info(ok ? "Registrado correctamente." : "No se pudo registrar. Inténtalo de nuevo.");
        }, _ => _cliente is { Id: > 0 });
    }

    /// <summary>
    /// _todas holds every row from the last Cargar, and _lista holds the subset that passes the
    /// current filter and search.
    /// </summary>
    private List<FilaCliente> _todas = [];
    private List<FilaCliente> _lista = [];
    public List<FilaCliente> Lista { get => _lista; private set => Set(ref _lista, value); }

    private string _busqueda = "";
    public string Busqueda
    {
        get => _busqueda;
        set { if (Set(ref _busqueda, value)) Filtrar(); }
    }

    private FiltroClientes _filtro;
    public FiltroClientes Filtro
    {
        get => _filtro;
        set { if (Set(ref _filtro, value)) Filtrar(); }
    }

    /// <summary>
    /// These counts always cover _todas, whatever the filter, and Cargar raises their notifications
    /// because _todas only changes there.
    /// </summary>
    public string ConteoTodos    => $"Todos  {_todas.Count}";
    public string ConteoAlDia    => $"Al día  {_todas.Count(f => f.EstadoPago == EstadoPago.AlDia)}";
    public string ConteoPorVencer => $"Por vencer  {_todas.Count(f => f.EstadoPago == EstadoPago.PorVencer)}";
    public string ConteoMorosos  => $"Morosos  {_todas.Count(f => f.EstadoPago == EstadoPago.Moroso)}";
    public string ConteoInactivos => $"Inactivos  {_todas.Count(f => f.EstadoPago == EstadoPago.Inactivo)}";
    public string ResumenLista => Lista.Count == 1 ? "1 cliente" : $"{Lista.Count} clientes";
    public bool ListaVacia => Lista.Count == 0;

    private FilaCliente? _seleccionada;
    public FilaCliente? Seleccionada
    {
        get => _seleccionada;
        // Editar only runs when the selection actually changes to a row, so reselecting the same
        // row does not reload the form.
        set { if (!Set(ref _seleccionada, value)) return; if (value is not null) Editar(value.Estado); }
    }

    private bool _editando;
    public bool Editando { get => _editando; private set => Set(ref _editando, value); }

    private Cliente? _cliente;
    /// <summary>
    /// An Id of 0 marks a client created by NuevoCliente that has not been saved yet.
    /// </summary>
    public bool EsNuevo => _cliente is { Id: 0 };

    public string TituloFormulario => EsNuevo ? "Nuevo cliente" : _cliente?.NombreCompleto ?? "";
    public string EstadoFormulario { get; private set; } = "";
    public EstadoPago EstadoPagoFormulario { get; private set; }

    /// <summary>
    /// These read Config on every get, so Cargar re-notifies them to pick up configuration changes.
    /// </summary>
    public bool UsaAcceso => Config.UsarControlAcceso;
    public bool UsaPin => UsaAcceso && Config.MetodoAcceso != MetodoAcceso.Cedula;
    public bool UsaBiometria => UsaAcceso && Config.MetodoAcceso is MetodoAcceso.Huella or MetodoAcceso.Facial;

    private bool _mostrarMas;
    /// <summary>
    /// TextoMas depends on MostrarMas, so it is notified with it.
    /// </summary>
    public bool MostrarMas { get => _mostrarMas; set { if (Set(ref _mostrarMas, value)) Avisar(nameof(TextoMas)); } }
    public string TextoMas => MostrarMas ? "Menos datos  ▴" : "Más datos (fecha, cuota especial, notas)  ▾";
    public string TextoBiometria => Config.MetodoAcceso == MetodoAcceso.Huella ? "Registrar huella" : "Registrar rostro";

    private string _nombre = "", _apellido = "", _cedula = "", _telefono = "", _pin = "",
                   _fecha = "", _cuota = "", _notas = "";
    private bool _activo = true;

    public string Nombre   { get => _nombre;   set => Set(ref _nombre, value); }
    public string Apellido { get => _apellido; set => Set(ref _apellido, value); }
    public string Cedula   { get => _cedula;   set => Set(ref _cedula, value); }
    public string Telefono { get => _telefono; set => Set(ref _telefono, value); }
    public string Pin      { get => _pin;      set => Set(ref _pin, value); }
    public string FechaInscripcion { get => _fecha; set => Set(ref _fecha, value); }
    public string CuotaEspecial    { get => _cuota; set => Set(ref _cuota, value); }
    public string Notas            { get => _notas; set => Set(ref _notas, value); }
    public bool Activo { get => _activo; set => Set(ref _activo, value); }

    public string PistaCuota => "General: " + Config.Moneda + Numero.Monto(Config.CuotaMensual);

    public override void Cargar()
    {
        var ahora = Gym.Ahora;
        _todas = [.. Gym.EstadosDeCuenta(true).Select(e => new FilaCliente(e, ahora))];
        // idSel is a nullable int, and the lifted comparison idSel > 0 is false when no client is
        // loaded.
        var idSel = _cliente?.Id;
        Filtrar();
        // The backing field is set directly so that the form is not reloaded through Editar. If
        // the client is not in the filtered list, the selection becomes null.
        if (idSel > 0) _seleccionada = Lista.FirstOrDefault(f => f.Cliente.Id == idSel);
        Avisar(nameof(Seleccionada));
        Avisar(nameof(ConteoTodos)); Avisar(nameof(ConteoAlDia));
        Avisar(nameof(ConteoPorVencer)); Avisar(nameof(ConteoMorosos)); Avisar(nameof(ConteoInactivos));
        Avisar(nameof(UsaBiometria)); Avisar(nameof(TextoBiometria)); Avisar(nameof(PistaCuota));
        Avisar(nameof(UsaAcceso)); Avisar(nameof(UsaPin));
    }

    public void Abrir(int clienteId)
    {
        // Search and filter are reset so that the client's row can appear in Lista. Each setter
        // also runs Filtrar.
        Busqueda = "";
        Filtro = FiltroClientes.Todos;
        Cargar();
        // Going through the property triggers Editar. If no row has the Id, the selection is null
        // and the form is left as it was.
        Seleccionada = Lista.FirstOrDefault(f => f.Cliente.Id == clienteId);
    }

    private void Filtrar()
    {
        var q = Busqueda.Trim();
        // The cédula is matched against the normalized query. A normalized query that comes out
        // empty is skipped, because Contains with an empty string matches every cédula.
        var qCed = GymStore.NormalizarCedula(q);
        IEnumerable<FilaCliente> items = _todas;
        items = Filtro switch
        {
            FiltroClientes.AlDia => items.Where(f => f.EstadoPago == EstadoPago.AlDia),
            FiltroClientes.PorVencer => items.Where(f => f.EstadoPago == EstadoPago.PorVencer),
            FiltroClientes.Morosos => items.Where(f => f.EstadoPago == EstadoPago.Moroso),
            FiltroClientes.Inactivos => items.Where(f => f.EstadoPago == EstadoPago.Inactivo),
            _ => items,
        };
        // The search applies after the state filter. With filter Morosos and a search of " ana ",
        // the trimmed "ana" matches overdue clients whose name contains "Ana" in any case.
        if (q.Length > 0)
            items = items.Where(f =>
                f.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || (qCed.Length > 0 && f.Cliente.Cedula.Contains(qCed, StringComparison.OrdinalIgnoreCase))
                || f.Cliente.Telefono.Contains(q, StringComparison.OrdinalIgnoreCase));

        Lista = [.. items];
        Avisar(nameof(ResumenLista)); Avisar(nameof(ListaVacia));
    }

    private void NuevoCliente()
    {
        // The selection is cleared through the field so that the setter does not call Editar on
        // the previous client.
        _seleccionada = null;
        Avisar(nameof(Seleccionada));
        _cliente = Gym.NuevoCliente();
        LlenarFormulario(null);
    }

    private void Editar(EstadoCuenta e)
    {
        // The client is reloaded from the store instead of using the row's copy, so the form edits
        // current data. If it was deleted in the meantime, the form keeps its previous contents
        // and the client they belong to, so Guardar still saves them.
        if (Gym.Store.ObtenerCliente(e.Cliente.Id) is not { } cliente) return;
        _cliente = cliente;
        LlenarFormulario(new FilaCliente(Gym.EstadoDe(_cliente), Gym.Ahora));
    }

    private void LlenarFormulario(FilaCliente? fila)
    {
        // Every caller sets _cliente first.
        var c = _cliente!;
        Nombre = c.Nombre; Apellido = c.Apellido;
        // New clients start with a blank cédula, and existing ones show it formatted.
        Cedula = c.Id == 0 ? "" : FilaCliente.FormatoCedula(c.Cedula);
        Telefono = c.Telefono; Pin = c.Pin ?? ""; Activo = c.Activo;
        Notas = c.Notas ?? "";
        // This is the first of the formats GuardarCliente accepts, so an unedited date parses
        // back.
        FechaInscripcion = c.FechaInscripcion.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        CuotaEspecial = c.CuotaPersonal is { } cp ? Numero.Monto(cp) : "";

        EstadoFormulario = fila is null
            ? (UsaPin ? "Solo nombre, apellido y cédula son obligatorios. El PIN se genera solo."
                      : "Solo nombre, apellido y cédula son obligatorios.")
            : (UsaAcceso ? fila.Detalle + " · " + fila.UltimaVisita : fila.Detalle);
        // New clients have no row, so they show PorVencer.
        EstadoPagoFormulario = fila?.EstadoPago ?? EstadoPago.PorVencer;

        // The extra section opens on its own when a special fee or notes are present.
        MostrarMas = c.CuotaPersonal is not null || !string.IsNullOrWhiteSpace(c.Notas);
        Editando = true;
        Avisar(nameof(EsNuevo)); Avisar(nameof(TituloFormulario));
        Avisar(nameof(EstadoFormulario)); Avisar(nameof(EstadoPagoFormulario));
    }

    private void GuardarCliente()
    {
        if (_cliente is null) return;
        // The three formats allow two-digit or one-digit day and month with slashes, or two digits
        // with dashes. Anything else stops the save with an error.
        if (!DateOnly.TryParseExact(FechaInscripcion.Trim(), ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var inscripcion))
        { Dialogo.Error("La fecha de inscripción debe tener el formato dd/mm/aaaa."); return; }

        decimal? cuotaPersonal = null;
        // A blank fee means no personal fee (null). Text that does not parse stops the save.
        if (!string.IsNullOrWhiteSpace(CuotaEspecial))
        {
            if (!Numero.TryMonto(CuotaEspecial, out var cp))
            { Dialogo.Error("La cuota especial no es un número válido."); return; }
            cuotaPersonal = cp;
        }

        var dato = new Cliente
        {
            Id = _cliente.Id,
            Nombre = Nombre, Apellido = Apellido, Cedula = Cedula, Telefono = Telefono,
            Pin = Pin, FechaInscripcion = inscripcion,
            Activo = Activo, CuotaPersonal = cuotaPersonal,
            Notas = string.IsNullOrWhiteSpace(Notas) ? null : Notas.Trim(),
            // El cobro arranca el día de la inscripción, pero nunca antes del mes en curso.
            // Si el cliente ya existía, la fecha no se mueve.
            CobrarDesde = _cliente.Id == 0
                ? (inscripcion < Periodo.De(Gym.Hoy).PrimerDia ? Periodo.De(Gym.Hoy).PrimerDia : inscripcion)
                : _cliente.CobrarDesde,
        };

        // Validation and duplicate errors are shown and leave the form open. Other exceptions
        // propagate.
        try { _cliente = Gym.GuardarCliente(dato); }
        catch (Exception ex) when (ex is ArgumentException or DatoDuplicadoException) { Dialogo.Error(ex.Message); return; }

        // _cliente is now the stored client returned by the save, so a new client gets its Id
        // here.
        var id = _cliente.Id;
        Cargar();
        // The row is selected through the field so the setter does not fire. Editar is then called
        // explicitly to refill the form from the store, even when the row is hidden by the filter.
        _seleccionada = Lista.FirstOrDefault(f => f.Cliente.Id == id);
        Avisar(nameof(Seleccionada));
        Editar(Gym.EstadoDe(_cliente));
    }
}
