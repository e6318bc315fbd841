namespace GymControl.Core;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>Pago con los datos del cliente (para listados y recibo).</summary>
public sealed record PagoDetalle(Pago Pago, string Cliente, string Cedula);

/// <summary>Registro de ingreso al gimnasio (pasó por Pin o Huella).</summary>
public sealed class Asistencia
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public DateTime FechaHora { get; set; }
    /// <summary>
    /// The access method used for this single entry, recorded per check-in next to the configured
    /// MetodoAcceso.
    /// </summary>
    public MetodoAcceso Metodo { get; set; }
}

/// <summary>Cliente de la asistencia (para listados).</summary>
public sealed record AsistenciaDetalle(Asistencia Asistencia, string Cliente);

/// <summary>Aviso (WhatsApp) enviado o que se quiso enviar a un cliente.</summary>
public sealed class AvisoEnviado
{
    public int     Id        { get; set; }
    public int     ClienteId { get; set; }
    public DateTime FechaHora { get; set; }
    public TipoAviso Tipo    { get; set; }
    public ModoWhatsApp Canal { get; set; }
    public string  Telefono  { get; set; } = "";
    public string  Mensaje   { get; set; } = "";
    /// <summary>
    /// False records an attempt that did not send. Detalle can then hold the reason.
    /// </summary>
    public bool    Exito     { get; set; }
    public string? Detalle   { get; set; }
}

/// <summary>Configuración general (filas clave/valor, tipada).</summary>
public sealed class Configuracion
{
    // Gimnasio
    public string NombreGym         { get; set; } = "Mi Gimnasio";
    public string MensajeBienvenida { get; set; } = "¡Bienvenidos! Hoy es un gran día para entrenar.";
    public string Logo              { get; set; } = "";

    // Acceso
    public MetodoAcceso MetodoAcceso   { get; set; }
    public bool         UsarControlAcceso { get; set; } = true;
    /// <summary>
    /// This is the general fee. A client's own CuotaPersonal, when set, replaces it in CuotaDe.
    /// </summary>
    public decimal      CuotaMensual   { get; set; } = 20m;
    /// <summary>Precio del pase suelto por día (por defecto 3).</summary>
    public decimal      PrecioPaseDia     { get; set; } = 3m;
    /// <summary>Precio del pase suelto por semana (por defecto 8).</summary>
    public decimal      PrecioPaseSemana  { get; set; } = 8m;
    /// <summary>Precio del pase suelto por quincena (por defecto 12).</summary>
    public decimal      PrecioPaseQuincena { get; set; } = 12m;
    public string       Moneda         { get; set; } = "$";
    public int          DiaCorte       { get; set; } = 5;
    public int          LongitudPin    { get; set; } = 4;
    public int          DiasAusencia   { get; set; } = 7;
    public bool         BloquearMorosos { get; set; }

    // Notificaciones WhatsApp
    public string         CodigoPais                { get; set; } = "58";
    public ModoWhatsApp   ModoWhatsApp              { get; set; }
    public string         WhatsAppToken             { get; set; } = "";
    public string         WhatsAppPhoneNumberId     { get; set; } = "";
    public string         WhatsAppPlantillaPago     { get; set; } = "";
    public string         WhatsAppPlantillaAsistencia { get; set; } = "";
    public string         WhatsAppIdioma            { get; set; } = "es";
    /// <summary>
    /// The {nombre}, {gym}, {meses}, {moneda} and {monto} placeholders are kept literally in this
    /// text and filled in per client.
    /// </summary>
    public string MensajePago        { get; set; } =
        "Hola {nombre} 👋, te escribimos de {gym}. Te recordamos que tienes {meses} pendiente(s) por un total de {moneda}{monto}. ¡Te esperamos para seguir entrenando! 💪";
    /// <summary>
    /// The {dias} placeholder holds the number of days without a visit.
    /// </summary>
    public string MensajeAsistencia  { get; set; } =
        "Hola {nombre} 👋, en {gym} te extrañamos. Tienes {dias} días sin venir a entrenar. ¡Hoy es un buen día para volver! 💪";

    /// <summary>Cuota que aplica a un cliente: la personalizada o la general.</summary>
    public decimal CuotaDe(Cliente c) => c.CuotaPersonal ?? CuotaMensual;
}

/// <summary>Cuenta de acceso al programa y sus permisos.</summary>
public sealed class Usuario
{
    public int      Id            { get; set; }
    public string   NombreUsuario { get; set; } = "";
    public string   Nombre        { get; set; } = "";
    public string   Hash          { get; set; } = "";
    public string   Sal           { get; set; } = "";
    /// <summary>Conjunto de permisos. En el superusuario se ignora (tiene todos).</summary>
    public Permiso  Permisos      { get; set; }
    public bool     Activo        { get; set; } = true;
    public DateTime Creado        { get; set; }
    public DateTime? UltimoAcceso { get; set; }
}

/// <summary>Sesión en memoria: con quién se entró y qué puede hacer. No se almacena.</summary>
public sealed record Sesion(int UsuarioId, string Usuario, string Nombre,
                            bool EsSuper, Permiso Permisos)
{
    /// <summary>
    /// All the bits in p must be present, not just one. For example, asking for two combined flags
    /// when only one is held returns false. A superuser passes every check whatever Permisos holds.
    /// </summary>
    public bool Puede(Permiso p) => EsSuper || (Permisos & p) == p;
}

/// <summary>Resultado del intento de entrada a la llave.</summary>
public sealed record ResultadoEntrada(bool Ok, Sesion? Sesion, string Mensaje);

/// <summary>Pago de la licencia del programa.</summary>
public sealed class PagoLicencia
{
    public int      Id     { get; set; }
    public DateTime Fecha  { get; set; }
    /// <summary>Inicio del tramo que cubre este pago.</summary>
    public DateOnly Desde  { get; set; }
    /// <summary>Fin del tramo que cubre este pago.</summary>
    public DateOnly Hasta  { get; set; }
    /// <summary>
    /// The number of months paid in this row. Together with Desde and Hasta it describes the period
    /// covered.
    /// </summary>
    public int      Meses  { get; set; }
    public decimal  Monto  { get; set; }
    public string?  Nota   { get; set; }
    /// <summary>Comprobante de integridad: permite detectar si alguien editó la fila a mano.</summary>
    public string   Firma  { get; set; } = "";
}

/// <summary>Estado de la licencia, calculado a partir de los pagos registrados.</summary>
public sealed record InfoLicencia(EstadoLicencia Estado, DateOnly? Vence,
                                   int Dias, string Mensaje)
{
    /// <summary>
    /// Grace and about-to-expire states still allow entry. Any other state blocks it.
    /// </summary>
    public bool PermiteEntrar => Estado is EstadoLicencia.Vigente
                                        or EstadoLicencia.PorVencer
                                        or EstadoLicencia.Gracia;
    /// <summary>
    /// True for every non-Vigente state, including the ones that still allow entry, so a warning
    /// can show while PermiteEntrar is true.
    /// </summary>
    public bool HayAviso      => Estado != EstadoLicencia.Vigente;
}

/// <summary>Credencial del superusuario de la licencia, tal como se guarda en el equipo.</summary>
public sealed record CredencialSuper(string Hash, string Sal);

/// <summary>
/// Verificación de la clave con PBKDF2-SHA256, lenta de forma deliberada.
/// </summary>
public static class Claves
{
    /// <summary>
    /// Changing this value makes every stored hash fail to verify, because the count is not saved
    /// with each hash and Derivar always uses this constant.
    /// </summary>
    public const int Iteraciones = 100_000;

    public static (string Hash, string Sal) Crear(string clave)
    {
        // A fresh 16-byte random salt per call means two accounts with the same password get
        // different hashes. Base64 turns the 16 bytes into 24 characters.
        var salBytes = RandomNumberGenerator.GetBytes(16);
        // The derived key is always 32 bytes, so the stored hash is 44 Base64 characters.
        var hash = Derivar(clave, salBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salBytes));
    }

    /// <summary>
    /// Returns false, and never throws, when the stored hash or salt is not valid Base64.
    /// </summary>
    public static bool Verificar(string clave, string hash, string sal)
    {
        try
        {
            var esperado = Convert.FromBase64String(hash);
            // A null password is derived as the empty string, so it matches only a hash created
            // from "".
            var obtenido = Derivar(clave ?? "", Convert.FromBase64String(sal));
            // This compares in constant time, so the time taken does not show how many leading
            // bytes matched. A stored hash of a different length simply returns false.
            return CryptographicOperations.FixedTimeEquals(esperado, obtenido);
        }
        catch (FormatException)
        {
            return false; // hash o sal corruptos: se trata como clave incorrecta
        }
    }

    /// <summary>
    /// The password is encoded as UTF-8 before derivation. Any other encoding would give different
    /// bytes for accented characters and break existing hashes.
    /// </summary>
    private static byte[] Derivar(string clave, byte[] sal) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(clave),
            sal,
            Iteraciones,
            HashAlgorithmName.SHA256,
            outputLength: 32);
}
