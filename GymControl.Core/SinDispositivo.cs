namespace GymControl.Core;

/// Un gym sin lector biométrico instalado: no identifica ni enrola a nadie. Sin tablas
/// de casualidades disfrazadas de biometría: este proyecto no imita lectores que cuestan caro.
public sealed class SinDispositivo(MetodoAcceso metodo) : IIdentificadorBiometrico
{
    public MetodoAcceso Metodo { get; } = metodo;
    public string Nombre => Metodo == MetodoAcceso.Huella
        ? "Lector de huella"
        : "Cámara de reconocimiento facial";

    /// <summary>
    /// Always false, so callers can tell there is no reader before calling the identify or enrol
    /// methods, which never match anyone.
    /// </summary>
    public bool Disponible => false;

    public Task<int?> IdentificarAsync(CancellationToken ct)
        => Task.FromResult<int?>(null);

    public Task<bool> EnrolarAsync(int clienteId, CancellationToken ct)
        => Task.FromResult(false);
}
