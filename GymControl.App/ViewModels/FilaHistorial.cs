/*
 * Declares an immutable record for one row: six display strings and a success flag.
 */
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels
{
    public sealed record FilaHistorial(string Fecha, string Cliente, string Tipo, string Canal, string Resultado, bool Exito, string Mensaje);
}
