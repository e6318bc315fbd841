namespace GymControl.Core;

/// KPIs para el dashboard, todo calculado al vuelo.
public sealed record ResumenGym(
    int ClientesActivos,
    int AlDia,
    int PorVencer,
    int Morosos,
    decimal DeudaTotal,
    decimal IngresosMes,
    decimal IngresosMesAnterior,
    int EntradasHoy,
    /// Activos que llevan más de N días sin venir.
    int Ausentes,
    /// Últimos meses, del más viejo al actual, para el sparkline.
    IReadOnlyList<(Periodo Mes, decimal Ingreso)> IngresosUltimosMeses,
    IReadOnlyList<(DateOnly Dia, int Entradas)> EntradasUltimosDias);
