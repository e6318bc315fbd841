/*
 * Immutable access-check result carrying allow flag, title, message, optional client and account
 * state.
 */
namespace GymControl.Core;

public sealed record ResultadoAcceso(bool Permitido, string Titulo, string Mensaje, Cliente? Cliente = null, EstadoCuenta? Estado = null);
