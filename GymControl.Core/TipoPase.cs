namespace GymControl.Core;

/// <summary>
/// Pase esporádico; el valor de cada tipo es su duración en días.
/// </summary>
public enum TipoPase
{
    /// <summary>
    /// The numbers are durations in days, so changing one changes how long a pass lasts.
    /// </summary>
    Dia = 1,
    Semana = 7,
    Quincena = 15
}
