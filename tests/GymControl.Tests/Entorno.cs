/*
 * Wires a GymStore on a database in a unique temp folder to a GymService and a SeguridadService.
 * Both services read time from the settable Ahora property, and the superuser is logged in at
 * construction. Tests move Ahora between calls to simulate time passing, and use the helpers to
 * add a client, add a logged-in employee or change settings. Dispose releases the SQLite pools
 * before deleting the folder.
 */
using GymControl.Core;
using Microsoft.Data.Sqlite;

namespace GymControl.Tests;

/// <summary>El núcleo unido como lo une App.OnStartup, sobre un archivo temporal y con un reloj que fija la prueba.</summary>
public sealed class Entorno : IDisposable
{
    public const string ClaveSuper = "clave-del-super";
    public const string ClaveEmpleado = "clave-123";

    /// <summary>
    /// Many date assertions in the tests assume this starting moment, March 10, 2026 at 9:00.
    /// </summary>
    public DateTime Ahora { get; set; } = new(2026, 3, 10, 9, 0, 0);
    public string Carpeta { get; } = Path.Combine(Path.GetTempPath(), "gymcontrol-" + Guid.NewGuid().ToString("N"));
    public GymStore Store { get; }
    public GymService Gym { get; }
    public SeguridadService Seguridad { get; }
    public Sesion Super { get; }

    public Entorno()
    {
        Store = new GymStore(Path.Combine(Carpeta, "gym.db"));
        Gym = new GymService(Store, () => Ahora);
        // The superuser credential is built from ClaveSuper, so the login on the next lines
        // succeeds.
        var (hash, sal) = Claves.Crear(ClaveSuper);
        Seguridad = new SeguridadService(Store, () => Ahora, new CredencialSuper(hash, sal));
        Super = Seguridad.Entrar(SeguridadService.UsuarioSuper, ClaveSuper).Sesion!;
    }

    public Cliente Socio(string nombre = "Ana", string cedula = "12345678", string telefono = "0414-1234567")
    {
        var c = Gym.NuevoCliente();
        c.Nombre = nombre;
        c.Apellido = "Pérez";
        c.Cedula = cedula;
        c.Telefono = telefono;
        // The saved client is returned because it carries the Id and PIN assigned on save.
        return Gym.GuardarCliente(c);
    }

    /// <summary>Paga un mes de licencia, crea al empleado «rosa» y entra con él.</summary>
    public Sesion Empleado(Permiso permisos = Permiso.RecepcionBasica)
    {
        // The licence payment must come first; SeguridadTests show employees cannot log in without
        // an active licence.
        Seguridad.RegistrarPagoLicencia(Super, 1, 10m, null);
        Seguridad.CrearUsuario(Super, "rosa", "Rosa", ClaveEmpleado, permisos);
        return Seguridad.Entrar("rosa", ClaveEmpleado).Sesion!;
    }

    public void Configurar(Action<Configuracion> cambio)
    {
        // The live Gym.Config object is changed and saved back, so the change goes through the
        // same validation as the settings screen.
        var c = Gym.Config;
        cambio(c);
        Gym.GuardarConfiguracion(c);
    }

    public void Dispose()
    {
        // Pooled connections keep the file open; clearing them lets the delete succeed, and an
        // IOException is ignored so a failed cleanup does not fail a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Carpeta, true); } catch (IOException) { }
    }
}
