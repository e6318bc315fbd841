namespace GymControl.Core;

/// <summary>
/// Mecanismo de reconocimiento de un cliente al acercarse al control
/// (lector de huella, reconocimiento facial u otro).
/// </summary>
public interface IIdentificadorBiometrico
{
    MetodoAcceso Metodo { get; }
    string Nombre { get; }

    /// <summary>False si el lector no está disponible.</summary>
    bool Disponible { get; }

    /// <summary>Identifica al titular del dedo/rostro presentado y devuelve su Id. Null si no se reconoce o se cancela.</summary>
    Task<int?> IdentificarAsync(CancellationToken ct);

    /// <summary>Asocia el dedo/rostro actualmente presentado al cliente indicado.</summary>
    Task<bool> EnrolarAsync(int clienteId, CancellationToken ct);
}

/// <summary>
/// Canal de envío a los clientes: por enlace wa.me abierto por el usuario, o por la API oficial.
/// </summary>
public interface IEnviadorWhatsApp
{
    ModoWhatsApp Modo { get; }

    /// <summary>
    /// plantillaMeta and parametrosMeta matter only to the cloud API; the link sender ignores them.
    /// </summary>
    Task<ResultadoEnvio> EnviarAsync(string telefono, string mensaje,
        string? plantillaMeta, string[]? parametrosMeta, CancellationToken ct = default);
}
