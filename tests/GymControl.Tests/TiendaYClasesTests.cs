/*
 * Tests the shop, the daily cash summary and group classes. It covers product validation and
 * stock, sales and their cancellation, and totals per payment method. It also covers the limits on
 * booking a class and the next date of a weekly class. Most tests run on a fresh Entorno and its
 * clock t.Ahora. ProximaFecha is called directly with a class and a fixed moment.
 */
using GymControl.Core;

namespace GymControl.Tests;

public class TiendaYClasesTests
{
    [Fact]
    public void VentaBajaLaExistenciaYAnularlaLaDevuelve()
    {
        using var t = new Entorno();
        // A price of zero is rejected.
        Assert.Throws<ArgumentException>(() => t.Gym.GuardarProducto(new ProductoTienda { Nombre = "Agua", Precio = 0m }));
        var agua = t.Gym.GuardarProducto(new ProductoTienda { Nombre = "Agua", Precio = 1.5m, Existencia = 3 });
        var venta = t.Gym.Vender(agua.Id, 2, "");
        Assert.Equal(1, t.Store.ProductoTienda(agua.Id)!.Existencia);
        // Only one unit is left after selling 2 of 3, so the second sale fails and names what
        // remains.
        var ex = Assert.Throws<ArgumentException>(() => t.Gym.Vender(agua.Id, 2, ""));
        Assert.Contains("Solo quedan 1", ex.Message);

        // Cancelling restores the 3 units and removes the sale from today's range.
        t.Store.AnularVenta(venta.Id);
        Assert.Equal(3, t.Store.ProductoTienda(agua.Id)!.Existencia);
        Assert.Empty(t.Store.VentasEntre(t.Ahora.Date, t.Ahora.Date.AddDays(1)));
    }

    [Fact]
    public void CajaSumaCuotasPasesYTiendaPorMetodo()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        var agua = t.Gym.GuardarProducto(new ProductoTienda { Nombre = "Agua", Precio = 1.5m });
        t.Gym.RegistrarPago(socio.Id, [new Periodo(2026, 3)], 20m, "Efectivo", null);
        t.Gym.VenderPase(socio.Id, TipoPase.Semana, "Pago móvil");
        t.Gym.Vender(agua.Id, 2, "efectivo");
        t.Ahora = t.Ahora.AddDays(1);
        t.Gym.Vender(agua.Id, 1, "Efectivo"); // otro día: no entra en la caja del 10

        // The fee is 20 and the week pass 8. Two waters at 1.5 make 3, for a total of 31.
        var caja = t.Gym.Caja(new DateOnly(2026, 3, 10));
        Assert.Equal((20m, 8m, 3m, 31m), (caja.Mensualidades, caja.Pases, caja.Tienda, caja.Total));
        // "efectivo" and "Efectivo" merge, so 20 plus 3 gives 23; the pass stays under "Pago
        // móvil".
        Assert.Equal([("Efectivo", 23m), ("Pago móvil", 8m)], caja.PorMetodo);
    }

    [Fact]
    public void ReservarRespetaCupoRepeticionHoraYMembresia()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 1, 20, 9, 0, 0);
        // Registered in January and never paid, Dani is overdue by March.
        var moroso = t.Socio("Dani", "44444444");
        t.Ahora = new(2026, 3, 10, 9, 0, 0); // martes
        var ana = t.Socio("Ana", "11111111");
        var beto = t.Socio("Beto", "22222222");
        var caro = t.Socio("Caro", "33333333");
        caro.Activo = false;
        t.Gym.GuardarCliente(caro);
        Assert.Throws<ArgumentException>(() => t.Gym.GuardarClase(new ClaseGrupal { Nombre = "Yoga", Cupo = 0 }));
        var yoga = t.Gym.GuardarClase(new ClaseGrupal { Nombre = "Yoga", Dia = DayOfWeek.Tuesday, Hora = new(8, 0), Cupo = 2 });
        var (martes17, martes24) = (new DateOnly(2026, 3, 17), new DateOnly(2026, 3, 24));

        string Rechazo(Cliente c, DateOnly f) => Assert.Throws<ArgumentException>(() => t.Gym.Reservar(yoga.Id, c.Id, f)).Message;
        // The 8:00 class on the 10th has already started at 9:00.
        Assert.Contains("ya empezó", Rechazo(ana, new DateOnly(2026, 3, 10)));
        // March 18 is a Wednesday.
        Assert.Contains("es los Martes", Rechazo(ana, new DateOnly(2026, 3, 18)));
        t.Gym.Reservar(yoga.Id, ana.Id, martes17);
        Assert.Contains("Ya tiene su puesto", Rechazo(ana, martes17));
        Assert.Contains("no tiene la membresía activa", Rechazo(caro, martes24));
        // The pass lets inactive Caro book within its dates.
        t.Gym.VenderPase(caro.Id, TipoPase.Quincena, ""); // del 10 al 24
        t.Gym.Reservar(yoga.Id, caro.Id, martes24);

        t.Gym.Reservar(yoga.Id, moroso.Id, martes17); // sin bloqueo, el moroso reserva
        // Ana and Dani already fill the quota of 2 on the 17th.
        Assert.Contains("llena", Rechazo(beto, martes17));
        t.Configurar(c => c.BloquearMorosos = true);
        // The 24th still has room, so only the new setting can reject Dani.
        Assert.Contains("pendientes", Rechazo(moroso, martes24));
    }

    [Fact]
    public void ProximaFechaDeUnaClase()
    {
        DateOnly Proxima(DayOfWeek dia, int hora) // vista un martes 10 a las 9:00
            => ReglasDeClases.ProximaFecha(new ClaseGrupal { Nombre = "Spinning", Dia = dia, Hora = new(hora, 0) }, new(2026, 3, 10, 9, 0, 0));

        // A class at 18:00 still counts today. One at exactly 9:00 has already started, so it
        // moves to next Tuesday, while Friday and Monday fall on the 13th and 16th.
        Assert.Equal(new DateOnly(2026, 3, 10), Proxima(DayOfWeek.Tuesday, 18));
        Assert.Equal(new DateOnly(2026, 3, 17), Proxima(DayOfWeek.Tuesday, 9));
        Assert.Equal(new DateOnly(2026, 3, 13), Proxima(DayOfWeek.Friday, 7));
        Assert.Equal(new DateOnly(2026, 3, 16), Proxima(DayOfWeek.Monday, 18));
    }
}
