using System.Windows.Controls;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Pantalla «Usuarios»: todo el personal que usa la app. Cada uno
/// entra con su propio usuario y contraseña, y lo que puede hacer se
/// elige con casillas; así es más difícil que alguien haga algo
/// que no debe.
///
/// Solo el superusuario llega aquí. La contraseña no se muestra nunca:
/// se escribe y se le dice a la persona.
/// </summary>
public sealed class UsuariosViewModel : PaginaVm
{
    private FilaUsuario? seleccionado;
    private bool editando;
    private int id;
    private List<FilaUsuario> filas = [];
    private string nombreUsuario = "";
    private string nombre = "";
    private string guardado = "";
    private bool activo = true;
    private Permiso permisos = Permiso.Panel;

    public string Clave { get; set; } = "";

    public UsuariosViewModel(Servicios s) : base(s)
    {
        Nuevo = new Comando(() => Abrir(null));
        Cancelar = new Comando(() => { Editando = false; Seleccionado = null; });
        Guardar = new Comando(HacerGuardar);
        // Marca de una vez las casillas de un puesto.
        Plantilla = new Comando(p => Permisos = (p as string) switch
        {
            "panel" => Permiso.Panel,
            "recepcion" => Permiso.RecepcionBasica,
            _ => Permiso.Todos,
        });
    }

    public override string Titulo => "Usuarios";
    public override string Icono => "\uE77B";

    public Comando Nuevo { get; }
    public Comando Cancelar { get; }
    public Comando Guardar { get; }
    public Comando Plantilla { get; }

    /// <summary>Para que la cáscara limpie las casillas de la
    /// contraseña: <see cref="Clave"/> es de texto corriente y, sin
    /// esto, el siguiente usuario abriría con la anterior escrita.</summary>
    public event Action? LimpiarClave;

    public List<FilaUsuario> Filas
    {
        get => filas;
        private set { Set(ref filas, value); Avisar(nameof(SinUsuarios)); Avisar(nameof(Resumen)); }
    }

    public bool SinUsuarios => filas.Count == 0;

    public string Resumen => filas.Count switch
    {
        0 => "Todavía no hay usuarios. Crea uno para cada persona que use la app.",
        1 => "1 usuario, además del superusuario.",
        _ => $"{filas.Count} usuarios, además del superusuario.",
    };

    public FilaUsuario? Seleccionado
    {
        get => seleccionado;
        set
        {
            // Abrir runs only when the selection really changes to a row, so clearing it to null
            // leaves the form as it is.
            if (Set(ref seleccionado, value) && value is not null)
                Abrir(value.Usuario);
        }
    }

    public bool Editando
    {
        get => editando;
        private set => Set(ref editando, value);
    }

    public bool EsNuevo => id == 0;

    public string TituloFormulario => EsNuevo ? "Nuevo usuario" : "Editar a " + nombre;

    // El enunciado depende de si se está creando: al crear se le da una
    // contraseña, al editar solo se usa si la persona la olvidó.
    public string EtiquetaClave => EsNuevo ? "Contraseña" : "Nueva contraseña (opcional)";

    public string PistaClave => EsNuevo
        ? "Mínimo 6 caracteres. Dísela a la persona; luego podrá cambiarla."
        : "Déjala vacía para no cambiarla. Úsala si la persona olvidó la suya.";

    public string NombreUsuario
    {
        get => nombreUsuario;
        set => Set(ref nombreUsuario, value);
    }

    public string Nombre
    {
        get => nombre;
        set => Set(ref nombre, value);
    }

    public bool Activo
    {
        get => activo;
        set => Set(ref activo, value);
    }

    public string Guardado
    {
        get => guardado;
        private set => Set(ref guardado, value);
    }

    // ------- Permisos (las casillas) -------

    private Permiso Permisos
    {
        get => permisos;
        set
        {
            // The field is written directly and all seven checkbox properties are notified
            // together, because one change can flip more than one box (pagos and anular).
            permisos = value;
            foreach (string prop in new[]
            { nameof(VePanel), nameof(VeClientes), nameof(VePagos), nameof(VeAnular),
              nameof(VeAcceso), nameof(VeAvisos), nameof(VeConfiguracion) })
                Avisar(prop);
        }
    }

    /// <summary>
    /// True only when every bit of p is set, so a combined flag such as Pagos | AnularPagos
    /// needs both bits.
    /// </summary>
    private bool Tiene(Permiso p) => (permisos & p) == p;

    private void Poner(Permiso p, bool si) => Permisos = si ? permisos | p : permisos & ~p;

    public bool VePanel { get => Tiene(Permiso.Panel); set => Poner(Permiso.Panel, value); }

    public bool VeClientes { get => Tiene(Permiso.Clientes); set => Poner(Permiso.Clientes, value); }

    /// <remarks>Quitar los pagos quita también el permiso de anular.</remarks>
    public bool VePagos
    {
        get => Tiene(Permiso.Pagos);
        // Unticking passes Pagos | AnularPagos to Poner, so losing payments also drops
        // cancelling; ticking adds only Pagos and leaves any existing cancel right as it was.
        set => Poner(value ? Permiso.Pagos : Permiso.Pagos | Permiso.AnularPagos, value);
    }

    /// <remarks>Para poder anular hace falta poder ver los pagos.</remarks>
    public bool VeAnular
    {
        get => Tiene(Permiso.AnularPagos);
        // Ticking cancel also sets Pagos, so AnularPagos is never held without Pagos from
        // this form; unticking clears only AnularPagos.
        set => Poner(value ? Permiso.Pagos | Permiso.AnularPagos : Permiso.AnularPagos, value);
    }

    public bool VeAcceso { get => Tiene(Permiso.Acceso); set => Poner(Permiso.Acceso, value); }

    public bool VeAvisos { get => Tiene(Permiso.Avisos); set => Poner(Permiso.Avisos, value); }

    public bool VeConfiguracion { get => Tiene(Permiso.Configuracion); set => Poner(Permiso.Configuracion, value); }

    /// <summary>Qué puede hacer, para la lista.</summary>
    public static string Describir(Permiso p)
    {
        if ((p & Permiso.Todos) == Permiso.Todos)
            return "Todo";
        var partes = new List<string>();
        if (p.HasFlag(Permiso.Panel)) partes.Add("Panel");
        if (p.HasFlag(Permiso.Clientes)) partes.Add("Clientes");
        if (p.HasFlag(Permiso.Pagos)) partes.Add(p.HasFlag(Permiso.AnularPagos) ? "Pagos (puede anular)" : "Pagos");
        if (p.HasFlag(Permiso.Acceso)) partes.Add("Acceso");
        if (p.HasFlag(Permiso.Avisos)) partes.Add("Avisos");
        if (p.HasFlag(Permiso.Configuracion)) partes.Add("Configuración");
        // An empty set, including Permiso with value zero, shows "Nada" rather than an empty
        // string.
        return partes.Count == 0 ? "Nada" : string.Join(", ", partes);
    }

    public override void Cargar()
    {
        // Aquí solo entra el superusuario.
        if (!S.Shell.EsSuper)
            return;
        // Guarda cuál estaba señalado y lo vuelve a marcar en las filas
        // nuevas.
        long? sel = seleccionado?.Usuario.Id;
        Filas = [.. S.Seguridad.Usuarios(S.Shell.Sesion).Select(u => new FilaUsuario(u, Gym.Ahora))];
        // The field is set directly so the setter does not call Abrir and overwrite a form in
        // progress; if the selected user is no longer in the list, the selection becomes null.
        seleccionado = sel is null ? null : Filas.FirstOrDefault(f => f.Usuario.Id == sel);
        Avisar(nameof(Seleccionado));
    }

    public override void Salir()
    {
        // Clave is cleared and LimpiarClave raised on leaving so a typed password does not remain
        // in memory or in the view.
        Editando = false;
        seleccionado = null;
        Clave = "";
        LimpiarClave?.Invoke();
    }

    // ------- Formulario -------

    private void Abrir(Usuario? u)
    {
        id = u?.Id ?? 0;
        NombreUsuario = u?.NombreUsuario ?? "";
        Nombre = u?.Nombre ?? "";
        Activo = u?.Activo ?? true;
        Permisos = u?.Permisos ?? Permiso.Panel;
        // La clave nunca vuelve a la pantalla.
        Clave = "";
        LimpiarClave?.Invoke();
        Guardado = "";
        // Only a new form clears the highlight; when opening an existing user, the Seleccionado
        // setter has already set it.
        if (u is null && seleccionado is not null)
        {
            seleccionado = null; // fuera la marca de la ficha anterior
            Avisar(nameof(Seleccionado));
        }
        Editando = true;
        // These texts all depend on id, which Abrir has just set, so they are notified together
        // here.
        foreach (string prop in new[] { nameof(EsNuevo), nameof(TituloFormulario),
            nameof(EtiquetaClave), nameof(PistaClave) })
            Avisar(prop);
    }

    /// <remarks>Crea o cambia según <see cref="EsNuevo"/>, y la
    /// contraseña solo se cambia si se escribió una nueva.</remarks>
    private void HacerGuardar()
    {
        Sesion sesion = S.Shell.Sesion;
        try
        {
            Usuario u;
            if (EsNuevo)
                u = S.Seguridad.CrearUsuario(sesion, NombreUsuario, Nombre, Clave, permisos);
            else
            {
                u = S.Seguridad.ActualizarUsuario(sesion, id, Nombre, permisos, Activo);
                // An empty field means keep the current password; any non-empty text replaces it,
                // and length rules are left to the service.
                if (Clave.Length > 0)
                    S.Seguridad.CambiarClave(sesion, id, Clave);
            }
            bool fueNuevo = EsNuevo;
            // EsNuevo is captured first because Abrir(u) below sets id from the saved user, after
            // which EsNuevo reads false even for a user just created.
            Cargar();
            // Se queda la ficha abierta con lo que se acaba de guardar.
            Abrir(u);
            // The field is assigned after Cargar, since Cargar re-selects by the old selection,
            // which is null when a new user is created.
            seleccionado = Filas.FirstOrDefault(f => f.Usuario.Id == u.Id);
            Avisar(nameof(Seleccionado));
            Guardado = fueNuevo ? $"Listo: «{u.NombreUsuario}» ya puede entrar." : "Cambios guardados.";
        }
        catch (Exception ex) when (ex is ArgumentException or DatoDuplicadoException or UnauthorizedAccessException)
        {
            Dialogo.Error(ex.Message);
        }
    }
}
