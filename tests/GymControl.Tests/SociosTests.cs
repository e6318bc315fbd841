/*
 * Tests the member rules of the gym core: the account summary, validation of member data, PIN
 * generation, reactivation, and payment states around the cutoff day. Each test builds a fresh
 * Entorno and moves its clock by assigning t.Ahora before each action. It then reads results back
 * through t.Gym or straight from t.Store. The order of clock changes matters, because the income
 * and entry assertions depend on the moment each payment, registration or entry happened.
 */
using GymControl.Core;
using Microsoft.Data.Sqlite;

namespace GymControl.Tests;

public class SociosTests
{
    [Fact]
    public void ResumenCuentaEstadosIngresosYEntradas()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 2, 1, 9, 0, 0);
        var ana = t.Socio("Ana", "11111111");
        t.Socio("Caro", "33333333");
        t.Gym.RegistrarPago(ana.Id, [new Periodo(2026, 2)], 15m, "", null);
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        t.Gym.RegistrarPago(ana.Id, [new Periodo(2026, 3)], 25m, "", null);
        var beto = t.Socio("Beto", "22222222");
        var dani = t.Socio("Dani", "44444444");
        // A change to Activo only counts once it is saved through GuardarCliente.
        dani.Activo = false;
        t.Gym.GuardarCliente(dani);
        t.Gym.ValidarEntrada(ana.Pin!, MetodoAcceso.Pin);
        t.Gym.ValidarEntrada(beto.Pin!, MetodoAcceso.Pin);

        // On March 10, Ana has paid March and is up to date. Beto, registered today, is pending.
        // Caro owes both months. Inactive Dani is excluded, which leaves three active members.
        var r = t.Gym.Resumen(12, 28);
        Assert.Equal((3, 1, 1, 1), (r.ClientesActivos, r.AlDia, r.PorVencer, r.Morosos));
        Assert.Equal(40m, r.DeudaTotal); // Caro debe febrero y marzo
        // The 25 paid in March and the 15 paid during February land in different months.
        Assert.Equal((25m, 15m), (r.IngresosMes, r.IngresosMesAnterior));
        // Ana and Beto entered today, so the only active member without an entry is Caro.
        Assert.Equal((2, 1), (r.EntradasHoy, r.Ausentes));
        Assert.Equal(12, r.IngresosUltimosMeses.Count);
        Assert.Equal((new Periodo(2026, 3), 25m), r.IngresosUltimosMeses[^1]);
        Assert.Equal(28, r.EntradasUltimosDias.Count);
        Assert.Equal((new DateOnly(2026, 3, 10), 2), r.EntradasUltimosDias[^1]);
    }

    [Fact]
    public void GuardarClienteRechazaCadaCampoMaloYLaCedulaRepetida()
    {
        using var t = new Entorno();
        // Each lambda breaks exactly one field of an otherwise valid member.
        foreach (var malo in new Action<Cliente>[]
        {
            c => c.Nombre = " ",
            c => c.Apellido = "",
            c => c.Cedula = "V-12.34",
            c => c.Telefono = "0414-12",
            c => c.Pin = "12a4",
            c => c.Pin = "123",
        })
        {
            // A fresh member on each pass keeps earlier broken fields from leaking into the next
            // case.
            var c = t.Gym.NuevoCliente();
            (c.Nombre, c.Apellido, c.Cedula, c.Telefono) = ("Ana", "Pérez", "12345678", "0414-1234567");
            malo(c);
            Assert.Throws<ArgumentException>(() => t.Gym.GuardarCliente(c));
        }
        // No rejected save may leave a row behind.
        Assert.Empty(t.Store.ObtenerClientes());

        // "V-12.345.678" and "12345678" count as the same cédula, so the check compares more than
        // the raw text.
        t.Socio("Ana", "V-12.345.678");
        var ex = Assert.Throws<DatoDuplicadoException>(() => t.Socio("Otra", "12345678"));
        Assert.Contains("cédula", ex.Message);
    }

    [Fact]
    public void GenerarPinDaUnoLibreDelLargoFijado()
    {
        using var t = new Entorno();
        t.Configurar(c => c.LongitudPin = 5);
        // Los PIN del 00000 al 89999 ya tienen dueño: solo quedan libres los que empiezan por 9.
        using (var cn = new SqliteConnection("Data Source=" + t.Store.RutaArchivo))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The query inserts 90,000 rows, and 'E' || i gives each one a distinct cédula so that
            // the seed itself is not rejected.
            cmd.CommandText = """
                WITH RECURSIVE n(i) AS (SELECT 0 UNION ALL SELECT i + 1 FROM n WHERE i < 89999)
                INSERT INTO Clientes(Nombre, Apellido, Cedula, Pin, FechaInscripcion, CobrarDesde)
                SELECT 'Socio', 'Viejo', 'E' || i, printf('%05d', i), '2026-01-01', '2026-01-01' FROM n
                """;
            cmd.ExecuteNonQuery();
        }
        // None of the three PINs is saved, so each call only has to return a free one of length 5.
        for (var i = 0; i < 3; i++)
            Assert.Matches("^9[0-9]{4}$", t.Gym.GenerarPin());
    }

    [Fact]
    public void ReactivarReiniciaElCobroHoy()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        socio.Activo = false;
        t.Gym.GuardarCliente(socio);

        // Months pass while the member is inactive; reactivating moves CobrarDesde to today, so
        // those months are not owed.
        t.Ahora = new(2026, 6, 20, 9, 0, 0);
        socio.Activo = true;
        t.Gym.GuardarCliente(socio);
        var guardado = t.Store.ObtenerCliente(socio.Id)!;
        Assert.Equal(new DateOnly(2026, 6, 20), guardado.CobrarDesde);
        Assert.Equal(EstadoPago.PorVencer, t.Gym.EstadoDe(guardado).Estado);
    }

    [Fact]
    public void EstadosDeCuentaAlrededorDelCorte()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 3, 1, 9, 0, 0);
        var ana = t.Socio("Ana", "11111111");
        var beto = t.Socio("Beto", "22222222");
        var caro = t.Socio("Caro", "33333333");
        t.Gym.RegistrarPago(beto.Id, [new Periodo(2026, 3)], 20m, "", null);
        caro.Activo = false;
        t.Gym.GuardarCliente(caro);

        // The helper re-reads every account on each call, so it picks up the current clock.
        EstadoPago Estado(Cliente c) => t.Gym.EstadosDeCuenta().Single(e => e.Cliente.Id == c.Id).Estado;
        t.Ahora = new(2026, 3, 5, 20, 0, 0); // el día de corte todavía no vence
        Assert.Equal((EstadoPago.PorVencer, EstadoPago.AlDia, EstadoPago.Inactivo), (Estado(ana), Estado(beto), Estado(caro)));
        t.Ahora = new(2026, 3, 6, 9, 0, 0);
        Assert.Equal((EstadoPago.Moroso, EstadoPago.AlDia), (Estado(ana), Estado(beto)));
        // Beto's March payment pushes his next due date to the April cutoff on day 5.
        Assert.Equal(new DateOnly(2026, 4, 5), t.Gym.EstadoDe(beto).ProximoVencimiento);
    }
}
