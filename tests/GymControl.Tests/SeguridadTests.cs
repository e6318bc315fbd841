/*
 * Tests SeguridadService. Staff login needs a signed licence payment. Repeated failed logins
 * trigger a timed lock. Permission bits are checked, usernames are validated, and only the
 * superuser can use the admin operations. The licence moves through its states by date, including
 * a clock set back. Each test drives time through Entorno.Ahora.
 */
using GymControl.Core;
using Microsoft.Data.Sqlite;

namespace GymControl.Tests;

public class SeguridadTests
{
    [Fact]
    public void EntrarExigeLicenciaFirmada()
    {
        using var t = new Entorno();
        // The superuser can create users without a licence, but the employee's login is refused
        // until one is paid.
        t.Seguridad.CrearUsuario(t.Super, "rosa", "Rosa", Entorno.ClaveEmpleado, Permiso.Panel | Permiso.Pagos);
        var sinLicencia = t.Seguridad.Entrar("rosa", Entorno.ClaveEmpleado);
        Assert.False(sinLicencia.Ok);
        Assert.Contains("no está activado", sinLicencia.Mensaje);

        t.Seguridad.RegistrarPagoLicencia(t.Super, 1, 10m, null);
        // The username is trimmed and matched regardless of case, and the permissions are kept as
        // granted.
        var dentro = t.Seguridad.Entrar(" ROSA ", Entorno.ClaveEmpleado);
        Assert.True(dentro.Ok);
        Assert.Equal((false, Permiso.Panel | Permiso.Pagos), (dentro.Sesion!.EsSuper, dentro.Sesion.Permisos));

        // Una fila de licencia retocada a mano pierde la firma y deja de contar.
        using (var cn = new SqliteConnection("Data Source=" + t.Store.RutaArchivo))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE PagosLicencia SET Hasta = '2030-12-31'";
            cmd.ExecuteNonQuery();
        }
        // Only Hasta was changed, yet the licence drops back to unactivated, so the stored
        // signature covers that column.
        Assert.Equal(EstadoLicencia.SinActivar, t.Seguridad.Licencia().Estado);
        Assert.False(t.Seguridad.Entrar("rosa", Entorno.ClaveEmpleado).Ok);
    }

    [Fact]
    public void CincoFallosBloqueanAunLaClaveBuenaTreintaSegundos()
    {
        using var t = new Entorno();
        t.Empleado();
        // Un acierto borra los fallos anteriores: solo cuentan los seguidos.
        for (var i = 0; i < SeguridadService.MaxFallos - 1; i++) t.Seguridad.Entrar("rosa", "mala-clave");
        // Four failures followed by a success still let the user in.
        Assert.True(t.Seguridad.Entrar("rosa", Entorno.ClaveEmpleado).Ok);

        for (var i = 0; i < SeguridadService.MaxFallos - 1; i++)
            Assert.Equal("Usuario o contraseña incorrectos.", t.Seguridad.Entrar("rosa", "mala-clave").Mensaje);
        // After the reset, four failures give the generic message and the fifth starts the lock.
        Assert.StartsWith("Demasiados intentos", t.Seguridad.Entrar("rosa", "mala-clave").Mensaje);

        t.Ahora = t.Ahora.AddSeconds(29);
        // At 29 seconds the lock still holds, even with the right password and a different case.
        Assert.StartsWith("Demasiados intentos", t.Seguridad.Entrar("Rosa", Entorno.ClaveEmpleado).Mensaje);
        t.Ahora = t.Ahora.AddSeconds(1);
        Assert.True(t.Seguridad.Entrar("rosa", Entorno.ClaveEmpleado).Ok);
    }

    [Fact]
    public void PermisosPidenCadaBitYAlMenosUnaPantalla()
    {
        using var t = new Entorno();
        // Sin Pagos no hay AnularPagos.
        var rosa = t.Empleado(Permiso.Panel | Permiso.AnularPagos);
        // AnularPagos is dropped because Pagos was not granted, and Puede requires every requested
        // bit.
        Assert.Equal(Permiso.Panel, rosa.Permisos);
        Assert.True(rosa.Puede(Permiso.Panel));
        Assert.False(rosa.Puede(Permiso.Panel | Permiso.Clientes));
        Assert.True(t.Super.Puede(Permiso.Todos));

        var ex = Assert.Throws<ArgumentException>(() =>
            t.Seguridad.CrearUsuario(t.Super, "caja", "Caja", Entorno.ClaveEmpleado, Permiso.AnularPagos));
        Assert.Contains("al menos una pantalla", ex.Message);
    }

    [Fact]
    public void CrearUsuarioRechazaNombresInvalidosYTomados()
    {
        using var t = new Entorno();
        // Rejected names: two characters, 31 characters, one with an accent, and one with a space.
        foreach (var nombre in new[] { "SU", "ab", new string('a', 31), "josé", "ana maria" })
            Assert.Throws<ArgumentException>(() =>
                t.Seguridad.CrearUsuario(t.Super, nombre, "Alguien", Entorno.ClaveEmpleado, Permiso.Panel));
        // «corta» has 5 characters and is refused; «nueva-1» with 7 is accepted later.
        Assert.Throws<ArgumentException>(() => t.Seguridad.CrearUsuario(t.Super, "ana", "Ana", "corta", Permiso.Panel));

        t.Seguridad.CrearUsuario(t.Super, "recepcion", "Rosa", Entorno.ClaveEmpleado, Permiso.Panel);
        // Names clash regardless of case.
        Assert.Throws<DatoDuplicadoException>(() =>
            t.Seguridad.CrearUsuario(t.Super, "Recepcion", "Otra", Entorno.ClaveEmpleado, Permiso.Panel));
    }

    [Fact]
    public void SuperusuarioEditaUsuariosYCadaEmpleadoCambiaSuClave()
    {
        using var t = new Entorno();
        var rosa = t.Empleado();
        // A deactivated user is refused with a message saying so.
        t.Seguridad.ActualizarUsuario(t.Super, rosa.UsuarioId, "Rosa Mora", Permiso.Acceso, activo: false);
        Assert.Contains("desactivado", t.Seguridad.Entrar("rosa", Entorno.ClaveEmpleado).Mensaje);

        t.Seguridad.ActualizarUsuario(t.Super, rosa.UsuarioId, "Rosa Mora", Permiso.Acceso, activo: true);
        // The superuser sets a new password without knowing the old one; an employee must give the
        // current one, as the next lines show.
        t.Seguridad.CambiarClave(t.Super, rosa.UsuarioId, "nueva-1");
        var s = t.Seguridad.Entrar("rosa", "nueva-1").Sesion!;
        Assert.Equal(("Rosa Mora", Permiso.Acceso), (s.Nombre, s.Permisos));

        Assert.Throws<ArgumentException>(() => t.Seguridad.CambiarMiClave(s, "no-es-esta", "otra-22"));
        t.Seguridad.CambiarMiClave(s, "nueva-1", "otra-22");
        Assert.True(t.Seguridad.Entrar("rosa", "otra-22").Ok);

        // Un empleado no hace lo que solo hace el superusuario.
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.Usuarios(s));
        // Each of these calls is reserved for the superuser and throws for an employee session.
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.CrearUsuario(s, "otro", "Otro", "clave-123", Permiso.Panel));
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.ActualizarUsuario(s, s.UsuarioId, "Rosa", Permiso.Todos, true));
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.CambiarClave(s, s.UsuarioId, "clave-123"));
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.RegistrarPagoLicencia(s, 1, 10m, null));
        Assert.Throws<UnauthorizedAccessException>(() => t.Seguridad.AnularPagoLicencia(s, 1));
    }

    [Fact]
    public void LicenciaCuentaLosDiasYNotaElRelojAtrasado()
    {
        using var t = new Entorno();
        t.Seguridad.RegistrarPagoLicencia(t.Super, 1, 10m, null); // del 10/03 al 09/04
        // The paid period ends April 9. From April 4 to April 9 the state is PorVencer, from April
        // 10 to 12 it is Gracia, and on April 13 it is Vencida.
        foreach (var (dia, estado) in new[]
        {
            (new DateTime(2026, 4, 3), EstadoLicencia.Vigente),
            (new DateTime(2026, 4, 4), EstadoLicencia.PorVencer),
            (new DateTime(2026, 4, 9), EstadoLicencia.PorVencer),
            (new DateTime(2026, 4, 10), EstadoLicencia.Gracia),
            (new DateTime(2026, 4, 12), EstadoLicencia.Gracia),
            (new DateTime(2026, 4, 13), EstadoLicencia.Vencida),
        })
        {
            t.Ahora = dia.AddHours(9);
            Assert.Equal(estado, t.Seguridad.Licencia().Estado);
        }
        // April 13 is stored as the last date seen; a clock two days earlier reads as set back,
        // while one day earlier still reads as Gracia.
        t.Seguridad.RegistrarFechaVista();
        t.Ahora = new(2026, 4, 11, 9, 0, 0);
        Assert.Equal(EstadoLicencia.RelojAtrasado, t.Seguridad.Licencia().Estado);
        t.Ahora = new(2026, 4, 12, 9, 0, 0);
        Assert.Equal(EstadoLicencia.Gracia, t.Seguridad.Licencia().Estado);
    }

    [Fact]
    public void PagoEnGraciaContinuaLaCoberturaYAnularloLaQuita()
    {
        using var t = new Entorno();
        t.Seguridad.RegistrarPagoLicencia(t.Super, 1, 10m, null); // del 10/03 al 09/04
        // A payment of 25 months is rejected.
        Assert.Throws<ArgumentException>(() => t.Seguridad.RegistrarPagoLicencia(t.Super, 25, 10m, null));

        t.Ahora = new(2026, 4, 12, 9, 0, 0); // último día de gracia
        // During grace the next payment starts the day after April 9, so coverage has no gap.
        Assert.Equal(new DateOnly(2026, 4, 10), t.Seguridad.InicioSiguientePago());
        var pago = t.Seguridad.RegistrarPagoLicencia(t.Super, 2, 20m, "abril y mayo");
        // Two months from April 10 run through June 9.
        Assert.Equal((new DateOnly(2026, 4, 10), new DateOnly(2026, 6, 9)), (pago.Desde, pago.Hasta));
        Assert.Equal(EstadoLicencia.Vigente, t.Seguridad.Licencia().Estado);

        t.Seguridad.AnularPagoLicencia(t.Super, pago.Id);
        Assert.Equal(EstadoLicencia.Gracia, t.Seguridad.Licencia().Estado);
        t.Ahora = new(2026, 4, 13, 9, 0, 0); // pasada la gracia, el pago empieza hoy
        // Once grace is over, a new payment starts on the current day instead of continuing from
        // April 10.
        Assert.Equal(new DateOnly(2026, 4, 13), t.Seguridad.InicioSiguientePago());
    }
}
