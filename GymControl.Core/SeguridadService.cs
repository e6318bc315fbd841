/*
 * Handles staff sign-in, user accounts that only the superuser may manage, and the monthly licence
 * state. Entrar checks an in-memory failure streak and verifies the password through Claves. For
 * staff users it then requires an active account and a Licencia result that permits entry.
 * Licencia first compares today with a signed last-seen date to catch a clock set back. It then
 * takes the latest end date from the HMAC-signed payment records and the signed online licence
 * kept in GymStore. Values whose signature does not verify are ignored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GymControl.Core;

/// <summary>
/// Cuentas del personal, sus permisos y la licencia de Pulso.
///
/// • Un nombre de usuario distinto de «su» entra con los permisos que el administrador
///   le marcó, y solo mientras la licencia de Pulso lo permita.
/// • «su» entra como superusuario y siempre. No se registra en la base de datos: su hash
///   y su sal van escritos dentro del programa.
///
/// Para notar un reloj atrasado se guarda, firmada, la última fecha en que se usó el programa.
/// </summary>
public sealed class SeguridadService
{
    /// <summary>Nombre de usuario del superusuario. No se puede usar para un empleado.</summary>
    public const string UsuarioSuper = "su";

    /// <summary>Intentos fallidos seguidos antes de poner a esperar.</summary>
    public const int MaxFallos = 5;

    /// <summary>Días después del vencimiento en que todavía se puede entrar.</summary>
    public const int DiasGracia = 3;

    /// <summary>Días antes del vencimiento en que se empieza a avisar.</summary>
    public const int DiasAviso = 5;

    /// <summary>Largo mínimo de una contraseña.</summary>
    public const int LargoMinimoClave = 6;

    /// <summary>Tiempo de espera por seguir tecleando la clave mala.</summary>
    public static readonly TimeSpan Bloqueo = TimeSpan.FromSeconds(30);

    // Última fecha vista, firmada, para notar si el reloj de la computadora se atrasa.
    private const string ClaveFechaVista = "_UltimaFechaVista";

    /// <summary>El «su» de este código: solo el hash y la sal.</summary>
    private static readonly CredencialSuper SuperFijo = new(
        "PLACEHOLDERHASH=",
        "PLACEHOLDERSALT=");

    /// <summary>Clave con la que se firman los registros de pago.</summary>
    private static readonly byte[] ClaveFirma = Convert.FromBase64String("PLACEHOLDERKEY==");

    /// <summary>
    /// Every text that gets signed is formatted with the invariant culture, so a signature computed
    /// on one machine verifies on another.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-VE");

    private readonly GymStore _store;
    /// <summary>
    /// Every date and time in this class comes from this clock, including the lockout window and
    /// the licence day count.
    /// </summary>
    private readonly Func<DateTime> _reloj;
    private readonly CredencialSuper _super;
    /// <summary>
    /// The key is the user name, compared case-insensitively, so "Ana" and "ana" share one streak.
    /// It holds the failure count and when the streak expires; it lives only in this instance and
    /// is empty after a restart.
    /// </summary>
    private readonly Dictionary<string, (int Fallos, DateTime Hasta)> _fallos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Valor guardado con el código de licencia en línea y su vencimiento.</summary>
    private const string ClaveLicenciaEnLinea = "LicenciaEnLinea";

    /// <summary>
    /// The public constructor always uses the built-in superuser credential.
    /// </summary>
    public SeguridadService(GymStore store, Func<DateTime> reloj)
        : this(store, reloj, SuperFijo) { }

    /// <summary>Para las pruebas, con otra credencial de superusuario.</summary>
    internal SeguridadService(GymStore store, Func<DateTime> reloj, CredencialSuper super)
    {
        _store = store;
        _reloj = reloj;
        _super = super;
    }

    /// <summary>
    /// Drops the time of day, so licence and last-seen comparisons are in whole days.
    /// </summary>
    private DateOnly Hoy => DateOnly.FromDateTime(_reloj());

    // ---------- acceso ----------

    public ResultadoEntrada Entrar(string usuario, string clave)
    {
        usuario = (usuario ?? "").Trim();
        if (usuario.Length == 0) return Falla("Escribe tu usuario.");
        if (string.IsNullOrEmpty(clave)) return Falla("Escribe tu contraseña.");

        var ahora = _reloj();
        // The block applies only while the count is at MaxFallos and the window is open. Example:
        // a fifth failure at 10:00:00 sets Hasta to 10:00:30, and a try at 10:00:10 reports 20
        // seconds. Rejected tries here do not call Fallo, so they do not extend the wait.
        if (_fallos.TryGetValue(usuario, out var intentos) && intentos.Fallos >= MaxFallos
            && ahora < intentos.Hasta)
            return Falla($"Demasiados intentos. Espera {Math.Ceiling((intentos.Hasta - ahora).TotalSeconds)} segundos.");

        // The superuser is matched before the store is searched and skips the active and licence
        // checks.
        if (string.Equals(usuario, UsuarioSuper, StringComparison.OrdinalIgnoreCase))
        {
            if (!Claves.Verificar(clave, _super.Hash, _super.Sal)) return Fallo(usuario, ahora);
            _fallos.Remove(usuario);
            RegistrarFechaVista();
            return new ResultadoEntrada(true,
                new Sesion(0, UsuarioSuper, "Superusuario", true, Permiso.Todos), "");
        }

        var u = _store.BuscarUsuario(usuario);
        // An unknown name and a wrong password take the same path and message.
        if (u is null || !Claves.Verificar(clave, u.Hash, u.Sal)) return Fallo(usuario, ahora);
        // The streak is cleared as soon as the password is right, even if entry is then refused
        // for an inactive account or the licence.
        _fallos.Remove(usuario);

        // Checked after the password, so only someone who knows the password learns the account is
        // disabled.
        if (!u.Activo)
            return Falla("Este usuario está desactivado. Habla con el administrador.");

        var lic = Licencia();
        if (!lic.PermiteEntrar) return Falla(lic.Mensaje);

        // UltimoAcceso is saved only when entry succeeds.
        u.UltimoAcceso = ahora;
        _store.GuardarUsuario(u);
        RegistrarFechaVista();
        return new ResultadoEntrada(true,
            new Sesion(u.Id, u.NombreUsuario, u.Nombre, false, u.Permisos), "");
    }

    private static ResultadoEntrada Falla(string mensaje) => new(false, null, mensaje);

    /// <summary>Cuenta el fallo y muestra el mensaje del intento que toque.</summary>
    private ResultadoEntrada Fallo(string usuario, DateTime ahora)
    {
        // The count carries on only if the previous failure's window is still open, and each
        // failure restarts that window. Example: failures at 0 s, 20 s and 45 s count 1, 2 and 3,
        // while a failure at 80 s starts again at 1.
        var fallos = (_fallos.TryGetValue(usuario, out var intentos) && ahora < intentos.Hasta
            ? intentos.Fallos : 0) + 1;
        _fallos[usuario] = (fallos, ahora + Bloqueo);
        // The failure that reaches MaxFallos already answers with the wait message.
        return fallos >= MaxFallos
            ? Falla($"Demasiados intentos. Espera {Bloqueo.TotalSeconds:0} segundos.")
            : Falla("Usuario o contraseña incorrectos.");
    }

    // ---------- usuarios (superusuario) ----------

    public List<Usuario> Usuarios(Sesion quien)
    {
        ExigirSuper(quien);
        return _store.ObtenerUsuarios();
    }

    public Usuario CrearUsuario(Sesion quien, string usuario, string nombre, string clave, Permiso permisos)
    {
        ExigirSuper(quien);
        usuario = ValidarUsuario(usuario);
        ValidarClave(clave);

        var (hash, sal) = Claves.Crear(clave);
        return _store.GuardarUsuario(new Usuario
        {
            NombreUsuario = usuario,
            Nombre = ValidarNombre(nombre),
            Hash = hash,
            Sal = sal,
            Permisos = ValidarPermisos(permisos),
            Activo = true,
            Creado = _reloj()
        });
    }

    public Usuario ActualizarUsuario(Sesion quien, int id, string nombre, Permiso permisos, bool activo)
    {
        ExigirSuper(quien);
        var u = _store.ObtenerUsuarios().FirstOrDefault(x => x.Id == id)
            ?? throw new ArgumentException("Ese usuario ya no existe.");
        u.Nombre = ValidarNombre(nombre);
        u.Permisos = ValidarPermisos(permisos);
        u.Activo = activo;
        return _store.GuardarUsuario(u);
    }

    /// <summary>
    /// The superuser sets any user's password without the old one.
    /// </summary>
    public void CambiarClave(Sesion quien, int id, string nueva)
    {
        ExigirSuper(quien);
        ValidarClave(nueva);
        var u = _store.ObtenerUsuarios().FirstOrDefault(x => x.Id == id)
            ?? throw new ArgumentException("Ese usuario ya no existe.");
        (u.Hash, u.Sal) = Claves.Crear(nueva);
        _store.GuardarUsuario(u);
    }

    public void CambiarMiClave(Sesion quien, string actual, string nueva)
    {
        // The superuser's credential is built into the class, so there is no stored row to change.
        if (quien.EsSuper)
            throw new InvalidOperationException("La contraseña del superusuario es fija.");
        var u = _store.ObtenerUsuarios().FirstOrDefault(x => x.Id == quien.UsuarioId)
            ?? throw new ArgumentException("Tu usuario ya no existe.");
        if (!Claves.Verificar(actual, u.Hash, u.Sal))
            throw new ArgumentException("La contraseña actual no es correcta.");
        // The current password is checked first, so a wrong current password is reported even when
        // the new one is also too short.
        ValidarClave(nueva);
        (u.Hash, u.Sal) = Claves.Crear(nueva);
        _store.GuardarUsuario(u);
    }

    private static void ExigirSuper(Sesion quien)
    {
        // A null session counts as not superuser.
        if (quien is null || !quien.EsSuper)
            throw new UnauthorizedAccessException("Solo el superusuario puede hacer esto.");
    }

    private static string ValidarUsuario(string usuario)
    {
        usuario = (usuario ?? "").Trim();
        if (usuario.Length is < 3 or > 30)
            throw new ArgumentException("El usuario debe tener entre 3 y 30 caracteres.");
        // IsAsciiLetterOrDigit rejects accented letters and spaces.
        if (!usuario.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new ArgumentException(
                "El usuario solo puede tener letras sin acento, números, punto, guion o guion bajo.");
        // Entrar matches "su" ignoring case, so a stored "SU" could never sign in.
        if (string.Equals(usuario, UsuarioSuper, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Ese nombre de usuario está reservado.");
        return usuario;
    }

    private static string ValidarNombre(string nombre)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) throw new ArgumentException("Escribe el nombre de la persona.");
        return nombre;
    }

    private static void ValidarClave(string clave)
    {
        if ((clave ?? "").Length < LargoMinimoClave)
            throw new ArgumentException($"La contraseña debe tener al menos {LargoMinimoClave} caracteres.");
    }

    /// <summary>
    /// Sin Pagos no se puede marcar AnularPagos, y ha de quedar al menos otra pantalla marcada.
    /// </summary>
    private static Permiso ValidarPermisos(Permiso permisos)
    {
        permisos &= Permiso.Todos;
        if (!permisos.HasFlag(Permiso.Pagos))
            permisos &= ~Permiso.AnularPagos;
        // Example: AnularPagos alone loses that flag above and leaves nothing, so it throws. Pagos
        // plus AnularPagos passes.
        if ((permisos & ~Permiso.AnularPagos) == 0)
            throw new ArgumentException("Marca al menos una pantalla que pueda ver.");
        return permisos;
    }

    // ---------- licencia ----------

    /// <summary>Estado de la mensualidad de Pulso a esta hora.</summary>
    public InfoLicencia Licencia()
    {
        var hoy = Hoy;

        var vista = FechaVista();
        // One day of lag is tolerated. If the last seen date is the 10th, the 9th passes and the
        // 8th gives RelojAtrasado. This check comes before the payments, so valid payments do not
        // bypass it.
        if (vista is { } vistaHasta && hoy < vistaHasta.AddDays(-1))
            return new InfoLicencia(EstadoLicencia.RelojAtrasado, null, 0,
                $"La fecha de la computadora ({hoy.ToString("dd/MM/yyyy", Es)}) está atrasada. " +
                "Corrígela para seguir usando Pulso.");

        // Only payments whose signature verifies count toward the licence.
        var pagos = _store.PagosDeLicencia().Where(FirmaValida).ToList();
        var enLinea = VenceEnLinea();
        if (pagos.Count == 0 && enLinea is null)
            return new InfoLicencia(EstadoLicencia.SinActivar, null, 0,
                "Pulso no está activado. El administrador debe registrar la mensualidad o activar el código de licencia.");

        // The array Max skips nulls. The check above guarantees at least one date, so Value cannot
        // fail.
        var hasta = new[] { pagos.Count > 0 ? pagos.Max(p => p.Hasta) : (DateOnly?)null, enLinea }.Max()!.Value;
        var dias = hasta.DayNumber - hoy.DayNumber;
        var fecha = hasta.ToString("d 'de' MMMM", Es);

        // More than 5 days is Vigente, 0 to 5 is PorVencer, -1 to -3 is Gracia and lower is
        // Vencida. Example: dias -1 says two days remain, and -3 says today is the last day. The
        // bounds are literals, so editing DiasAviso or DiasGracia does not move them.
        return dias switch
        {
            > 5  => new InfoLicencia(EstadoLicencia.Vigente, hasta, dias, $"Licencia al día hasta el {fecha}."),
            > 1  => new InfoLicencia(EstadoLicencia.PorVencer, hasta, dias, $"La mensualidad de Pulso vence en {dias} días ({fecha})."),
            1    => new InfoLicencia(EstadoLicencia.PorVencer, hasta, dias, $"La mensualidad de Pulso vence mañana ({fecha})."),
            0    => new InfoLicencia(EstadoLicencia.PorVencer, hasta, dias, "La mensualidad de Pulso vence hoy."),
            >= -3 => new InfoLicencia(EstadoLicencia.Gracia, hasta, dias,
                $"La mensualidad de Pulso venció el {fecha}. " +
                (3 + dias == 0 ? "Hoy es el último día para renovarla." : $"Quedan {3 + dias} días para renovarla.")),
            _    => new InfoLicencia(EstadoLicencia.Vencida, hasta, dias,
                $"La mensualidad de Pulso venció el {fecha}. Pide al administrador que la renueve.")
        };
    }

    public List<PagoLicencia> PagosLicencia(Sesion quien)
    {
        ExigirSuper(quien);
        // Unlike Licencia, this list is not filtered by signature.
        return _store.PagosDeLicencia();
    }

    /// <summary>Desde qué día empezaría el próximo pago sin que se solape con lo ya cubierto.</summary>
    public DateOnly InicioSiguientePago()
    {
        var hoy = Hoy;
        var pagos = _store.PagosDeLicencia().Where(FirmaValida).ToList();
        if (pagos.Count == 0) return hoy;
        var hasta = pagos.Max(p => p.Hasta);
        // A payment that ended at most three days ago continues from the day after its end, so
        // grace days are paid for. Otherwise the next payment starts today. Example: an end on the
        // 10th gives the 11th when today is the 13th, but gives the 14th when today is the 14th.
        // The online licence is not considered here.
        return hasta >= hoy.AddDays(-3) ? hasta.AddDays(1) : hoy;
    }

    public PagoLicencia RegistrarPagoLicencia(Sesion quien, int meses, decimal monto, string? nota)
    {
        ExigirSuper(quien);
        // A zero amount is accepted.
        if (meses is < 1 or > 24) throw new ArgumentException("Los meses deben estar entre 1 y 24.");
        if (monto < 0) throw new ArgumentException("El monto no puede ser negativo.");

        var desde = InicioSiguientePago();
        var pago = new PagoLicencia
        {
            Fecha = _reloj(),
            Desde = desde,
            Hasta = desde.AddMonths(meses).AddDays(-1),
            Meses = meses,
            Monto = Math.Round(monto, 2),
            Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim()
        };
        // Signed only after every field is final. Monto is already rounded. Nota and Id are not
        // part of the signed text, but changing any signed field later voids the payment.
        pago.Firma = Firmar(TextoPago(pago));
        RegistrarFechaVista();
        return _store.RegistrarPagoLicencia(pago);
    }

    public void AnularPagoLicencia(Sesion quien, int id)
    {
        ExigirSuper(quien);
        _store.AnularPagoLicencia(id);
    }

    public bool FirmaValida(PagoLicencia p) => FirmaCorrecta(TextoPago(p), p.Firma);

    /// <summary>
    /// Fields are joined with pipes. Fecha is cut to whole seconds, and the amount is written as
    /// whole cents, so 12.50 becomes "1250".
    /// </summary>
    private static string TextoPago(PagoLicencia p) => string.Join('|',
        p.Fecha.ToString("yyyy-MM-ddTHH:mm:ss", Inv),
        p.Desde.ToString("yyyy-MM-dd", Inv),
        p.Hasta.ToString("yyyy-MM-dd", Inv),
        p.Meses.ToString(Inv),
        ((long)Math.Round(p.Monto * 100)).ToString(Inv));

    // ---------- fecha de la computadora ----------

    public void RegistrarFechaVista()
    {
        var hoy = Hoy;
        // The stored date only moves forward. A missing or badly signed value yields null and is
        // overwritten with today.
        if (FechaVista() is { } desde && desde >= hoy) return;
        var texto = hoy.ToString("yyyy-MM-dd", Inv);
        // Stored as "date|signature". The "vista|" prefix makes this signed text differ from the
        // online licence's, so a value copied between the two keys does not verify.
        _store.GuardarValor(ClaveFechaVista, texto + "|" + Firmar("vista|" + texto));
    }

    /// <summary>Último día en que se usó el programa; null si no hay o está falsificado.</summary>
    private DateOnly? FechaVista()
    {
        var partes = _store.LeerValor(ClaveFechaVista)?.Split('|');
        // A wrong part count or a bad signature gives null, which Licencia treats as no date and
        // skips the clock check.
        if (partes is null || partes.Length != 2 || !FirmaCorrecta("vista|" + partes[0], partes[1]))
            return null;
        return DateOnly.TryParseExact(partes[0], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Guarda firmados el código de licencia y su vencimiento.</summary>
    public void GuardarLicenciaEnLinea(string codigo, DateOnly vence)
    {
        // The code is trimmed and uppercased before signing. A code that contains '|' splits into
        // extra parts and is read back as null.
        var texto = codigo.Trim().ToUpperInvariant() + "|" + vence.ToString("yyyy-MM-dd", Inv);
        _store.GuardarValor(ClaveLicenciaEnLinea, texto + "|" + Firmar("enlinea|" + texto));
    }

    private DateOnly? VenceEnLinea() => LeerLicenciaEnLinea()?.vence;

    public string? CodigoEnLinea() => LeerLicenciaEnLinea()?.codigo;

    private (string codigo, DateOnly vence)? LeerLicenciaEnLinea()
    {
        var partes = _store.LeerValor(ClaveLicenciaEnLinea)?.Split('|');
        // Both the code and the expiry are signed together, so altering either one makes the whole
        // value unreadable.
        if (partes is null || partes.Length != 3 || !FirmaCorrecta("enlinea|" + partes[0] + "|" + partes[1], partes[2]))
            return null;
        return DateOnly.TryParseExact(partes[1], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var vence)
            ? (partes[0], vence) : null;
    }

    private static string Firmar(string texto)
        => Convert.ToBase64String(HMACSHA256.HashData(ClaveFirma, Encoding.UTF8.GetBytes(texto)));

    private static bool FirmaCorrecta(string texto, string firma)
    {
        try
        {
            // FixedTimeEquals returns false for differing lengths, which covers a null signature.
            // A malformed Base64 string is caught below and also gives false.
            return CryptographicOperations.FixedTimeEquals(
                HMACSHA256.HashData(ClaveFirma, Encoding.UTF8.GetBytes(texto)),
                Convert.FromBase64String(firma ?? ""));
        }
        catch (FormatException) { return false; }
    }
}
