using System.Collections.ObjectModel;
using System.Windows.Media;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Ventana principal: marca, menú lateral, barra superior y la página elegida.
/// Una sola ventana, sin saltos entre páginas.
/// </summary>
public sealed class ShellViewModel : Observable
{
    private readonly Servicios _s;
    private PaginaVm? _actual;
    private bool _modoKiosco;
    private Sesion? _sesion;
    private InfoLicencia? _licencia;
    private bool _licenciaRenovada;   // se renueva una sola vez al entrar
    private bool _menuExpandido = true;

    public ShellViewModel(Servicios s)
    {
        _s = s;
        // Registered before the pages are built, so each page view model can reach the shell
        // through the shared services.
        s.Shell = this;

        Panel = new DashboardViewModel(s);
        Clientes = new ClientesViewModel(s);
        Pagos = new PagosViewModel(s);
        Membresias = new MembresiasViewModel(s);
        Tienda = new TiendaViewModel(s);
        Clases = new ClasesViewModel(s);
        Acceso = new AccesoViewModel(s);
        Avisos = new AvisosViewModel(s);
        Configuracion = new ConfiguracionViewModel(s);
        Usuarios = new UsuariosViewModel(s);
        Licencia = new LicenciaViewModel(s);
        Paginas = new ObservableCollection<PaginaVm>();

        // Lo primero que ve: pedir la contraseña. Mientras no hay sesión, el menú está vacío.
        Login = new LoginViewModel(s);
        // El nombre del gym tiene que estar antes que el login, que lo muestra.
        RefrescarGimnasio();

        CerrarSesion = new Comando(Salir);

        // Salir del kiosco cierra la sesión.
        SalirKiosco = new Comando(() => { if (ModoKiosco) Salir(); });

        AlternarMenu = new Comando(() => MenuExpandido = !MenuExpandido);
        AbrirAcceso = new Comando(() => IrA(Acceso), () => PuedeAcceso);
        IrLicencia = new Comando(() => IrA(Licencia), () => Sesion?.EsSuper == true);
    }

    public Comando AlternarMenu { get; }
    public Comando AbrirAcceso { get; }
    public Comando CerrarSesion { get; }
    public Comando IrLicencia { get; }

    /// <summary>Pantalla de entrada y membretes: se muestran sin sesión.</summary>
    public LoginViewModel Login { get; }

    /// <summary>La sesión actual. Nunca null mientras se usa la app: sin sesión solo se ve el login.</summary>
    public Sesion? Sesion
    {
        get => _sesion;
        // HaySesion is derived from the session, so it must be notified with every change to it.
        private set { Set(ref _sesion, value); Avisar(nameof(HaySesion)); }
    }

    public bool HaySesion => _sesion is not null;
    public bool EsSuper => _sesion?.EsSuper == true;

    public bool Puede(Permiso p) => _sesion?.Puede(p) == true;

    /// <summary>El lector solo se muestra si el usuario puede usarlo Y el gym lo usa.</summary>
    public bool PuedeAcceso => Puede(Permiso.Acceso) && UsaAcceso;

    public string NombreUsuario => _sesion?.Nombre ?? "";
    public string InicialesUsuario => _sesion is null ? "" : Imagenes.Iniciales(_sesion.Nombre);
    public string RolUsuario => _sesion is null ? ""
        : _sesion.EsSuper ? "Administrador del sistema" : $"Usuario {_sesion.Usuario}";

    /// <summary>Aviso de licencia para la barra superior: vacío si todo está en regla.</summary>
    public string AvisoLicencia => _licencia is { HayAviso: true } l ? l.Mensaje : "";
    public bool LicenciaUrgente => _licencia?.Estado is EstadoLicencia.SinActivar or EstadoLicencia.Vencida
        or EstadoLicencia.Gracia or EstadoLicencia.RelojAtrasado;

    /// <summary>Arma la app ya con la sesión: menú de sus permisos y primera página.</summary>
    public void Iniciar(Sesion sesion)
    {
        Sesion = sesion;
        _s.Seguridad.RegistrarFechaVista();
        ArmarPaginas();
        RefrescarLicencia();

        // La licencia se renueva en segundo plano, solo la primera vez que se entra.
        if (!_licenciaRenovada)
        {
            _licenciaRenovada = true;
            // Not awaited: the call is started and sign-in continues without waiting for it.
            Licencia.RenovarEnSegundoPlanoAsync();
        }

        // Every page is notified, not just those in Paginas, because a page the user cannot open
        // may still be bound somewhere.
        foreach (var p in new PaginaVm[] { Panel, Clientes, Pagos, Membresias, Tienda,
            Clases, Acceso, Avisos, Configuracion, Usuarios, Licencia })
            p.AvisarPermisos();
        foreach (var prop in new[] { nameof(EsSuper), nameof(NombreUsuario), nameof(InicialesUsuario),
            nameof(RolUsuario), nameof(PuedeAcceso) })
            Avisar(prop);

        // Licencia que no permite entrar: los super van directo a licencia para renovar.
        Actual = sesion.EsSuper && _licencia?.PermiteEntrar == false
            ? Licencia
            : Paginas.FirstOrDefault();
    }

    private void Salir()
    {
        // The page is left and cleared directly, since the Actual setter ignores null.
        _actual?.Salir();
        _actual = null;
        ModoKiosco = false;
        Avisar(nameof(Actual));
        // Emptying the menu before dropping the session means the next ArmarPaginas never matches
        // the old list, so the menu is always rebuilt for the next user.
        Paginas.Clear();
        Sesion = null;
        _licencia = null;
        Avisar(nameof(AvisoLicencia));
        Login.Reiniciar();
    }

    /// <summary>Relee el estado de la licencia (por si se actualizó mientras tanto).</summary>
    public void RefrescarLicencia()
    {
        _licencia = _s.Seguridad.Licencia();
        Avisar(nameof(AvisoLicencia));
        Avisar(nameof(LicenciaUrgente));
    }

    private void ArmarPaginas()
    {
        // The order here is the menu order, and the first entry becomes the landing page in
        // Iniciar.
        var paginas = new List<PaginaVm>();
        if (Puede(Permiso.Panel))        paginas.Add(Panel);
        if (Puede(Permiso.Clientes))     paginas.Add(Clientes);
        if (Puede(Permiso.Pagos))        paginas.Add(Pagos);
        // Memberships and classes are gated by Clientes, and the store by Pagos; they have
        // no permissions of their own.
        if (Puede(Permiso.Clientes))     paginas.Add(Membresias);
        if (Puede(Permiso.Pagos))        paginas.Add(Tienda);
        if (Puede(Permiso.Clientes))     paginas.Add(Clases);
        // Needs both the permission and the gym setting, so turning off access control hides this
        // page even for users allowed to use it.
        if (PuedeAcceso)                    paginas.Add(Acceso);
        if (Puede(Permiso.Avisos))  paginas.Add(Avisos);
        if (Puede(Permiso.Configuracion))      paginas.Add(Configuracion);
        if (EsSuper)                        paginas.Add(Usuarios);
        if (EsSuper)                        paginas.Add(Licencia);

        // Rearmar no reinicia las páginas ya vistas si los permisos no cambiaron:
        // re-entrar con la misma sesión (por ejemplo al recuperar la licencia) no
        // debe mover al usuario ni recargar sus listas.
        if (paginas.SequenceEqual(Paginas)) return;

        // Kept before clearing so the code can tell whether the open page survived the new
        // permissions.
        var actual = _actual;
        Paginas.Clear();
        foreach (var p in paginas) Paginas.Add(p);
        // An open page that is still allowed stays open and is not reloaded. Only a page that is
        // no longer allowed is replaced, by the first one in the menu.
        if (actual is not null && !Paginas.Contains(actual))
            Actual = Paginas.FirstOrDefault();
        else
            Avisar(nameof(Actual));
    }

    // ---------- Apariencia ----------

    public bool MenuExpandido { get => _menuExpandido; set => Set(ref _menuExpandido, value); }

    /// <summary>Fecha de hoy, para la barra superior.</summary>
    public string Fecha
    {
        get
        {
            var t = _s.Gym.Ahora.ToString("dddd, d 'de' MMMM 'de' yyyy", Servicios.Es);
            // The long format gives the weekday in lowercase under the Spanish culture, so only
            // the first letter is raised. The text is never empty because the format always writes
            // a weekday name.
            return char.ToUpper(t[0], Servicios.Es) + t[1..];
        }
    }

    public DashboardViewModel Panel { get; }
    public ClientesViewModel Clientes { get; }
    public PagosViewModel Pagos { get; }
    public MembresiasViewModel Membresias { get; }
    public TiendaViewModel Tienda { get; }
    public ClasesViewModel Clases { get; }
    public AccesoViewModel Acceso { get; }
    public AvisosViewModel Avisos { get; }
    public ConfiguracionViewModel Configuracion { get; }
    public UsuariosViewModel Usuarios { get; }
    public LicenciaViewModel Licencia { get; }

    /// <summary>Páginas del menú que la sesión puede abrir.</summary>
    public ObservableCollection<PaginaVm> Paginas { get; }

    // ---------- Gimnasio (nombre, logo, mensaje) ----------

    /// <summary>Sale del modo kiosco cerrando la sesión.</summary>
    public Comando SalirKiosco { get; }

    public string NombreGym => _s.Gym.Config.NombreGym.ToUpper(Servicios.Es);
    public string InicialesGym => Imagenes.Iniciales(_s.Gym.Config.NombreGym);
    public ImageSource? Logo { get; private set; }
    public bool HayLogo => Logo is not null;
    public bool UsaAcceso => _s.Gym.Config.UsarControlAcceso;

    public void RefrescarGimnasio()
    {
        Logo = Imagenes.Cargar(_s.RutaLogo(_s.Gym.Config.Logo), 256);
        // The menu is rebuilt only with a session; before sign-in only the name, logo and welcome
        // text matter.
        if (HaySesion)
        {
            ArmarPaginas();   // el lector puede aparecer o desaparecer con este cambio
            foreach (var p in Paginas) p.AvisarPermisos();
        }
        Avisar(nameof(NombreGym)); Avisar(nameof(InicialesGym));
        Avisar(nameof(Logo)); Avisar(nameof(HayLogo));
        Avisar(nameof(UsaAcceso)); Avisar(nameof(PuedeAcceso));
        Avisar(nameof(BienvenidaGym));
    }

    public string BienvenidaGym => _s.Gym.Config.MensajeBienvenida;

    /// <summary>Página que se muestra ahora mismo.</summary>
    public PaginaVm? Actual
    {
        get => _actual;
        set
        {
            // Null is ignored and re-selecting the open page does nothing. IrA reloads the open
            // page explicitly.
            if (value is null || ReferenceEquals(value, _actual)) return;
            _actual?.Salir();
            _actual = value;
            Avisar(nameof(Actual));
            // The date is re-notified on every navigation so the top bar moves to the next day
            // without a restart.
            Avisar(nameof(Fecha));
            value.Cargar();
        }
    }

    // ---------- Modo kiosco ----------

    public bool ModoKiosco { get => _modoKiosco; set => Set(ref _modoKiosco, value); }

    /// <summary>Cambia a otra página, si el usuario tiene permiso para verla.</summary>
    public bool IrA(PaginaVm pagina)
    {
        // Paginas holds only what the session may open, so it also serves as the permission check.
        if (!Paginas.Contains(pagina))
        {
            Dialogo.Info($"Tu usuario no tiene permiso para entrar a {pagina.Titulo}.");
            return false;
        }
        // Choosing the open page again forces a reload, which the Actual setter would skip.
        if (ReferenceEquals(pagina, _actual)) { pagina.Cargar(); return true; }
        Actual = pagina;
        return true;
    }
}
