/*
 * Tests the pure helpers: parsing dates and times as they are typed, normalizing phone numbers for
 * WhatsApp, and computing each month's due date from the cut day and the first billable day.
 */
using GymControl.Core;

namespace GymControl.Tests;

public class ReglasTests
{
    [Fact]
    public void FechasYHorasEscritas()
    {
        var hoy = new DateOnly(2026, 3, 10);
        // Slashes, dashes and dots all work as separators, as does a two-digit year or ISO order;
        // each must give June 14, 2026.
        foreach (var texto in new[] { "14/6/2026", "14/06/26", "14-6-2026", "14.6.2026", "2026-06-14" })
        {
            Assert.True(Fechas.TryFecha(texto, hoy, out var f), texto);
            Assert.Equal(new DateOnly(2026, 6, 14), f);
        }
        // With no year, the year is taken from the «hoy» argument.
        Assert.True(Fechas.TryFecha(" 14/06 ", new DateOnly(2031, 1, 2), out var sinAnio)); // el año es el de «hoy»
        Assert.Equal(new DateOnly(2031, 6, 14), sinAnio);
        // Rejected: empty text, February 31, a word, and month 13.
        foreach (var malo in new[] { "", "31/02/2026", "mañana", "14/13" })
            Assert.False(Fechas.TryFecha(malo, hoy, out _), malo);

        // The cases cover 24-hour time, a bare hour, and AM/PM suffixes with and without dots; «12
        // am» is midnight.
        foreach (var (texto, hora) in new[] { ("9:30", new TimeOnly(9, 30)), ("21", new(21, 0)), ("9:30 PM", new(21, 30)),
                                               ("9 p.m.", new(21, 0)), ("9pm", new(21, 0)), ("12 am", new(0, 0)) })
        {
            Assert.True(Fechas.TryHora(texto, out var h), texto);
            Assert.Equal(hora, h);
        }
        Assert.False(Fechas.TryHora("25:00", out _));
    }

    [Fact]
    public void TelefonoWhatsAppSeNormaliza()
    {
        // Accepted forms: a local number with a leading 0, a + or 00 prefix, a number with no
        // leading 0, one that already has the code, and a number from another country.
        foreach (var (escrito, esperado) in new[]
        {
            ("0414-123.45.67", "584141234567"), ("+58 414 1234567", "584141234567"), ("0058 414 1234567", "584141234567"),
            ("414 1234567", "584141234567"), ("584141234567", "584141234567"), ("+1 (305) 555-0123", "13055550123"),
        })
            Assert.Equal(esperado, TelefonoWhatsApp.Normalizar(escrito, "58"));
        // Null, blank, too-short and too-long inputs all give null.
        foreach (var malo in new[] { null, " ", "0414-12", "+58 414 1234 5678 9012" })
            Assert.Null(TelefonoWhatsApp.Normalizar(malo, "58"));
    }

    [Fact]
    public void VencimientoAjustaElCorteAlMesYAlPrimerMesCobrado()
    {
        // The first billable day is March 10, after the cut on the 5th, so March falls due on the
        // 10th. April uses the cut day, the 5th. Cut 31 becomes April 30, cut 30 in February 2028
        // becomes the 29th, and cut 0 gives the 1st.
        var socio = new Cliente { CobrarDesde = new DateOnly(2026, 3, 10) };
        Assert.Equal(new DateOnly(2026, 3, 10), CalculadoraEstado.Vencimiento(new Periodo(2026, 3), socio, 5));
        Assert.Equal(new DateOnly(2026, 4, 5), CalculadoraEstado.Vencimiento(new Periodo(2026, 4), socio, 5));
        Assert.Equal(new DateOnly(2026, 3, 20), CalculadoraEstado.Vencimiento(new Periodo(2026, 3), socio, 20));
        Assert.Equal(new DateOnly(2026, 4, 30), CalculadoraEstado.Vencimiento(new Periodo(2026, 4), socio, 31));
        Assert.Equal(new DateOnly(2028, 2, 29), CalculadoraEstado.Vencimiento(new Periodo(2028, 2), socio, 30));
        Assert.Equal(new DateOnly(2026, 5, 1), CalculadoraEstado.Vencimiento(new Periodo(2026, 5), socio, 0));
    }
}
