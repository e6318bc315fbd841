/*
 * Tests single passes, freezes and body measurements through GymService. Passes are queued one
 * after another and let a blocked debtor in. Freezes are checked for order, overlap and length,
 * and a month whose due date falls in a freeze is not charged. Measurements must hold a value in
 * range, and progress compares the first and last reading of each measure.
 */
using GymControl.Core;

namespace GymControl.Tests;

public class MembresiasTests
{
    [Fact]
    public void PasesVendidosJuntosVanSeguidosYDejanEntrarAlMorosoBloqueado()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 1, 20, 9, 0, 0);
        var socio = t.Socio();
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        t.Configurar(c => c.BloquearMorosos = true);
        // The client enrolled on January 20 owes three months by March 10, so with blocking on
        // they are refused.
        Assert.False(t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin).Permitido);

        // The week pass covers March 10–16; the day pass sold after it starts the day after, the
        // 17th. The week amount, 8, comes from the configured price, since no amount is given.
        var semana = t.Gym.VenderPase(socio.Id, TipoPase.Semana, "");
        var dia = t.Gym.VenderPase(socio.Id, TipoPase.Dia, "Pago móvil");
        Assert.Equal((new DateOnly(2026, 3, 10), new DateOnly(2026, 3, 16), 8m), (semana.Desde, semana.Hasta, semana.Monto));
        Assert.Equal((new DateOnly(2026, 3, 17), new DateOnly(2026, 3, 17)), (dia.Desde, dia.Hasta));
        Assert.True(t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin).Permitido);
        // An explicit amount of zero is rejected.
        Assert.Throws<ArgumentException>(() => t.Gym.VenderPase(socio.Id, TipoPase.Dia, "", 0m));

        // With the week pass cancelled, only the day pass on the 17th remains, so on the 10th the
        // debtor is refused again.
        t.Store.AnularPase(semana.Id);
        Assert.False(t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin).Permitido);
    }

    [Fact]
    public void CongelarRechazaFechasMalasYElCongeladoNoEntraNiDebe()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 3, 1, 9, 0, 0);
        var socio = t.Socio();
        t.Gym.RegistrarPago(socio.Id, [new Periodo(2026, 3)], 20m, "", null);
        var abril = new DateOnly(2026, 4, 1);
        // The first freeze covers April 1–30, which is 30 days.
        t.Gym.Congelar(socio.Id, abril, abril.AddDays(29), "viaje");

        // The three rejected cases: an end date before the start, an overlap on April 30, and May
        // 1 to July 30, which is 91 days.
        Assert.Throws<ArgumentException>(() => t.Gym.Congelar(socio.Id, abril.AddDays(60), abril.AddDays(50), null));
        Assert.Throws<ArgumentException>(() => t.Gym.Congelar(socio.Id, abril.AddDays(29), abril.AddDays(40), null));
        Assert.Throws<ArgumentException>(() => t.Gym.Congelar(socio.Id, abril.AddDays(30), abril.AddDays(120), null));
        // This freeze runs from June 30 to September 27, after the first one ends, so it does not
        // overlap.
        t.Gym.Congelar(socio.Id, abril.AddDays(90), abril.AddDays(179), null); // 90 días justos

        // March is paid, and April's due date, the 5th, falls in the freeze, so the account is
        // current.
        t.Ahora = new(2026, 4, 10, 9, 0, 0); // abril vence congelado: no se cobra
        Assert.Equal(EstadoPago.AlDia, t.Gym.EstadosDeCuenta().Single().Estado);
        var r = t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin);
        Assert.False(r.Permitido);
        Assert.Contains("congelada", r.Mensaje);

        t.Ahora = new(2026, 5, 6, 9, 0, 0);
        // On May 6 May's due date has passed outside any freeze, so May is the only overdue month
        // and April stays uncharged.
        Assert.Equal([new Periodo(2026, 5)], t.Gym.EstadoDe(socio).MesesVencidos);
    }

    [Fact]
    public void MedicionPideUnaMedidaEnRangoYProgresoComparaPrimeraYUltima()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        // Each case is rejected: no measure at all, a weight of zero, and 81% body fat.
        foreach (var mala in new[] { new Medicion(), new Medicion { Peso = 0m }, new Medicion { Grasa = 81m } })
        {
            mala.ClienteId = socio.Id;
            Assert.Throws<ArgumentException>(() => t.Gym.RegistrarMedicion(mala));
        }

        t.Gym.RegistrarMedicion(new Medicion { ClienteId = socio.Id, Fecha = new(2026, 1, 10), Peso = 80m, Brazo = 30m, Cintura = 90m });
        // No date is given here; the −2,50 result below shows this reading sorts after January 10.
        t.Gym.RegistrarMedicion(new Medicion { ClienteId = socio.Id, Peso = 77.5m, Brazo = 31m });
        var progreso = ReglasDeMembresia.Progreso(t.Store.MedicionesDeCliente(socio.Id));
        // 77,5 − 80 = −2,50 and 31 − 30 = +1,00. Cintura was taken only once, so it is left out.
        Assert.Equal(["Peso -2,50 kg", "Brazo +1,00 cm"],
            progreso.Select(c => c.Medida + " " + ReglasDeMembresia.TextoDeCambio(c)));
    }
}
