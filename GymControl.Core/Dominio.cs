namespace GymControl.Core;

public enum EstadoLicencia
{
    SinActivar,
    Vigente,
    PorVencer,
    /// <summary>
    /// Gracia comes after PorVencer and before Vencida. RelojAtrasado is a state of its own, not a
    /// stage of expiry.
    /// </summary>
    Gracia,
    Vencida,
    RelojAtrasado
}

public enum TipoAviso
{
    Pago,
    Asistencia
}

/// <summary>Cómo se identifica a un cliente al acercarse al control.</summary>
public enum MetodoAcceso
{
    Pin,
    Cedula,
    Huella,
    Facial
}

/// <summary>Canal por el que se envían los avisos de WhatsApp.</summary>
public enum ModoWhatsApp
{
    Enlace,
    ApiCloud
}
