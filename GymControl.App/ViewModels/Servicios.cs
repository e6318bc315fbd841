using System.IO;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Las piezas del servicio que usan las páginas (inyección de
/// dependencias a mano, sin librería: la app es chica). La capa de
/// Windows crea el enviador real y las páginas piden avisos sin conocerlo.
/// </summary>
public sealed class Servicios
{
    /// <summary>El servicio del gimnasio (clientes, pagos, config, etc.).</summary>
    public GymService Gym { get; }

    public SeguridadService Seguridad { get; }

    /// <summary>La capa de Windows pone aquí cómo crear el enviador real;
    /// sin él los avisos no se pueden armar.</summary>
    private readonly Func<Configuracion, IEnviadorWhatsApp> crearEnviador;

    public Servicios(GymService gym, SeguridadService seguridad, Func<Configuracion, IEnviadorWhatsApp> crearEnviador,
        Func<MetodoAcceso, IIdentificadorBiometrico> biometrico)
    {
        this.crearEnviador = crearEnviador;
        this.biometrico = biometrico;
        Gym = gym;
        Seguridad = seguridad;
    }

    /// <summary>
    /// A new AvisoService and sender are built on each call, so configuration changes made since
    /// the last call are picked up.
    /// </summary>
    public AvisoService Avisos() => new(Gym, crearEnviador(Gym.Config));

    /// <summary>Reconocedor de huellas o caras para el método de acceso
    /// que se pide.</summary>
    public IIdentificadorBiometrico Biometrico(MetodoAcceso metodo) => biometrico(metodo);    

    private readonly Func<MetodoAcceso, IIdentificadorBiometrico> biometrico;

    /// <summary>La cáscara de la app; se pone aquí al crearse.</summary>
    public ShellViewModel Shell { get; set; } = null!;

    /// <summary>Carpeta del archivo de datos: ahí está, entre otras
    /// cosas, el logo del gimnasio.</summary>
    public string CarpetaDatos => Path.GetDirectoryName(Path.GetFullPath(Gym.Store.RutaArchivo))!;

    public string? RutaLogo(string logo)
        => string.IsNullOrWhiteSpace(logo) ? null : Path.Combine(CarpetaDatos, logo);
    
    
    /// <summary>Cultura para el formato de las fechas.</summary>
    public static readonly System.Globalization.CultureInfo Es =
        System.Globalization.CultureInfo.GetCultureInfo("es-VE");
}

/// <summary>
/// Una pestaña del menú lateral.
/// </summary>
public abstract class PaginaVm : GymControl.App.Infra.Observable
{
    /// <summary>Nombre de la pestaña en el menú lateral.</summary>
    public abstract string Titulo { get; }

    /// <summary>Icono de la pestaña en el menú lateral.</summary>
    public abstract string Icono { get; }

    /// <summary>Carga los datos de la página.</summary>
    public abstract void Cargar();

    protected PaginaVm(Servicios s) => S = s;

    /// <summary>Acceso a los servicios</summary>
    protected Servicios S { get; }

    /// <summary>El servicio del gimnasio.</summary>
    protected GymService Gym => S.Gym;

    /// <summary>Acceso a la configuración</summary>
    protected Configuracion Config => S.Gym.Config;

    /// <summary>Se llama al salir de esta página.</summary>
    public virtual void Salir() { }
    
    public bool PuedeClientes => S.Shell.Puede(Permiso.Clientes);

    public bool PuedePagos => S.Shell.Puede(Permiso.Pagos);

    /// <summary>Permiso de uso. El control en sí sigue apagado por
    /// configuración (<see cref="Configuracion.UsarControlAcceso"/>), que
    /// es la que decide si hay control de entrada de todo.</summary>
    public bool PuedeAcceso => S.Shell.Puede(Permiso.Acceso) && Config.UsarControlAcceso;

    public bool PuedeAvisos => S.Shell.Puede(Permiso.Avisos);

    public bool PuedeConfiguracion => S.Shell.Puede(Permiso.Configuracion);

    public bool PuedeAnular => S.Shell.Puede(Permiso.AnularPagos);

    /// <summary>Vuelve a avisar de los permisos de arriba (cuando cambia
    /// con quién se ha entrado).</summary>
    public void AvisarPermisos()
    {
        foreach (string prop in new[] { nameof(PuedeClientes), nameof(PuedePagos),
            nameof(PuedeAcceso), nameof(PuedeAvisos), nameof(PuedeConfiguracion), nameof(PuedeAnular) })
            Avisar(prop);
    }
}
