/*
 * Tests that GymStore creates missing folders and the database file, that GuardarConfiguracion
 * rejects bad values and saves every setting, that Respaldar writes a copy that opens as a store,
 * and that message templates fill each placeholder. MismaConfiguracion compares every public
 * property of Configuracion by reflection, so a new setting is covered without editing these
 * tests.
 */
using GymControl.Core;

namespace GymControl.Tests;

public class ConfiguracionTests
{
    [Fact]
    public void AbrirCreaCarpetaYArchivoYConservaLosDatos()
    {
        using var t = new Entorno();
        var ruta = Path.Combine(t.Carpeta, "datos", "gym", "nuevo.db");
        // The «datos/gym» folders do not exist yet; the constructor creates them and the file, and
        // a new store reads settings equal to a fresh Configuracion.
        var nuevo = new GymStore(ruta);
        Assert.True(File.Exists(ruta));
        MismaConfiguracion(new Configuracion(), nuevo.ObtenerConfiguracion());

        t.Socio();
        // A second store opened on the same file sees the client saved through the first one.
        Assert.Equal("Ana", Assert.Single(new GymStore(t.Store.RutaArchivo).ObtenerClientes()).Nombre);
    }

    [Fact]
    public void GuardarConfiguracionRechazaValoresMalosYConservaCadaClave()
    {
        using var t = new Entorno();
        Assert.Equal(5, t.Gym.Config.DiaCorte);
        // Each lambda breaks one rule on an otherwise default configuration: cut day 0 or 29, PIN
        // length 3 or 9, a negative fee, zero absence days, or a 161-character welcome message.
        // The values 28 and 8 are accepted below.
        foreach (var malo in new Action<Configuracion>[]
        {
            c => c.DiaCorte = 0, c => c.DiaCorte = 29, c => c.LongitudPin = 3, c => c.LongitudPin = 9,
            c => c.CuotaMensual = -1m, c => c.DiasAusencia = 0, c => c.MensajeBienvenida = new string('a', 161),
        })
        {
            var c = new Configuracion();
            malo(c);
            Assert.Throws<ArgumentException>(() => t.Gym.GuardarConfiguracion(c));
        }

        var cambiada = new Configuracion
        {
            NombreGym = "Titanes", MensajeBienvenida = "Hola", Logo = "logo.png", MetodoAcceso = MetodoAcceso.Cedula,
            UsarControlAcceso = false, CuotaMensual = 25.5m, PrecioPaseDia = 4.25m, PrecioPaseSemana = 9m,
            PrecioPaseQuincena = 13.75m, Moneda = "Bs", DiaCorte = 28, LongitudPin = 8, DiasAusencia = 10,
            BloquearMorosos = true, CodigoPais = "57", ModoWhatsApp = ModoWhatsApp.ApiCloud, WhatsAppToken = "tok",
            WhatsAppPhoneNumberId = "1055", WhatsAppPlantillaPago = "pago", WhatsAppPlantillaAsistencia = "asis",
            WhatsAppIdioma = "es_MX", MensajePago = "Paga {nombre}", MensajeAsistencia = "Ven {nombre}",
        };
        t.Gym.GuardarConfiguracion(cambiada);
        MismaConfiguracion(cambiada, t.Gym.Config);
        MismaConfiguracion(cambiada, new GymStore(t.Store.RutaArchivo).ObtenerConfiguracion());
    }

    [Fact]
    public void RespaldarDejaUnaCopiaQueAbreConLosDatos()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        t.Gym.RegistrarPago(socio.Id, [new Periodo(2026, 3)], 20m, "", null);
        var destino = Path.Combine(t.Carpeta, "respaldo.db");
        // The target already holds unrelated text, so the test also shows that Respaldar replaces
        // an existing file.
        File.WriteAllText(destino, "viejo");

        t.Store.Respaldar(destino);
        var copia = new GymStore(destino);
        Assert.Equal("Ana", Assert.Single(copia.ObtenerClientes()).Nombre);
        Assert.Single(copia.PagosDeCliente(socio.Id));
    }

    [Fact]
    public void PlantillaRellenaCadaVariable()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 2, 1, 9, 0, 0);
        var socio = t.Socio();
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        var c = new Configuracion
        {
            NombreGym = "Titanes", Moneda = "Bs", CuotaMensual = 1234.5m,
            MensajePago = "{nombre} {APELLIDO}|{gym}|{meses}|{moneda}{monto}|{cuota}|{dias}",
            MensajeAsistencia = "{Nombre}: {dias} días",
        };
        t.Gym.GuardarConfiguracion(c);
        var estado = t.Gym.EstadoDe(socio);

        // Placeholders match regardless of case. {monto} is 2 months × 1234,5 = 2.469,00, and
        // numbers use dot thousands and comma decimals.
        Assert.Equal("Ana Pérez|Titanes|2 meses (Feb, Mar)|Bs2.469,00|1.234,50|0", PlantillaMensaje.Pago(estado, c));
        // Asistencia counts 37 days from enrolment on February 1 to the clock date of March 10.
        Assert.Equal("Ana: 37 días", PlantillaMensaje.Asistencia(estado, c, t.Ahora));
    }

    private static void MismaConfiguracion(Configuracion esperada, Configuracion leida)
    {
        // Equals compares the boxed values; the property name is the failure message, so a
        // mismatch points at the setting.
        foreach (var p in typeof(Configuracion).GetProperties())
            Assert.True(Equals(p.GetValue(esperada), p.GetValue(leida)), p.Name);
    }
}
