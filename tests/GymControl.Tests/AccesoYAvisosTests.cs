/*
 * Tests door entry and WhatsApp reminders through an Entorno whose clock each test moves between
 * calls. The entry tests check that ValidarEntrada accepts a PIN or a cédula, folds quick repeat
 * reads into one visit, and follows the access-control and debtor-blocking settings. The reminder
 * tests send through AvisoService with two senders: one that hands each wa.me link to a list, and
 * one that posts to a recording HttpMessageHandler. They then check the request, the stored
 * history and the last-sent times.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GymControl.Core;

namespace GymControl.Tests;

public class AccesoYAvisosTests
{
    [Fact]
    public void EntradaPorPinOCedulaDejaUnaVisitaPorLlegada()
    {
        using var t = new Entorno();
        var ana = t.Socio();
        // Hoy reads visits from midnight of the test clock's day to the next midnight, so each
        // call sees every visit recorded so far that day.
        List<AsistenciaDetalle> Hoy() => t.Store.AsistenciasEntre(t.Ahora.Date, t.Ahora.Date.AddDays(1));

        // Socio never sets a PIN, so the PIN used here is the one assigned when the client was
        // created and saved.
        var r = t.Gym.ValidarEntrada(ana.Pin!, MetodoAcceso.Pin);
        Assert.True(r.Permitido);
        Assert.Equal(ana.Id, r.Cliente!.Id);
        // The second read uses the cédula with prefix and dots, and it still matches the stored
        // digits «12345678».
        t.Ahora = t.Ahora.AddMinutes(20); // el lector leyó dos veces: una sola visita
        Assert.True(t.Gym.ValidarEntrada("V-12.345.678", MetodoAcceso.Cedula).Permitido);
        Assert.Single(Hoy());
        // This read comes 31 minutes after the first one, so it counts as a second visit; the
        // spaces around the PIN are ignored.
        t.Ahora = t.Ahora.AddMinutes(11);
        t.Gym.ValidarEntrada(" " + ana.Pin + " ", MetodoAcceso.Pin);
        Assert.Equal(["Ana Pérez", "Ana Pérez"], Hoy().Select(a => a.Cliente));

        // An unknown PIN is refused, and the title names the reason.
        var nadie = t.Gym.ValidarEntrada("99999", MetodoAcceso.Pin);
        Assert.Equal((false, "PIN incorrecto"), (nadie.Permitido, nadie.Titulo));
    }

    [Fact]
    public void ControlApagadoYMorosoSegunLaConfiguracion()
    {
        using var t = new Entorno();
        // The client enrols on January 20 and the clock jumps to March 10. January is due on the
        // 20th, and February and March on the default cut day 5, so three months are owed.
        t.Ahora = new(2026, 1, 20, 9, 0, 0);
        var socio = t.Socio();
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        List<AsistenciaDetalle> Hoy() => t.Store.AsistenciasEntre(t.Ahora.Date, t.Ahora.Date.AddDays(1));

        // With access control off, even a valid PIN is refused, and no visit is written.
        t.Configurar(c => c.UsarControlAcceso = false);
        Assert.False(t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin).Permitido);
        Assert.Empty(Hoy());

        // Both flags are set in one save; the refusal lists the three owed months by short name.
        t.Configurar(c => { c.UsarControlAcceso = true; c.BloquearMorosos = true; });
        var bloqueado = t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin);
        Assert.False(bloqueado.Permitido);
        Assert.Contains("pendiente 3 meses (Ene, Feb, Mar)", bloqueado.Mensaje);
        Assert.Empty(Hoy());

        // With blocking off, the debtor gets in with a reminder message, and the visit is
        // recorded.
        t.Configurar(c => c.BloquearMorosos = false);
        var pasa = t.Gym.ValidarEntrada(socio.Pin!, MetodoAcceso.Pin);
        Assert.True(pasa.Permitido);
        Assert.StartsWith("Recuerda", pasa.Mensaje);
        Assert.Single(Hoy());
    }

    [Fact]
    public async Task AvisoPorEnlaceAbreWaMeYQuedaEnElHistorial()
    {
        using var t = new Entorno();
        // Enrolled February 1 and checked March 10, so February and March are owed: 2 × 20 =
        // $40,00.
        t.Ahora = new(2026, 2, 1, 9, 0, 0);
        var ana = t.Socio();
        var sinTelefono = t.Socio("Beto", "22222222", telefono: "");
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        var abiertos = new List<string>();
        // EnviadorEnlace gets abiertos.Add as the action it calls with each link, so the test can
        // read every URL it would open.
        var avisos = new AvisoService(t.Gym, new EnviadorEnlace(abiertos.Add));

        var r = await avisos.EnviarAsync(t.Gym.EstadoDe(ana), TipoAviso.Pago);
        Assert.True(r.Exito);
        var url = Assert.Single(abiertos);
        // The phone «0414-1234567» becomes «584141234567»: the leading 0 is dropped and country
        // code 58 is added.
        Assert.StartsWith("https://wa.me/584141234567?text=", url);
        Assert.DoesNotContain(' ', url);
        // The message is URL-escaped; everything after the first '=' is decoded to compare the
        // readable text.
        var texto = Uri.UnescapeDataString(url[(url.IndexOf('=') + 1)..]);
        Assert.StartsWith("Hola Ana 👋, te escribimos de Mi Gimnasio. Te recordamos que tienes 2 meses (Feb, Mar) pendiente(s) por un total de $40,00.", texto);

        // A client with no phone fails without opening a link, so only Ana's reminder reaches the
        // history.
        Assert.False((await avisos.EnviarAsync(t.Gym.EstadoDe(sinTelefono), TipoAviso.Pago)).Exito);
        Assert.Single(abiertos);
        var (aviso, nombre) = Assert.Single(t.Store.AvisosRecientes());
        // The history row keeps the client name, the normalized phone, the exact text sent and the
        // channel used.
        Assert.Equal(("Ana Pérez", "584141234567", texto, ModoWhatsApp.Enlace), (nombre, aviso.Telefono, aviso.Mensaje, aviso.Canal));
        // UltimosAvisos is keyed by client id and reminder type, and holds the test clock's time
        // of the send.
        Assert.Equal(t.Ahora, t.Store.UltimosAvisos()[(ana.Id, TipoAviso.Pago)]);
    }

    [Fact]
    public async Task ApiCloudMandaLaPlantillaYDevuelveElErrorDeMeta()
    {
        using var t = new Entorno();
        t.Ahora = new(2026, 2, 1, 9, 0, 0);
        var ana = t.Socio();
        t.Ahora = new(2026, 3, 10, 9, 0, 0);
        // A tuple assignment sets both template names in one Configurar call.
        t.Configurar(c => (c.WhatsAppPlantillaPago, c.WhatsAppPlantillaAsistencia) = ("recordatorio_pago", "te_extranamos"));
        var meta = new MetaFalsa();
        var http = new HttpClient(meta);
        var avisos = new AvisoService(t.Gym, new EnviadorApiCloud(http, " token ", "1055", "es"));
        // Parametros parses the last request body, checks the recipient and the template name, and
        // returns the text of each parameter of the first component.
        List<string?> Parametros(string plantilla)
        {
            using var cuerpo = JsonDocument.Parse(meta.Cuerpo!);
            var p = cuerpo.RootElement.GetProperty("template");
            Assert.Equal("584141234567", cuerpo.RootElement.GetProperty("to").GetString());
            Assert.Equal(plantilla, p.GetProperty("name").GetString());
            return [.. p.GetProperty("components")[0].GetProperty("parameters").EnumerateArray().Select(x => x.GetProperty("text").GetString())];
        }

        Assert.True((await avisos.EnviarAsync(t.Gym.EstadoDe(ana), TipoAviso.Pago)).Exito);
        Assert.Equal((EnviadorApiCloud.UrlBase + "1055/messages", "Bearer token"), (meta.Url, meta.Autorizacion));
        // The payment template gets three values: first name, gym name and total owed.
        Assert.Equal(["Ana", "Mi Gimnasio", "$40,00"], Parametros("recordatorio_pago"));
        // Nunca ha venido: los días se cuentan desde la inscripción, como en el texto.
        await avisos.EnviarAsync(t.Gym.EstadoDe(ana), TipoAviso.Asistencia);
        // 37 is the span from February 1 to March 10: 28 days of February plus 9.
        Assert.Equal(["Ana", "Mi Gimnasio", "37"], Parametros("te_extranamos"));
        // The stored text is the readable message, even though the API call sent only the template
        // and its parameters.
        Assert.Contains("37 días sin venir", t.Store.AvisosRecientes(1)[0].Aviso.Mensaje);

        // From here on the handler answers 400 with an error body; the sender reports the status
        // and the error message in Detalle.
        meta.Respuesta = (HttpStatusCode.BadRequest, """{"error":{"message":"Template name does not exist","code":132001}}""");
        var mal = await new EnviadorApiCloud(http, "token", "1055", "es").EnviarAsync("584141234567", "hola", "otra", []);
        Assert.Equal((false, "WhatsApp respondió 400: Template name does not exist"), (mal.Exito, mal.Detalle));

        // With a blank token the send fails before any request, so the call count stays at 3:
        // payment, attendance and the 400 call.
        var sinToken = await new EnviadorApiCloud(http, " ", "1055", "es").EnviarAsync("584141234567", "hola", null, null);
        Assert.False(sinToken.Exito);
        Assert.Equal(3, meta.Llamadas);
    }

    /// <summary>Responde como la API de WhatsApp Cloud y guarda lo que le pidieron.</summary>
    private sealed class MetaFalsa : HttpMessageHandler
    {
        /// <summary>
        /// The default answer is a 200 with one message id; the test replaces it to simulate an
        /// error.
        /// </summary>
        public (HttpStatusCode Estado, string Json) Respuesta = (HttpStatusCode.OK, """{"messages":[{"id":"wamid.1"}]}""");
        public int Llamadas;
        public string? Url, Autorizacion, Cuerpo;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            // Each request overwrites the recorded URL, authorization header and body, so the
            // assertions always see the latest call.
            Llamadas++;
            (Url, Autorizacion) = (pedido.RequestUri!.ToString(), pedido.Headers.Authorization?.ToString());
            Cuerpo = await pedido.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(Respuesta.Estado) { Content = new StringContent(Respuesta.Json, Encoding.UTF8, "application/json") };
        }
    }
}
