// STAND-IN: the online licence server cannot be had here. This replacement always refuses:
// no code is ever confirmed, so the licence only counts the payments the superuser registers.
using System.Net.Http;

namespace GymControl.App.Infra;

/// <summary>Respuesta de la comprobación del código de licencia.</summary>
public sealed record ComprobacionDeLicencia(bool Valida, DateOnly? Vence, string Mensaje);

/// <summary>Stand-in of the online licence check: it refuses every code.</summary>
public sealed class LicenciaEnLinea
{
    /// <summary>The client the real check would post with; the stand-in makes no call.</summary>
    public LicenciaEnLinea(HttpClient http) { }

    /// <summary>Identificador de este equipo, enviado con el código.</summary>
    public static string IdDeEstaMaquina() => Environment.MachineName;

    public Task<ComprobacionDeLicencia> ComprobarAsync(string codigo, string idMaquina)
        => Task.FromResult(new ComprobacionDeLicencia(false, null,
            "No se pudo confirmar el código de licencia en línea."));
}
