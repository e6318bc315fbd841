using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace GymControl.Core;

/// <summary>
/// Motor de plantillas. Reemplaza las variables que el usuario puede poner en el texto
/// del mensaje: {nombre}, {apellido}, {gym}, {meses}, {monto}, {moneda}, {cuota}, {dias}.
/// </summary>
public static class PlantillaMensaje
{
    /// <summary>
    /// Amounts use this culture's N2 format, so the grouping and decimal marks follow es-VE rather
    /// than the machine's culture.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-VE");

    public static string Pago(EstadoCuenta e, Configuracion c)
        => Reemplazar(c.MensajePago, e, c, null);

    public static string Asistencia(EstadoCuenta e, Configuracion c, DateTime ahora)
    {
        // When DiasSinVenir gives null, the count falls back to whole days since enrollment, taken
        // from midnight of FechaInscripcion to ahora.Date.
        var dias = e.DiasSinVenir(ahora) ?? (int)(ahora.Date - e.Cliente.FechaInscripcion.ToDateTime(TimeOnly.MinValue)).TotalDays;
        return Reemplazar(c.MensajeAsistencia, e, c, dias);
    }

    public static string Para(TipoAviso tipo, EstadoCuenta e, Configuracion c, DateTime ahora)
        => tipo == TipoAviso.Pago ? Pago(e, c) : Asistencia(e, c, ahora);

    /// <summary>
    /// Each variable is matched without regard to case, so {Nombre} and {NOMBRE} are replaced too.
    /// Unknown braces stay as written, and {dias} becomes 0 when no count is passed.
    /// </summary>
    private static string Reemplazar(string plantilla, EstadoCuenta e, Configuracion c, int? dias)
        => plantilla
            .Replace("{nombre}", e.Cliente.Nombre, StringComparison.OrdinalIgnoreCase)
            .Replace("{apellido}", e.Cliente.Apellido, StringComparison.OrdinalIgnoreCase)
            .Replace("{gym}", c.NombreGym, StringComparison.OrdinalIgnoreCase)
            .Replace("{meses}", e.MesesTexto, StringComparison.OrdinalIgnoreCase)
            .Replace("{monto}", e.MontoAdeudado.ToString("N2", Es), StringComparison.OrdinalIgnoreCase)
            .Replace("{moneda}", c.Moneda, StringComparison.OrdinalIgnoreCase)
            .Replace("{cuota}", c.CuotaDe(e.Cliente).ToString("N2", Es), StringComparison.OrdinalIgnoreCase)
            .Replace("{dias}", (dias ?? 0).ToString(Es), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Los parámetros que Meta espera, en el mismo orden en que aparecen {1}, {2}, {3}
    /// en la plantilla. Meta no admite saltos de línea ni más de 4 espacios seguidos en
    /// un parámetro, así que aquí no se mete el texto libre: solo datos cortos.
    /// </summary>
    public static string[] ParametrosMeta(TipoAviso tipo, EstadoCuenta e, Configuracion c, DateTime ahora)
        => tipo == TipoAviso.Pago
            ? [e.Cliente.Nombre, c.NombreGym, c.Moneda + e.MontoAdeudado.ToString("N2", Es)]
            : [e.Cliente.Nombre, c.NombreGym, (e.DiasSinVenir(ahora) ?? (int)(ahora.Date - e.Cliente.FechaInscripcion.ToDateTime(TimeOnly.MinValue)).TotalDays).ToString(Es)];
}

public sealed record ResultadoEnvio(bool Exito, string Detalle);

/// <summary>Sin API oficial. Genera el enlace wa.me y lo abre; el envío final lo hace el usuario con un clic.</summary>
public sealed class EnviadorEnlace : IEnviadorWhatsApp
{
    private readonly Action<string> _abrirUrl;

    public EnviadorEnlace(Action<string> abrirUrl) => _abrirUrl = abrirUrl;

    public ModoWhatsApp Modo => ModoWhatsApp.Enlace;

    /// <summary>
    /// The message is percent-encoded so spaces, line breaks and &amp; survive inside the query
    /// string. The phone number is inserted as given.
    /// </summary>
    public static string ConstruirUrl(string telefono, string mensaje)
        => $"https://wa.me/{telefono}?text={Uri.EscapeDataString(mensaje)}";

    public Task<ResultadoEnvio> EnviarAsync(string telefono, string mensaje, string? plantillaMeta, string[]? parametrosMeta, CancellationToken ct = default)
    {
        _abrirUrl(ConstruirUrl(telefono, mensaje));
        // Success here only means the link was opened, because the user still has to press send.
        return Task.FromResult(new ResultadoEnvio(true, "Abierto en WhatsApp"));
    }
}

/// <summary>
/// WhatsApp Business Cloud API (Meta). Requiere plantillas aprobadas para mensajes fuera
/// de las 24 h; añade una dependencia de internet y de Meta.
/// </summary>
public sealed class EnviadorApiCloud : IEnviadorWhatsApp
{
    public const string UrlBase = "https://graph.facebook.com/v21.0/";

    private readonly HttpClient _http;
    private readonly string _token;
    private readonly string _phoneNumberId;
    private readonly string _idioma;

    public EnviadorApiCloud(HttpClient http, string token, string phoneNumberId, string idioma)
    {
        _http = http;
        _token = token;
        _phoneNumberId = phoneNumberId;
        _idioma = idioma;
    }

    public ModoWhatsApp Modo => ModoWhatsApp.ApiCloud;

    public async Task<ResultadoEnvio> EnviarAsync(string telefono, string mensaje, string? plantillaMeta, string[]? parametrosMeta, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_token) || string.IsNullOrWhiteSpace(_phoneNumberId))
            return new ResultadoEnvio(false, "Falta el token o el Phone Number ID de WhatsApp en Configuración.");

        // Con plantilla se envía la plantilla aprobada rellenando sus variables;
        // sin ella, se manda el texto libre, que solo vale dentro de la ventana de 24 h.
        object body;
        // A template name made only of spaces counts as absent, so the free-text body is sent
        // instead.
        if (!string.IsNullOrWhiteSpace(plantillaMeta))
        {
            body = new
            {
                messaging_product = "whatsapp",
                to = telefono,
                type = "template",
                template = new
                {
                    name = plantillaMeta.Trim(),
                    language = new { code = string.IsNullOrWhiteSpace(_idioma) ? "es" : _idioma.Trim() },
                    components = new object[]
                    {
                        new { type = "body", parameters = parametrosMeta!.Select(p => new { type = "text", text = p }).ToArray() }
                    }
                }
            };
        }
        else
        {
            body = new
            {
                messaging_product = "whatsapp",
                to = telefono,
                type = "text",
                text = new { preview_url = false, body = mensaje }
            };
        }

        // El header Authorization va en la propia request, no en el HttpClient compartido.
        using var req = new HttpRequestMessage(HttpMethod.Post, UrlBase + _phoneNumberId.Trim() + "/messages")
        {
            Content = JsonContent.Create(body)
        };

        try
        {
            // The token and the phone number ID are trimmed, so stray spaces pasted into
            // Configuración do not break the URL or the header.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.Trim());
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so the failure message can quote
            // Meta's error text.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
                return new ResultadoEnvio(true, "Enviado por la API de WhatsApp");

            return new ResultadoEnvio(false, $"WhatsApp respondió {(int)resp.StatusCode}: {MensajeError(json)}");
        }
        catch (HttpRequestException ex)
        {
            return new ResultadoEnvio(false, "Sin conexión con WhatsApp: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ResultadoEnvio(false, "WhatsApp no respondió a tiempo.");
        }
    }

    /// <summary>
    /// Returns error.message when the body is JSON that has that field. Otherwise it returns the
    /// raw body, cut to its first 200 characters.
    /// </summary>
    private static string MensajeError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? json;
        }
        catch (JsonException)
        {
            // cuerpo que no es JSON
        }
        // Non-JSON bodies, such as an HTML error page, are capped at 200 characters so the logged
        // detail stays short.
        return json.Length > 200 ? json[..200] : json;
    }
}

/// <summary>Envía un aviso usando el enviador configurado y deja constancia en el historial.</summary>
public sealed class AvisoService
{
    private readonly GymService _gym;
    private readonly IEnviadorWhatsApp _enviador;

    public AvisoService(GymService gym, IEnviadorWhatsApp enviador)
    {
        _gym = gym;
        _enviador = enviador;
    }

    public async Task<ResultadoEnvio> EnviarAsync(EstadoCuenta estado, TipoAviso tipo, CancellationToken ct = default)
    {
        var c = _gym.Config;
        // Numbers that cannot be normalized stop here, and no history entry is written for them.
        var telefono = TelefonoWhatsApp.Normalizar(estado.Cliente.Telefono, c.CodigoPais);
        if (telefono is null)
            return new ResultadoEnvio(false, $"{estado.Cliente.NombreCompleto} no tiene un teléfono válido.");

        var ahora = _gym.Ahora;
        // The text is built even in API mode with a template, because it is the one that gets
        // logged.
        var mensaje = PlantillaMensaje.Para(tipo, estado, c, ahora);
        // Meta exige plantillas aprobadas para los mensajes iniciados fuera de la
        // ventana de 24 h; cada tipo (aviso de pago / recordatorio) usa la propia.
        var plantilla = tipo == TipoAviso.Pago ? c.WhatsAppPlantillaPago : c.WhatsAppPlantillaAsistencia;
        var parametros = PlantillaMensaje.ParametrosMeta(tipo, estado, c, ahora);
        var resultado = await _enviador.EnviarAsync(telefono, mensaje, plantilla, parametros, ct);

        // Every attempt that reaches the sender is logged, failures included. The log stores the
        // text message even when a Meta template was what got sent.
        _gym.Store.RegistrarAviso(new AvisoEnviado
        {
            ClienteId = estado.Cliente.Id,
            FechaHora = ahora,
            Tipo = tipo,
            Canal = _enviador.Modo,
            Telefono = telefono,
            Mensaje = mensaje,
            Exito = resultado.Exito,
            Detalle = resultado.Detalle
        });
        return resultado;
    }
}
