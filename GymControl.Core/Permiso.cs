namespace GymControl.Core;

/// <summary>
/// Permisos del perfil administrador. Flags para que la Configuración
/// guarde un solo entero por perfil.
/// </summary>
[System.Flags]
public enum Permiso
{
    Ninguno        = 0,
    Panel          = 1 << 0,
    Clientes       = 1 << 1,
    Pagos          = 1 << 2,
    Acceso         = 1 << 3,
    Avisos         = 1 << 4,
    Configuracion  = 1 << 5,
    AnularPagos    = 1 << 6,
    Todos          = Panel | Clientes | Pagos | Acceso | Avisos | Configuracion | AnularPagos,
    /// <summary>Las pantallas de recepción.</summary>
    RecepcionBasica = Panel | Clientes | Pagos | Acceso
}
