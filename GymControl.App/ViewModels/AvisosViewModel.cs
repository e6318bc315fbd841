/*
 * Builds lists of members with overdue payments and of absent members, plus a history of sent
 * notices, and sends WhatsApp notices from them. Cargar fills every list and discards any open
 * queue. In link mode a bulk send becomes a queue the user steps through with Siguiente, one chat
 * per step, tracked by _cola, _colaTotal and Progreso. In API mode it confirms once, then sends in
 * sequence and counts successes and failures.
 */
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

public sealed class AvisosViewModel : PaginaVm
{
    private PestanaAvisos _pestana = PestanaAvisos.Pagos;
    private FilaAviso? _seleccionada;
    private Queue<FilaAviso>? _cola;
    private int _colaTotal;

    private List<FilaAviso> _pagos = [];
    private List<FilaAviso> _ausentes = [];
    private List<FilaHistorial> _historial = [];

    public AvisosViewModel(Servicios s) : base(s)
    {
        // Errors go to a dialog here, and the command is enabled only for rows that have a phone.
        Enviar = new ComandoAsync(async p => { if (p is FilaAviso f) await EnviarUno(f, mostrarError: true); },
            p => p is FilaAviso f && f.TieneTelefono);
        EnviarTodos = new ComandoAsync(_ => EnviarATodos(), _ => Pendientes.Count > 0);
        Siguiente = new ComandoAsync(_ => AbrirSiguiente(), _ => _cola is { Count: > 0 });
        // Dropping the queue turns EnCola false, and both notices make the next-chat button hide.
        CancelarCola = new Comando(() => { _cola = null; Progreso = ""; Avisar(nameof(EnCola)); Avisar(nameof(TextoSiguiente)); });
        IrConfiguracion = new Comando(() => S.Shell.IrA(S.Shell.Configuracion));
    }

    public override string Titulo => "Avisos";
    public override string Icono => "\uE8BD";

    public ComandoAsync Enviar { get; }
    public ComandoAsync EnviarTodos { get; }
    public ComandoAsync Siguiente { get; }
    public Comando CancelarCola { get; }
    public Comando IrConfiguracion { get; }

    /// <summary>
    /// Set returns false for the same tab, so nothing below runs then. Otherwise the first row of
    /// the new list is selected and every tab-dependent property is refreshed.
    /// </summary>
    public PestanaAvisos Pestana { get => _pestana; set { if (!Set(ref _pestana, value)) return; Seleccionada = Lista.FirstOrDefault(); Avisar(nameof(Lista)); Avisar(nameof(EsHistorial)); Avisar(nameof(TextoTodos)); Avisar(nameof(ListaVacia)); Avisar(nameof(TextoVacio)); } }
    /// <summary>
    /// The history tab yields a new empty list, so Pendientes is empty there and EnviarTodos stays
    /// disabled.
    /// </summary>
    public List<FilaAviso> Lista => Pestana == PestanaAvisos.Ausentes ? _ausentes : Pestana == PestanaAvisos.Pagos ? _pagos : [];
    public List<FilaHistorial> Historial { get => _historial; private set => Set(ref _historial, value); }
    public bool EsHistorial => Pestana == PestanaAvisos.Historial;
    public bool ListaVacia => !EsHistorial && Lista.Count == 0;

    public string TextoVacio => Pestana != PestanaAvisos.Pagos
        ? $"Todos han venido en los últimos {Config.DiasAusencia} días."
        : "Nadie tiene pagos atrasados. 🎉";

    public string PestanaPagos => $"Pagos pendientes  {_pagos.Count}";
    public string PestanaAusentes => $"Ausentes  {_ausentes.Count}";

    public FilaAviso? Seleccionada { get => _seleccionada; set => Set(ref _seleccionada, value); }

    /// <summary>
    /// Recomputed on every read from the current tab, so EnviarATodos works from one snapshot.
    /// </summary>
    private List<FilaAviso> Pendientes => Lista.Where(f => f.TieneTelefono && !f.AvisadoReciente).ToList();
    public string TextoTodos => $"Enviar a todos ({Pendientes.Count})";
    public string Modo => Config.ModoWhatsApp != ModoWhatsApp.Enlace
        ? "Modo automático: los mensajes salen solos por la API de WhatsApp Business."
        : "Modo enlace: se abre WhatsApp con el mensaje escrito; solo pulsas Enviar en cada chat.";

    public bool EnCola => _cola != null;
    /// <summary>
    /// With 5 queued and 3 still waiting, this reads 5 - 3 + 1 = 3, giving "3 de 5".
    /// </summary>
    public string TextoSiguiente => _cola == null ? "" : $"Abrir siguiente ({_colaTotal - _cola.Count + 1} de {_colaTotal})";

    private string _progreso = "";
    public string Progreso { get => _progreso; private set => Set(ref _progreso, value); }
    public bool UsaAcceso => Config.UsarControlAcceso;

    public override void Cargar()
    {
        // When access control is off, a view left on the absences tab is moved to payments.
        if (!UsaAcceso && Pestana == PestanaAvisos.Ausentes) Pestana = PestanaAvisos.Pagos;

        var ahora = Gym.Ahora;
        var avisos = Gym.Store.UltimosAvisos();
        var estados = Gym.EstadosDeCuenta(false);

        // Last notice date for a client and notice type, or null if none is recorded.
        DateTime? UltimoAviso(int id, TipoAviso t) => avisos.TryGetValue((id, t), out var fecha) ? fecha : null;

        // Largest debt first, with ties broken by name.
        _pagos = estados.Where(e => e.Estado == EstadoPago.Moroso)
            .OrderByDescending(e => e.MontoAdeudado).ThenBy(e => e.Cliente.Nombre)
            .Select(e => new FilaAviso(e, TipoAviso.Pago, Config, ahora, UltimoAviso(e.Cliente.Id, TipoAviso.Pago))).ToList();
        // Oldest last visit first, and a member with no recorded visit maps to DateTime.MinValue
        // and comes before any member who has one.
        _ausentes = estados.Where(Gym.EstaAusente).OrderBy(e => e.UltimaVisita ?? DateTime.MinValue)
            .Select(e => new FilaAviso(e, TipoAviso.Asistencia, Config, ahora, UltimoAviso(e.Cliente.Id, TipoAviso.Asistencia))).ToList();

        Historial = Gym.Store.AvisosRecientes(200).Select(h => new FilaHistorial(h.Aviso.FechaHora.ToString("dd/MM HH:mm"),
            h.Socio, h.Aviso.Tipo == TipoAviso.Pago ? "Pago" : "Asistencia", h.Aviso.Canal == ModoWhatsApp.Enlace ? "Enlace" : "API",
            h.Aviso.Detalle ?? "", h.Aviso.Exito, h.Aviso.Mensaje)).ToList();

        _cola = null;
        Progreso = "";
        Seleccionada = Lista.FirstOrDefault();
        // An empty property name raises a change notice for the whole view model, covering the tab
        // counters and lists replaced above without their own notices.
        Avisar(string.Empty);
    }

    /// <summary>
    /// Selects the row and sends through the notice service. On success it marks the row notified
    /// at the current time, which can drop it from Pendientes, so TextoTodos is refreshed after
    /// either outcome.
    /// </summary>
    private async Task<bool> EnviarUno(FilaAviso f, bool mostrarError)
    {
        Seleccionada = f;
        var r = await S.Avisos().EnviarAsync(f.Estado, f.Tipo);
        if (r.Exito) f.MarcarAvisado(Gym.Ahora);
        else if (mostrarError) Dialogo.Error(r.Detalle!);
        Avisar(nameof(TextoTodos));
        return r.Exito;
    }

    private async Task EnviarATodos()
    {
        var lista = Pendientes;
        if (lista.Count == 0) return;

        // The first chat opens at once, and the rest wait for Siguiente.
        if (Config.ModoWhatsApp == ModoWhatsApp.Enlace)
        {
            _cola = new Queue<FilaAviso>(lista);
            _colaTotal = lista.Count;
            await AbrirSiguiente();
            return;
        }
        // Only API mode asks for confirmation, since messages there go out with no further user
        // action.
        if (!Dialogo.Confirmar($"Se enviarán {lista.Count} mensajes por WhatsApp. ¿Continuar?")) return;

        int ok = 0, mal = 0; string? ultimoError = null;
        foreach (var f in lista)
        {
            // After 2 sent and 1 failed, this shows "Enviando 4 de N".
            Progreso = $"Enviando {ok + mal + 1} de {lista.Count}…";
            if (await EnviarUno(f, mostrarError: false)) ok++;
            else { mal++; ultimoError = Gym.Store.AvisosRecientes(1).FirstOrDefault().Aviso?.Detalle; }
        }
        Progreso = mal == 0 ? $"{ok} mensajes enviados." : $"{ok} enviados, {mal} con error. Último error: {ultimoError}";
        // History is rebuilt with the same projection as Cargar, so the new notices appear.
        Historial = Gym.Store.AvisosRecientes(200).Select(h => new FilaHistorial(h.Aviso.FechaHora.ToString("dd/MM HH:mm"), h.Socio,
            h.Aviso.Tipo == TipoAviso.Pago ? "Pago" : "Asistencia", h.Aviso.Canal == ModoWhatsApp.Enlace ? "Enlace" : "API",
            h.Aviso.Detalle ?? "", h.Aviso.Exito, h.Aviso.Mensaje)).ToList();
    }

    private async Task AbrirSiguiente()
    {
        if (_cola is not { Count: > 0 }) return;
        var f = _cola.Dequeue();
        Progreso = "Abriendo el chat de " + f.Nombre + ": revisa el mensaje y pulsa Enviar en WhatsApp.";
        await EnviarUno(f, mostrarError: true);
        // After the last chat the queue is cleared so EnCola turns false and the next button
        // disappears. A queue cancelled or discarded during the send is already null.
        if (_cola is { Count: 0 }) { _cola = null; Progreso = $"Listo: se abrieron los {_colaTotal} chats."; }
        Avisar(nameof(EnCola)); Avisar(nameof(TextoSiguiente));
    }
}
