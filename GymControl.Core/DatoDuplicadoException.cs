namespace GymControl.Core;

/// <summary>
/// El código o la cédula ya los tiene otro cliente.
/// </summary>
public sealed class DatoDuplicadoException : Exception
{
    /// <summary>
    /// The message is shown to the user as given.
    /// </summary>
    public DatoDuplicadoException(string mensaje) : base(mensaje) { }
}
