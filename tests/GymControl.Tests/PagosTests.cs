/*
 * Tests paying for membership months. Paying the suggested months clears the debt. A batch that
 * includes a month already paid is rejected as a whole. Cancelling a payment makes its month
 * payable again.
 */
using GymControl.Core;

namespace GymControl.Tests;

public class PagosTests
{
    [Fact]
    public void PagarVariosMesesDejaAlSocioAlDia()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        // Two months later, on May 10, March, April and May are all overdue.
        t.Ahora = t.Ahora.AddMonths(2);
        Assert.Equal(EstadoPago.Moroso, t.Gym.EstadoDe(socio).Estado);

        var meses = t.Gym.MesesSugeridos(t.Gym.EstadoDe(socio));
        Assert.Equal([new Periodo(2026, 3), new Periodo(2026, 4), new Periodo(2026, 5)], meses);
        t.Gym.RegistrarPago(socio.Id, meses, 20m, "", null);

        Assert.Equal(EstadoPago.AlDia, t.Gym.EstadoDe(socio).Estado);
    }

    [Fact]
    public void LoteConUnMesYaPagadoNoGuardaNadaYAnularLiberaElMes()
    {
        using var t = new Entorno();
        var socio = t.Socio();
        var (marzo, abril) = (new Periodo(2026, 3), new Periodo(2026, 4));
        // Paying April in advance leaves only March suggested, since April is covered.
        var adelanto = t.Gym.RegistrarPago(socio.Id, [abril], 20m, "", null).Single();
        Assert.Equal([marzo], t.Gym.MesesSugeridos(t.Gym.EstadoDe(socio)));

        // April is already paid, so the whole batch fails and March is not saved either.
        Assert.Throws<DatoDuplicadoException>(() => t.Gym.RegistrarPago(socio.Id, [marzo, abril], 20m, "", null));
        Assert.Equal([abril], t.Store.PagosDeCliente(socio.Id).Select(p => p.Periodo));

        t.Store.AnularPago(adelanto.Id);
        t.Gym.RegistrarPago(socio.Id, [marzo, abril], 20m, "", null);
        var estado = t.Gym.EstadoDe(socio);
        Assert.Equal(EstadoPago.AlDia, estado.Estado);
        // With March and April paid, the next suggested month is May.
        Assert.Equal([new Periodo(2026, 5)], t.Gym.MesesSugeridos(estado));
    }
}
