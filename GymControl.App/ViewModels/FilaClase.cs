/*
 * Immutable display rows pairing a group class or booking with preformatted text.
 */
using GymControl.Core;

namespace GymControl.App.ViewModels;

public sealed record FilaClase(ClaseGrupal C, string Nombre, string Horario, string Detalle);
public sealed record FilaReserva(ReservaClase R, string Socio, string Hora);
