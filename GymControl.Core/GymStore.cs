/*
 * Stores a gym's clients, monthly payments, attendance, notices sent, settings, users, license
 * payments, passes, freezes, body measurements, shop sales and group classes in one SQLite file.
 * The constructor resolves the path, builds a pooled connection string and runs the schema
 * scripts, which can safely run again on an existing file. After that, each data-access method
 * opens its own connection through Abrir (directly or through Leer, Insertar or Cambiar), runs
 * parameterized SQL and disposes the connection, so calls share no connection or transaction.
 * Dates are stored as fixed-width invariant text, so text comparisons, MAX and ORDER BY follow
 * chronological order. Money goes through ACentavos and DeCentavos as whole cents. Batches of
 * payments, settings, sales and sale reversals each run inside a single transaction.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace GymControl.Core;

/// <summary>
/// Almacén Sqlite. Una conexión por operación (Microsoft.Data.Sqlite aprovecha la agrupación
/// de conexiones), transacciones solo donde hacen falta y fechas guardadas como texto ISO.
/// El dinero se guarda en centavos para no pelear con los decimales.
/// </summary>
public sealed class GymStore
{
    /// <summary>
    /// Invariant culture is used for every date, number and time text written or parsed here.
    /// Stored text therefore doesn't depend on the machine's regional settings: a decimal is
    /// written as "12.5", never "12,5".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Date-only text is zero-padded and fixed-width, so lexical order equals chronological order.
    /// The range filters, MAX and ORDER BY clauses below rely on this.
    /// </summary>
    private const string FechaFmt = "yyyy-MM-dd";
    /// <summary>
    /// Date-time text has seconds and no offset. A value such as "…T08:05:00" sorts after the bare
    /// "yyyy-MM-dd" of the same day because it starts with that string. This lets date-only bounds
    /// filter date-time columns.
    /// </summary>
    private const string FechaHoraFmt = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Built once in the constructor and reused by every Abrir call. With Pooling on, repeated
    /// opens reuse physical connections instead of reopening the file each time.
    /// </summary>
    private readonly string _cadena;

    /// <summary>Ruta real del archivo de datos (resuelta a ruta absoluta).</summary>
    public string RutaArchivo { get; }

    public GymStore(string rutaArchivo)
    {
        // The path is resolved before anything else because both the directory creation and the
        // connection string use it. Every later open then targets the same file regardless of the
        // current working directory.
        RutaArchivo = Path.GetFullPath(rutaArchivo);
        // Creates any missing parent folders so SQLite can create the database file on first open.
        // Folders that already exist are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(RutaArchivo)!);
        // Pooling is explicitly on here, in contrast to the backup connection in Respaldar.
        _cadena = new SqliteConnectionStringBuilder { DataSource = RutaArchivo, Pooling = true }.ToString();
        // Runs on every construction. Because every statement uses IF NOT EXISTS, running it
        // against an existing file keeps its data.
        CrearEsquema();
    }

    // ------------------------------------------------------------ conexión

    private SqliteConnection Abrir()
    {
        var cn = new SqliteConnection(_cadena);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // SQLite's foreign-key enforcement is a per-connection setting that is off by default, so
        // it is switched on for every connection handed out. Without it, the REFERENCES clauses in
        // both schema scripts would not be checked, and deleting a client with payments would be
        // allowed.
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        // The caller owns the returned open connection and must dispose it; every caller in this
        // class does so with using.
        return cn;
    }

    private void CrearEsquema()
    {
        using var cn = Abrir();
        // The whole script is one command text, and ExecuteNonQuery runs each statement in it. WAL
        // journal mode is persisted in the file, and user_version writes 2 into the file header.
        // The partial unique index on Pin ignores NULL and empty PINs, so any number of clients
        // may have none. UNIQUE(ClienteId, Anio, Mes) allows one payment per client and month.
        // Usuario uses COLLATE NOCASE, so both uniqueness and lookups ignore ASCII letter case.
        // Money columns hold integer cents.
        Ejecutar(cn, """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS Clientes(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Nombre TEXT NOT NULL,
                Apellido TEXT NOT NULL,
                Cedula TEXT NOT NULL UNIQUE,
                Telefono TEXT NOT NULL DEFAULT '',
                Pin TEXT NULL,
                FechaInscripcion TEXT NOT NULL,
                CobrarDesde TEXT NOT NULL,
                Activo INTEGER NOT NULL DEFAULT 1,
                CuotaPersonalCent INTEGER NULL,
                Notas TEXT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS UX_Clientes_Pin ON Clientes(Pin) WHERE Pin IS NOT NULL AND Pin <> '';
            CREATE TABLE IF NOT EXISTS Pagos(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
                Anio INTEGER NOT NULL,
                Mes INTEGER NOT NULL,
                MontoCent INTEGER NOT NULL,
                Fecha TEXT NOT NULL,
                Metodo TEXT NOT NULL,
                Referencia TEXT NULL,
                UNIQUE(ClienteId, Anio, Mes));
            CREATE INDEX IF NOT EXISTS IX_Pagos_Fecha ON Pagos(Fecha);
            CREATE TABLE IF NOT EXISTS Asistencias(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
                FechaHora TEXT NOT NULL,
                Metodo TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS IX_Asistencias_Fecha ON Asistencias(FechaHora);
            CREATE INDEX IF NOT EXISTS IX_Asistencias_Cliente ON Asistencias(ClienteId, FechaHora);
            CREATE TABLE IF NOT EXISTS Avisos(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
                FechaHora TEXT NOT NULL,
                Tipo TEXT NOT NULL,
                Canal TEXT NOT NULL,
                Telefono TEXT NOT NULL,
                Mensaje TEXT NOT NULL,
                Exito INTEGER NOT NULL,
                Detalle TEXT NULL);
            CREATE INDEX IF NOT EXISTS IX_Avisos_Cliente ON Avisos(ClienteId, FechaHora);
            CREATE TABLE IF NOT EXISTS Configuracion(Clave TEXT PRIMARY KEY, Valor TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS Usuarios(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Usuario TEXT NOT NULL UNIQUE COLLATE NOCASE,
                Nombre TEXT NOT NULL,
                Hash TEXT NOT NULL,
                Sal TEXT NOT NULL,
                Permisos INTEGER NOT NULL,
                Activo INTEGER NOT NULL DEFAULT 1,
                Creado TEXT NOT NULL,
                UltimoAcceso TEXT NULL);
            CREATE TABLE IF NOT EXISTS PagosLicencia(
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Fecha TEXT NOT NULL,
                Desde TEXT NOT NULL,
                Hasta TEXT NOT NULL,
                Meses INTEGER NOT NULL,
                MontoCent INTEGER NOT NULL,
                Nota TEXT NULL,
                Firma TEXT NOT NULL);
            PRAGMA user_version = 2;
            """);

        // Runs the second script on the same connection, so every table exists before the
        // constructor returns. Measurements are kept as TEXT so decimals round-trip exactly. A
        // NULL Existencia marks a product whose stock is not tracked. UNIQUE(ClaseId, ClienteId,
        // Fecha) allows one booking per client for each class date.
        CrearEsquemaDeMembresias(cn);
    }

    // ============================================================== usuarios y licencia

    public List<Usuario> ObtenerUsuarios()
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Returns all users, inactive ones included, sorted by display name. LeerUsuarios maps the
        // rows.
        cmd.CommandText = "SELECT * FROM Usuarios ORDER BY Nombre";
        return LeerUsuarios(cmd);
    }

    /// <summary>Búsqueda sin distinguir mayúsculas de minúsculas (COLLATE NOCASE).</summary>
    public Usuario? BuscarUsuario(string usuario)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Usuarios WHERE Usuario = $u LIMIT 1";
        // A null input becomes empty and surrounding spaces are trimmed before comparing. Because
        // the column is NOCASE, "Admin" and "admin" find the same row; SQLite's NOCASE folds only
        // ASCII letters.
        cmd.Parameters.AddWithValue("$u", (usuario ?? "").Trim());
        return LeerUsuarios(cmd).FirstOrDefault();
    }

    public Usuario GuardarUsuario(Usuario u)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // An Id of 0 selects INSERT; any other Id updates that row. Both statements end in
        // RETURNING Id, so a single ExecuteScalar yields the key. Creado appears only in the
        // INSERT, so an update keeps the original creation time.
        cmd.CommandText = u.Id == 0
            ? "INSERT INTO Usuarios(Usuario, Nombre, Hash, Sal, Permisos, Activo, Creado, UltimoAcceso)\n" +
              "VALUES($u, $n, $h, $s, $p, $a, $c, $ua) RETURNING Id;"
            : "UPDATE Usuarios SET Usuario=$u, Nombre=$n, Hash=$h, Sal=$s, Permisos=$p, Activo=$a, UltimoAcceso=$ua\n" +
              "WHERE Id=$id RETURNING Id;";
        // The login name is stored trimmed. Combined with the NOCASE unique rule, "ana " and "ANA"
        // count as the same login.
        cmd.Parameters.AddWithValue("$u", u.NombreUsuario.Trim());
        cmd.Parameters.AddWithValue("$n", u.Nombre.Trim());
        cmd.Parameters.AddWithValue("$h", u.Hash);
        cmd.Parameters.AddWithValue("$s", u.Sal);
        cmd.Parameters.AddWithValue("$p", (int)u.Permisos);
        cmd.Parameters.AddWithValue("$a", u.Activo ? 1 : 0);
        // Bound in both cases, but only the INSERT text refers to $c.
        cmd.Parameters.AddWithValue("$c", u.Creado.ToString(FechaHoraFmt, Inv));
        // A missing last access is stored as SQL NULL, which LeerUsuarios turns back into null.
        cmd.Parameters.AddWithValue("$ua", u.UltimoAcceso is { } ua ? ua.ToString(FechaHoraFmt, Inv) : DBNull.Value);
        // Only the UPDATE text refers to $id; for an insert it is carried along unused.
        cmd.Parameters.AddWithValue("$id", u.Id);
        try
        {
            // If an UPDATE matches no row, RETURNING produces nothing and ExecuteScalar returns
            // null. Convert.ToInt32 turns that null into 0, so u.Id becomes 0.
            u.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // SQLite result code 19 means a constraint was violated. The UNIQUE NOCASE rule on
            // Usuario raises it when the login is already taken, and it is rethrown as
            // DatoDuplicadoException naming the trimmed login.
            throw new DatoDuplicadoException($"Ya existe el usuario «{u.NombreUsuario.Trim()}».");
        }
        return u;
    }

    private static List<Usuario> LeerUsuarios(SqliteCommand cmd)
    {
        var lista = new List<Usuario>();
        // The reader runs on the caller's still-open connection, which is disposed only after this
        // method returns. Columns are looked up by name, so the column order of SELECT * does not
        // matter.
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Usuario
            {
                Id = r.GetInt32(r.GetOrdinal("Id")),
                NombreUsuario = r.GetString(r.GetOrdinal("Usuario")),
                Nombre = r.GetString(r.GetOrdinal("Nombre")),
                Hash = r.GetString(r.GetOrdinal("Hash")),
                Sal = r.GetString(r.GetOrdinal("Sal")),
                Permisos = (Permiso)r.GetInt32(r.GetOrdinal("Permisos")),
                Activo = r.GetInt32(r.GetOrdinal("Activo")) == 1,
                Creado = DateTime.ParseExact(r.GetString(r.GetOrdinal("Creado")), FechaHoraFmt, Inv),
                UltimoAcceso = r.IsDBNull(r.GetOrdinal("UltimoAcceso"))
                    ? null : DateTime.ParseExact(r.GetString(r.GetOrdinal("UltimoAcceso")), FechaHoraFmt, Inv),
            });
        return lista;
    }

    public List<PagoLicencia> PagosDeLicencia()
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Rows are sorted by Hasta, newest first; as yyyy-MM-dd text, descending text order is
        // chronological. Id DESC breaks ties, so among rows with equal Hasta the one inserted
        // later comes first.
        cmd.CommandText = "SELECT * FROM PagosLicencia ORDER BY Hasta DESC, Id DESC";
        var lista = new List<PagoLicencia>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new PagoLicencia
            {
                Id = r.GetInt32(r.GetOrdinal("Id")),
                Fecha = DateTime.ParseExact(r.GetString(r.GetOrdinal("Fecha")), FechaHoraFmt, Inv),
                Desde = DateOnly.ParseExact(r.GetString(r.GetOrdinal("Desde")), FechaFmt, Inv),
                Hasta = DateOnly.ParseExact(r.GetString(r.GetOrdinal("Hasta")), FechaFmt, Inv),
                Meses = r.GetInt32(r.GetOrdinal("Meses")),
                Monto = DeCentavos(r.GetInt64(r.GetOrdinal("MontoCent"))),
                Nota = r.IsDBNull(r.GetOrdinal("Nota")) ? null : r.GetString(r.GetOrdinal("Nota")),
                Firma = r.GetString(r.GetOrdinal("Firma")),
            });
        return lista;
    }

    public PagoLicencia RegistrarPagoLicencia(PagoLicencia p)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Stores the license payment as given, including its Firma text. Desde and Hasta are kept
        // date-only, while Fecha keeps the time of day. RETURNING Id sets p.Id.
        cmd.CommandText = "INSERT INTO PagosLicencia(Fecha, Desde, Hasta, Meses, MontoCent, Nota, Firma)\n" +
                          "VALUES($f, $d, $h, $m, $mo, $n, $fi) RETURNING Id";
        cmd.Parameters.AddWithValue("$f", p.Fecha.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$d", p.Desde.ToString(FechaFmt, Inv));
        cmd.Parameters.AddWithValue("$h", p.Hasta.ToString(FechaFmt, Inv));
        cmd.Parameters.AddWithValue("$m", p.Meses);
        // The amount is rounded to whole cents by ACentavos before storage.
        cmd.Parameters.AddWithValue("$mo", ACentavos(p.Monto));
        cmd.Parameters.AddWithValue("$n", (object?)p.Nota ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fi", p.Firma);
        p.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
        return p;
    }

    /// <summary>
    /// Deletes the row outright. An id that doesn't exist deletes nothing and raises no error.
    /// </summary>
    public void AnularPagoLicencia(int id) =>
        Cambiar("DELETE FROM PagosLicencia WHERE Id = $id", ("$id", id));

    // ============================================================ configuración

    public string? LeerValor(string clave)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Reads a single setting by key; this is the same table that ObtenerConfiguracion reads in
        // bulk.
        cmd.CommandText = "SELECT Valor FROM Configuracion WHERE Clave = $k";
        cmd.Parameters.AddWithValue("$k", clave);
        // ExecuteScalar returns null when no row matches, so a missing key reads as null. The "as
        // string" cast also gives null for any non-text value.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert: inserts the key or, if Clave already exists, overwrites only Valor.
    /// GuardarConfiguracion runs the same statement for each key.
    /// </summary>
    public void GuardarValor(string clave, string valor) => Cambiar(
        "INSERT INTO Configuracion(Clave, Valor) VALUES($k, $v) " +
        "ON CONFLICT(Clave) DO UPDATE SET Valor = excluded.Valor",
        ("$k", clave), ("$v", valor));

    // ================================================================ clientes

    public List<Cliente> ObtenerClientes(bool incluirInactivos = true)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Only two fixed fragments are ever concatenated here, so no caller text reaches the SQL.
        // Results are ordered by first name, then surname.
        cmd.CommandText = "SELECT * FROM Clientes" + (incluirInactivos ? "" : " WHERE Activo = 1") +
                          " ORDER BY Nombre, Apellido";
        return LeerClientes(cmd);
    }

    /// <summary>
    /// Returns null when no client has that Id.
    /// </summary>
    public Cliente? ObtenerCliente(int id) => BuscarClienteUno("Id = $v", id);

    /// <summary>
    /// A blank or null PIN returns null without a query, matching GuardarCliente, which stores
    /// blank PINs as NULL. Otherwise the trimmed PIN must match exactly.
    /// </summary>
    public Cliente? BuscarPorPin(string pin) =>
        string.IsNullOrWhiteSpace(pin) ? null : BuscarClienteUno("Pin = $v", pin.Trim());

    /// <summary>
    /// The input is normalized with the same rule used when saving, so "J-30.123.456" finds a
    /// client stored as "J30123456".
    /// </summary>
    public Cliente? BuscarPorCedula(string cedula) => BuscarClienteUno("Cedula = $v", NormalizarCedula(cedula));

    private Cliente? BuscarClienteUno(string condicion, object valor)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // condicion is always a literal fragment from the three callers above, using the $v
        // placeholder bound on the next line. LIMIT 1 returns the first match only.
        cmd.CommandText = "SELECT * FROM Clientes WHERE " + condicion + " LIMIT 1";
        cmd.Parameters.AddWithValue("$v", valor);
        return LeerClientes(cmd).FirstOrDefault();
    }

    /// <summary>«v12.345.678» → «12345678», «e-1.234» → «E1234»; conserva la letra inicial solo si no es V y quita puntos, guiones y espacios.</summary>
    public static string NormalizarCedula(string? cedula)
    {
        // A null input becomes empty; the text is then trimmed and upper-cased so that a
        // lower-case prefix letter is kept in upper case.
        string t = (cedula ?? "").Trim().ToUpperInvariant();
        // Only the first character can act as the prefix letter. Letters anywhere else are dropped
        // along with the other non-digits.
        string letra = t.Length > 0 && char.IsLetter(t[0]) ? t[0].ToString() : "";
        // Keeps every digit in order. For example, " j-30.123.456-7 " gives letter "J" and digits
        // "301234567". Null or empty input gives "".
        string digitos = new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(t, char.IsDigit)));
        // A leading V is dropped, so "V12" and "12" both normalize to "12" and collide on the
        // UNIQUE Cedula column.
        return letra.Length > 0 && letra != "V" ? letra + digitos : digitos;
    }

    public Cliente GuardarCliente(Cliente c)
    {
        // Normalizes fields on the caller's own object before writing, so afterwards c holds the
        // stored forms even if the write fails.
        c.Cedula = NormalizarCedula(c.Cedula);
        // A blank PIN becomes NULL, which the partial unique index skips, so clients without a PIN
        // never collide with each other.
        c.Pin = string.IsNullOrWhiteSpace(c.Pin) ? null : c.Pin.Trim();
        c.Nombre = c.Nombre.Trim();
        c.Apellido = c.Apellido.Trim();
        c.Telefono = (c.Telefono ?? "").Trim();

        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Uses the same insert/update switch as GuardarUsuario. RETURNING Id yields the new key on
        // insert and echoes the existing key on update.
        cmd.CommandText = c.Id == 0
            ? "INSERT INTO Clientes(Nombre, Apellido, Cedula, Telefono, Pin, FechaInscripcion, CobrarDesde, Activo, CuotaPersonalCent, Notas)\n" +
              "VALUES($n, $a, $c, $t, $p, $fi, $cd, $ac, $cu, $no) RETURNING Id;"
            : "UPDATE Clientes SET Nombre=$n, Apellido=$a, Cedula=$c, Telefono=$t, Pin=$p, FechaInscripcion=$fi,\n" +
              "       CobrarDesde=$cd, Activo=$ac, CuotaPersonalCent=$cu, Notas=$no\n" +
              "WHERE Id=$id RETURNING Id;";
        cmd.Parameters.AddWithValue("$n", c.Nombre);
        cmd.Parameters.AddWithValue("$a", c.Apellido);
        cmd.Parameters.AddWithValue("$c", c.Cedula);
        cmd.Parameters.AddWithValue("$t", c.Telefono);
        cmd.Parameters.AddWithValue("$p", (object?)c.Pin ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fi", c.FechaInscripcion.ToString(FechaFmt, Inv));
        cmd.Parameters.AddWithValue("$cd", c.CobrarDesde.ToString(FechaFmt, Inv));
        cmd.Parameters.AddWithValue("$ac", c.Activo ? 1 : 0);
        // The personal fee is optional: null is stored as NULL, and any value is stored in cents,
        // for example 25.5 → 2550.
        cmd.Parameters.AddWithValue("$cu", c.CuotaPersonal is { } cp ? ACentavos(cp) : DBNull.Value);
        cmd.Parameters.AddWithValue("$no", (object?)c.Notas ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", c.Id);

        try
        {
            c.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // UNIQUE violation
        {
            // Which unique rule failed is found by searching SQLite's error text for the column
            // name. Any other constraint failure falls through to the bare throw and keeps its
            // original exception.
            if (ex.Message.Contains("Cedula", StringComparison.OrdinalIgnoreCase))
                throw new DatoDuplicadoException($"Ya existe un cliente con la cédula {c.Cedula}.");
            if (ex.Message.Contains("Pin", StringComparison.OrdinalIgnoreCase))
                throw new DatoDuplicadoException("Ese PIN ya lo usa otro cliente.");
            throw;
        }
        return c;
    }

    public bool PinEnUso(string pin, int excluirClienteId = 0)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Lets a caller check a PIN before saving. When editing, pass the client's own Id so its
        // current PIN is not counted. The default 0 excludes nothing, since AUTOINCREMENT keys
        // start at 1.
        cmd.CommandText = "SELECT COUNT(*) FROM Clientes WHERE Pin = $p AND Id <> $id";
        cmd.Parameters.AddWithValue("$p", pin);
        cmd.Parameters.AddWithValue("$id", excluirClienteId);
        // COUNT(*) comes back as a 64-bit integer, hence the conversion with ToInt64.
        return Convert.ToInt64(cmd.ExecuteScalar(), Inv) > 0;
    }

    private static List<Cliente> LeerClientes(SqliteCommand cmd)
    {
        var lista = new List<Cliente>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Nullable columns (Pin, CuotaPersonalCent, Notas) are checked with IsDBNull before
            // reading. Dates are parsed with the exact formats used on write, so text in any other
            // shape throws FormatException.
            lista.Add(new Cliente
            {
                Id = r.GetInt32(r.GetOrdinal("Id")),
                Nombre = r.GetString(r.GetOrdinal("Nombre")),
                Apellido = r.GetString(r.GetOrdinal("Apellido")),
                Cedula = r.GetString(r.GetOrdinal("Cedula")),
                Telefono = r.GetString(r.GetOrdinal("Telefono")),
                Pin = r.IsDBNull(r.GetOrdinal("Pin")) ? null : r.GetString(r.GetOrdinal("Pin")),
                FechaInscripcion = DateOnly.ParseExact(r.GetString(r.GetOrdinal("FechaInscripcion")), FechaFmt, Inv),
                CobrarDesde = DateOnly.ParseExact(r.GetString(r.GetOrdinal("CobrarDesde")), FechaFmt, Inv),
                Activo = r.GetInt32(r.GetOrdinal("Activo")) == 1,
                CuotaPersonal = r.IsDBNull(r.GetOrdinal("CuotaPersonalCent"))
                    ? null : DeCentavos(r.GetInt64(r.GetOrdinal("CuotaPersonalCent"))),
                Notas = r.IsDBNull(r.GetOrdinal("Notas")) ? null : r.GetString(r.GetOrdinal("Notas")),
            });
        }
        return lista;
    }

    // ==================================================================== pagos

    public void RegistrarPagos(IEnumerable<Pago> pagos)
    {
        // One connection and one transaction cover the whole batch. If any insert throws, Commit
        // is never reached and disposing tx rolls back the entire batch, so either every period is
        // recorded or none is.
        using var cn = Abrir();
        using var tx = cn.BeginTransaction();
        foreach (var p in pagos)
        {
            using var cmd = cn.CreateCommand();
            // With Microsoft.Data.Sqlite, a command on a connection that has an active transaction
            // must be enlisted in that transaction.
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Pagos(ClienteId, Anio, Mes, MontoCent, Fecha, Metodo, Referencia)\n" +
                              "VALUES($c, $a, $m, $mo, $f, $me, $r) RETURNING Id;";
            cmd.Parameters.AddWithValue("$c", p.ClienteId);
            // Periodo, the month being paid for, is stored separately from Fecha, the moment the
            // payment was made.
            cmd.Parameters.AddWithValue("$a", p.Periodo.Anio);
            cmd.Parameters.AddWithValue("$m", p.Periodo.Mes);
            cmd.Parameters.AddWithValue("$mo", ACentavos(p.Monto));
            cmd.Parameters.AddWithValue("$f", p.Fecha.ToString(FechaHoraFmt, Inv));
            cmd.Parameters.AddWithValue("$me", p.Metodo);
            cmd.Parameters.AddWithValue("$r", (object?)p.Referencia ?? DBNull.Value);
            try
            {
                p.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // The UNIQUE(ClienteId, Anio, Mes) rule raises code 19 for a second payment of the
                // same client and month. It is reported as DatoDuplicadoException naming the
                // period.
                throw new DatoDuplicadoException($"{p.Periodo} ya estaba pagado.");
            }
        }
        // An empty sequence simply commits an empty transaction.
        tx.Commit();
    }

    /// <summary>
    /// Deleting the payment frees its month, so the same period can be paid again later.
    /// </summary>
    public void AnularPago(int pagoId) =>
        Cambiar("DELETE FROM Pagos WHERE Id = $id", ("$id", pagoId));

    /// <summary>Todos los pagos de un cliente, ordenados por periodo.</summary>
    public List<Pago> PagosDeCliente(int clienteId)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // This query has no join, so LeerPagos leaves the name and cédula fields empty; only the
        // Pago part of each row is returned.
        cmd.CommandText = "SELECT * FROM Pagos WHERE ClienteId = $c ORDER BY Anio, Mes";
        cmd.Parameters.AddWithValue("$c", clienteId);
        return LeerPagos(cmd).Select(x => x.Pago).ToList();
    }

    /// <summary>Periodos ya cobrados, por cliente.</summary>
    public Dictionary<int, List<Periodo>> MesesPagadosPorCliente()
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT ClienteId, Anio, Mes FROM Pagos";
        var dic = new Dictionary<int, List<Periodo>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int id = r.GetInt32(0);
            // A list is created the first time a client appears, so clients without payments are
            // absent rather than mapped to an empty list. The order within each list is
            // unspecified because the query has no ORDER BY.
            if (!dic.TryGetValue(id, out var lista)) dic[id] = lista = new List<Periodo>();
            lista.Add(new Periodo(r.GetInt32(1), r.GetInt32(2)));
        }
        return dic;
    }

    public List<PagoDetalle> PagosEntre(DateTime desde, DateTime hasta, int limite = 500)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // The join adds the NombreCliente and CedulaCliente columns, and LeerPagos detects their
        // presence.
        cmd.CommandText = "SELECT p.*, c.Nombre || ' ' || c.Apellido AS NombreCliente, c.Cedula AS CedulaCliente\n" +
                          "FROM Pagos p JOIN Clientes c ON c.Id = p.ClienteId\n" +
                          "WHERE p.Fecha >= $d AND p.Fecha < $h\n" +
                          "ORDER BY p.Fecha DESC, p.Id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$d", desde.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$h", hasta.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$l", limite);
        return LeerPagos(cmd);
    }

    /// <summary>Ingresos por mes (suma de pagos) en el rango indicado, incluidos los meses sin movimiento.</summary>
    public Dictionary<Periodo, decimal> IngresosPorMes(Periodo desde, Periodo hasta)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Groups by the first seven characters of Fecha, "yyyy-MM". Income is therefore attributed
        // to the month the money was received, not to the Anio/Mes period it pays for.
        cmd.CommandText = "SELECT substr(Fecha, 1, 7) AS Mes, SUM(MontoCent) FROM Pagos\n" +
                          "WHERE Fecha >= $d AND Fecha < $h GROUP BY substr(Fecha, 1, 7)";
        cmd.Parameters.AddWithValue("$d", desde.PrimerDia.ToString(FechaFmt, Inv));
        // The bounds are the first day of desde and the first day of the month after hasta. The
        // date-only upper bound includes every timestamp on hasta's last day.
        cmd.Parameters.AddWithValue("$h", hasta.Siguiente().PrimerDia.ToString(FechaFmt, Inv));
        var dic = new Dictionary<Periodo, decimal>();
        // Every month in the range is pre-filled with 0 so months without payments still appear.
        // For example, a three-month range with payments only in the middle month returns three
        // keys, two of them 0.
        for (var p = desde; p <= hasta; p = p.Siguiente()) dic[p] = 0m;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var partes = r.GetString(0).Split('-');
            // Splits "yyyy-MM" into year and month and overwrites that month's zero. A SUM of
            // 123450 cents becomes 1234.50.
            dic[new Periodo(int.Parse(partes[0], Inv), int.Parse(partes[1], Inv))] = DeCentavos(r.GetInt64(1));
        }
        return dic;
    }

    private static List<PagoDetalle> LeerPagos(SqliteCommand cmd)
    {
        var lista = new List<PagoDetalle>();
        using var r = cmd.ExecuteReader();
        // Checks the result's column names once to see whether the query joined the client.
        // Without the join, both name fields are set to "" and the missing columns are never read.
        bool conNombre = Enumerable.Range(0, r.FieldCount).Any(i => r.GetName(i) == "NombreCliente");
        while (r.Read())
        {
            var pago = new Pago
            {
                Id = r.GetInt32(r.GetOrdinal("Id")),
                ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
                Periodo = new Periodo(r.GetInt32(r.GetOrdinal("Anio")), r.GetInt32(r.GetOrdinal("Mes"))),
                Monto = DeCentavos(r.GetInt64(r.GetOrdinal("MontoCent"))),
                Fecha = DateTime.ParseExact(r.GetString(r.GetOrdinal("Fecha")), FechaHoraFmt, Inv),
                Metodo = r.GetString(r.GetOrdinal("Metodo")),
                Referencia = r.IsDBNull(r.GetOrdinal("Referencia")) ? null : r.GetString(r.GetOrdinal("Referencia")),
            };
            lista.Add(new PagoDetalle(pago,
                conNombre ? r.GetString(r.GetOrdinal("NombreCliente")) : "",
                conNombre ? r.GetString(r.GetOrdinal("CedulaCliente")) : ""));
        }
        return lista;
    }

    // =============================================================== asistencias

    public void RegistrarAsistencia(Asistencia a)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // The access method is stored as the enum's name and parsed back by name in
        // AsistenciasEntre.
        cmd.CommandText = "INSERT INTO Asistencias(ClienteId, FechaHora, Metodo) VALUES($c, $f, $m) RETURNING Id";
        cmd.Parameters.AddWithValue("$c", a.ClienteId);
        cmd.Parameters.AddWithValue("$f", a.FechaHora.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$m", a.Metodo.ToString());
        a.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
    }

    public DateTime? UltimaAsistencia(int clienteId)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT MAX(FechaHora) FROM Asistencias WHERE ClienteId = $c";
        cmd.Parameters.AddWithValue("$c", clienteId);
        // MAX over no rows yields NULL, which ExecuteScalar returns as DBNull rather than a
        // string, so a client with no attendance gets null. MAX picks the latest entry because the
        // format is fixed-width.
        return cmd.ExecuteScalar() is string s
            ? DateTime.ParseExact(s, FechaHoraFmt, Inv) : null;
    }

    public Dictionary<int, DateTime> UltimasAsistencias()
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Returns one row per client that has attendance; clients with none are absent from the
        // dictionary.
        cmd.CommandText = "SELECT ClienteId, MAX(FechaHora) FROM Asistencias GROUP BY ClienteId";
        var dic = new Dictionary<int, DateTime>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            dic[r.GetInt32(0)] = DateTime.ParseExact(r.GetString(1), FechaHoraFmt, Inv);
        return dic;
    }

    public List<AsistenciaDetalle> AsistenciasEntre(DateTime desde, DateTime hasta, int limite = 500)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Columns are selected in a fixed order and read by position below: 0 Id, 1 client, 2
        // time, 3 method, 4 full name.
        cmd.CommandText = "SELECT a.Id, a.ClienteId, a.FechaHora, a.Metodo, c.Nombre || ' ' || c.Apellido\n" +
                          "FROM Asistencias a JOIN Clientes c ON c.Id = a.ClienteId\n" +
                          "WHERE a.FechaHora >= $d AND a.FechaHora < $h ORDER BY a.FechaHora DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$d", desde.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$h", hasta.ToString(FechaHoraFmt, Inv));
        cmd.Parameters.AddWithValue("$l", limite);
        var lista = new List<AsistenciaDetalle>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var asis = new Asistencia
            {
                Id = r.GetInt32(0),
                ClienteId = r.GetInt32(1),
                FechaHora = DateTime.ParseExact(r.GetString(2), FechaHoraFmt, Inv),
                Metodo = Enum.TryParse<MetodoAcceso>(r.GetString(3), out var met) ? met : MetodoAcceso.Pin,
            };
            lista.Add(new AsistenciaDetalle(asis, r.GetString(4)));
        }
        return lista;
    }

    public Dictionary<DateOnly, int> AsistenciasPorDia(DateOnly desde, DateOnly hasta)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT substr(FechaHora, 1, 10), COUNT(*) FROM Asistencias\n" +
                          "WHERE FechaHora >= $d AND FechaHora < $h GROUP BY substr(FechaHora, 1, 10)";
        cmd.Parameters.AddWithValue("$d", desde.ToString(FechaFmt, Inv));
        // The upper bound is the day after hasta, so hasta itself is included. An entry at
        // "…T21:30:00" on hasta still sorts below the next day's bare "yyyy-MM-dd".
        cmd.Parameters.AddWithValue("$h", hasta.AddDays(1).ToString(FechaFmt, Inv));
        var dic = new Dictionary<DateOnly, int>();
        // Every day in the range is pre-filled with 0. When desde equals hasta the result has
        // exactly one key; when desde is after hasta it is empty.
        for (var f = desde; f <= hasta; f = f.AddDays(1)) dic[f] = 0;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            dic[DateOnly.ParseExact(r.GetString(0), FechaFmt, Inv)] = r.GetInt32(1);
        return dic;
    }

    // =================================================================== avisos

    public void RegistrarAviso(AvisoEnviado a)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO Avisos(ClienteId, FechaHora, Tipo, Canal, Telefono, Mensaje, Exito, Detalle)\n" +
                          "VALUES($c, $f, $t, $ca, $te, $m, $e, $d) RETURNING Id";
        cmd.Parameters.AddWithValue("$c", a.ClienteId);
        cmd.Parameters.AddWithValue("$f", a.FechaHora.ToString(FechaHoraFmt, Inv));
        // Tipo and Canal are stored by enum name. UltimosAvisos and AvisosRecientes parse them
        // back by name.
        cmd.Parameters.AddWithValue("$t", a.Tipo.ToString());
        cmd.Parameters.AddWithValue("$ca", a.Canal.ToString());
        cmd.Parameters.AddWithValue("$te", a.Telefono);
        cmd.Parameters.AddWithValue("$m", a.Mensaje);
        // The success flag is stored as 1 or 0; only rows with 1 count in UltimosAvisos.
        cmd.Parameters.AddWithValue("$e", a.Exito ? 1 : 0);
        cmd.Parameters.AddWithValue("$d", (object?)a.Detalle ?? DBNull.Value);
        a.Id = Convert.ToInt32(cmd.ExecuteScalar(), Inv);
    }

    /// <summary>Último aviso exitoso por cliente y tipo.</summary>
    public Dictionary<(int ClienteId, TipoAviso Tipo), DateTime> UltimosAvisos()
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Only successful sends are counted. MAX on the fixed-width text gives the latest send for
        // each client and notice type.
        cmd.CommandText = "SELECT ClienteId, Tipo, MAX(FechaHora) FROM Avisos WHERE Exito = 1 GROUP BY ClienteId, Tipo";
        var dic = new Dictionary<(int, TipoAviso), DateTime>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (Enum.TryParse<TipoAviso>(r.GetString(1), out var tipo))
                dic[(r.GetInt32(0), tipo)] = DateTime.ParseExact(r.GetString(2), FechaHoraFmt, Inv);
        return dic;
    }

    public List<(AvisoEnviado Aviso, string Socio)> AvisosRecientes(int limite = 100)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Selects every notice column plus the joined full name. Results are newest first, Id
        // breaks ties within the same second, and at most limite rows are returned.
        cmd.CommandText = "SELECT a.*, c.Nombre || ' ' || c.Apellido AS NombreCliente FROM Avisos a\n" +
                          "JOIN Clientes c ON c.Id = a.ClienteId ORDER BY a.FechaHora DESC, a.Id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limite);
        var lista = new List<(AvisoEnviado, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add((new AvisoEnviado
            {
                Id = r.GetInt32(r.GetOrdinal("Id")),
                ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
                FechaHora = DateTime.ParseExact(r.GetString(r.GetOrdinal("FechaHora")), FechaHoraFmt, Inv),
                Tipo = Enum.Parse<TipoAviso>(r.GetString(r.GetOrdinal("Tipo"))),
                Canal = Enum.Parse<ModoWhatsApp>(r.GetString(r.GetOrdinal("Canal"))),
                Telefono = r.GetString(r.GetOrdinal("Telefono")),
                Mensaje = r.GetString(r.GetOrdinal("Mensaje")),
                Exito = r.GetInt32(r.GetOrdinal("Exito")) == 1,
                Detalle = r.IsDBNull(r.GetOrdinal("Detalle")) ? null : r.GetString(r.GetOrdinal("Detalle")),
            }, r.GetString(r.GetOrdinal("NombreCliente"))));
        }
        return lista;
    }

    // ============================================================ configuración

    public Configuracion ObtenerConfiguracion()
    {
        // All key/value rows are read into memory first. The using blocks close the connection
        // before the object is built.
        var valores = new Dictionary<string, string>();
        using (var cn = Abrir())
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT Clave, Valor FROM Configuracion";
            using var r = cmd.ExecuteReader();
            while (r.Read()) valores[r.GetString(0)] = r.GetString(1);
        }

        // Each local helper returns the default when the key is missing or its text doesn't parse.
        // For example, a stored DiaCorte of "abc" yields d0.DiaCorte.
        string Txt(string k, string d) => valores.TryGetValue(k, out var v) ? v : d;
        int Int(string k, int d) => valores.TryGetValue(k, out var v) && int.TryParse(v, Inv, out var n) ? n : d;
        // The number style and invariant culture accept "1500.50" and "1,500.50", matching how
        // GuardarConfiguracion writes decimals.
        decimal Dec(string k, decimal d) => valores.TryGetValue(k, out var v) && decimal.TryParse(v, NumberStyles.Number, Inv, out var n) ? n : d;
        T Enu<T>(string k, T d) where T : struct, Enum => valores.TryGetValue(k, out var v) && Enum.TryParse<T>(v, out var e) ? e : d;

        // A freshly constructed Configuracion supplies every fallback value, so unset keys take
        // whatever that class initializes.
        var d0 = new Configuracion();
        return new Configuracion
        {
            NombreGym = Txt("NombreGym", d0.NombreGym),
            MensajeBienvenida = Txt("MensajeBienvenida", d0.MensajeBienvenida),
            Logo = Txt("Logo", d0.Logo),
            UsarControlAcceso = Txt("UsarControlAcceso", "1") == "1",
            CuotaMensual = Dec("CuotaMensual", d0.CuotaMensual),
            PrecioPaseDia = Dec("PrecioPaseDia", d0.PrecioPaseDia),
            PrecioPaseSemana = Dec("PrecioPaseSemana", d0.PrecioPaseSemana),
            PrecioPaseQuincena = Dec("PrecioPaseQuincena", d0.PrecioPaseQuincena),
            Moneda = Txt("Moneda", d0.Moneda),
            DiaCorte = Int("DiaCorte", d0.DiaCorte),
            MetodoAcceso = Enu("MetodoAcceso", d0.MetodoAcceso),
            BloquearMorosos = Txt("BloquearMorosos", "0") == "1",
            LongitudPin = Int("LongitudPin", d0.LongitudPin),
            DiasAusencia = Int("DiasAusencia", d0.DiasAusencia),
            CodigoPais = Txt("CodigoPais", d0.CodigoPais),
            ModoWhatsApp = Enu("ModoWhatsApp", d0.ModoWhatsApp),
            WhatsAppToken = Txt("WhatsAppToken", d0.WhatsAppToken),
            WhatsAppPhoneNumberId = Txt("WhatsAppPhoneNumberId", d0.WhatsAppPhoneNumberId),
            WhatsAppPlantillaPago = Txt("WhatsAppPlantillaPago", d0.WhatsAppPlantillaPago),
            WhatsAppPlantillaAsistencia = Txt("WhatsAppPlantillaAsistencia", d0.WhatsAppPlantillaAsistencia),
            WhatsAppIdioma = Txt("WhatsAppIdioma", d0.WhatsAppIdioma),
            MensajePago = Txt("MensajePago", d0.MensajePago),
            MensajeAsistencia = Txt("MensajeAsistencia", d0.MensajeAsistencia),
        };
    }

    public void GuardarConfiguracion(Configuracion c)
    {
        // These are the same keys ObtenerConfiguracion reads. Keys saved only through GuardarValor
        // are not touched by this method.
        var datos = new Dictionary<string, string>
        {
            ["NombreGym"] = c.NombreGym,
            ["MensajeBienvenida"] = c.MensajeBienvenida,
            ["Logo"] = c.Logo,
            ["UsarControlAcceso"] = c.UsarControlAcceso ? "1" : "0",
            ["CuotaMensual"] = c.CuotaMensual.ToString(Inv),
            ["PrecioPaseDia"] = c.PrecioPaseDia.ToString(Inv),
            ["PrecioPaseSemana"] = c.PrecioPaseSemana.ToString(Inv),
            ["PrecioPaseQuincena"] = c.PrecioPaseQuincena.ToString(Inv),
            ["Moneda"] = c.Moneda,
            ["DiaCorte"] = c.DiaCorte.ToString(Inv),
            ["MetodoAcceso"] = c.MetodoAcceso.ToString(),
            ["BloquearMorosos"] = c.BloquearMorosos ? "1" : "0",
            ["LongitudPin"] = c.LongitudPin.ToString(Inv),
            ["DiasAusencia"] = c.DiasAusencia.ToString(Inv),
            ["CodigoPais"] = c.CodigoPais,
            ["ModoWhatsApp"] = c.ModoWhatsApp.ToString(),
            ["WhatsAppToken"] = c.WhatsAppToken,
            ["WhatsAppPhoneNumberId"] = c.WhatsAppPhoneNumberId,
            ["WhatsAppPlantillaPago"] = c.WhatsAppPlantillaPago,
            ["WhatsAppPlantillaAsistencia"] = c.WhatsAppPlantillaAsistencia,
            ["WhatsAppIdioma"] = c.WhatsAppIdioma,
            ["MensajePago"] = c.MensajePago,
            ["MensajeAsistencia"] = c.MensajeAsistencia,
        };
        using var cn = Abrir();
        // All keys are written in one transaction, so a failure part-way leaves the previous
        // settings intact.
        using var tx = cn.BeginTransaction();
        foreach (var (k, v) in datos)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Configuracion(Clave, Valor) VALUES($k, $v) " +
                              "ON CONFLICT(Clave) DO UPDATE SET Valor = excluded.Valor";
            cmd.Parameters.AddWithValue("$k", k);
            // Valor is NOT NULL, so a null property is stored as "".
            cmd.Parameters.AddWithValue("$v", v ?? "");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ============================================================= respaldo

    /// <summary>Copia en línea y consistente de la base (usa la SQLite Online Backup API).</summary>
    public void Respaldar(string destino)
    {
        // Any existing file at destino is removed first, so the backup always writes into a newly
        // created file.
        if (File.Exists(destino)) File.Delete(destino);
        using var origen = Abrir();
        // Pooling is off so that disposing copia really closes the destination file when the
        // method ends.
        using var copia = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destino, Pooling = false,
        }.ToString());
        copia.Open();
        // Copies the database from the open source connection into copia while the source stays
        // usable. Both connections are disposed when the method ends, copia first.
        origen.BackupDatabase(copia);
    }

    // ============================================================== utilidades

    private static long ACentavos(decimal monto) =>
        (long)Math.Round(monto * 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Inverse of ACentavos, which rounds to the nearest cent with halves away from zero: 12.345 →
    /// 1235 and -0.005 → -1. Here 1235 → 12.35 exactly, because decimal division by 100 loses
    /// nothing.
    /// </summary>
    private static decimal DeCentavos(long cent) => cent / 100m;

    private static void Ejecutar(SqliteConnection cn, string sql, params (string k, object? v)[] parametros)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in parametros) cmd.Parameters.AddWithValue(k, v);
        // ExecuteNonQuery runs every statement in the text, which the schema scripts and
        // AnularVenta depend on.
        cmd.ExecuteNonQuery();
    }

    // =============================================================================
    //  MEMBRESÍAS: pases (diario / semanal / quincenal), congelamientos,
    //  mediciones corporales, tienda y clases grupales.
    //  Tablas creadas aquí mismo con CREATE TABLE IF NOT EXISTS.
    // =============================================================================

    private static void CrearEsquemaDeMembresias(SqliteConnection cn) => Ejecutar(cn, """
        CREATE TABLE IF NOT EXISTS Pases(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
            Tipo INTEGER NOT NULL,
            Desde TEXT NOT NULL,
            Hasta TEXT NOT NULL,
            MontoCent INTEGER NOT NULL,
            Metodo TEXT NOT NULL,
            Fecha TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS IX_Pases_Cliente ON Pases(ClienteId, Hasta);
        CREATE INDEX IF NOT EXISTS IX_Pases_Fecha ON Pases(Fecha);
        CREATE TABLE IF NOT EXISTS Congelamientos(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
            Desde TEXT NOT NULL,
            Hasta TEXT NOT NULL,
            Motivo TEXT NULL);
        CREATE INDEX IF NOT EXISTS IX_Congelamientos_Cliente ON Congelamientos(ClienteId);
        CREATE TABLE IF NOT EXISTS Mediciones(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
            Fecha TEXT NOT NULL,
            Peso TEXT NULL, Grasa TEXT NULL, Cintura TEXT NULL, Pecho TEXT NULL, Brazo TEXT NULL, Pierna TEXT NULL,
            Notas TEXT NULL);
        CREATE INDEX IF NOT EXISTS IX_Mediciones_Cliente ON Mediciones(ClienteId, Fecha);
        CREATE TABLE IF NOT EXISTS ProductosTienda(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Nombre TEXT NOT NULL,
            PrecioCent INTEGER NOT NULL,
            Existencia INTEGER NULL,
            Activo INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS VentasTienda(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ProductoId INTEGER NOT NULL REFERENCES ProductosTienda(Id),
            Producto TEXT NOT NULL,
            Cantidad INTEGER NOT NULL,
            PrecioCent INTEGER NOT NULL,
            Metodo TEXT NOT NULL,
            Fecha TEXT NOT NULL,
            ClienteId INTEGER NULL);
        CREATE INDEX IF NOT EXISTS IX_VentasTienda_Fecha ON VentasTienda(Fecha);
        CREATE TABLE IF NOT EXISTS Clases(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Nombre TEXT NOT NULL,
            Dia INTEGER NOT NULL,
            Hora TEXT NOT NULL,
            Cupo INTEGER NOT NULL,
            Instructor TEXT NULL,
            Activa INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS ReservasClase(
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ClaseId INTEGER NOT NULL REFERENCES Clases(Id),
            ClienteId INTEGER NOT NULL REFERENCES Clientes(Id),
            Fecha TEXT NOT NULL,
            Creada TEXT NOT NULL,
            UNIQUE(ClaseId, ClienteId, Fecha));
        CREATE INDEX IF NOT EXISTS IX_ReservasClase_Clase ON ReservasClase(ClaseId, Fecha);
        """);

    // ----------------------------------------------------------- ayudas de fecha

    private static string D(DateOnly f) => f.ToString(FechaFmt, Inv);
    /// <summary>
    /// These readers look columns up by name and parse with the same exact formats used on write; a
    /// differently formatted value throws.
    /// </summary>
    private static DateOnly LeerFecha(SqliteDataReader r, string col) => DateOnly.ParseExact(r.GetString(r.GetOrdinal(col)), FechaFmt, Inv);
    private static DateTime LeerFechaHora(SqliteDataReader r, string col) => DateTime.ParseExact(r.GetString(r.GetOrdinal(col)), FechaHoraFmt, Inv);
    private static string? Texto(SqliteDataReader r, string col) => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));
    /// <summary>
    /// Measurements are stored as invariant text, so NULL → null and "72.5" → 72.5m. Text that
    /// isn't a number makes decimal.Parse throw.
    /// </summary>
    private static decimal? Decimal(SqliteDataReader r, string col) => Texto(r, col) is { } s ? decimal.Parse(s, Inv) : null;
    /// <summary>
    /// Converts a null parameter value to DBNull so it is stored as SQL NULL.
    /// </summary>
    private static object Nulo(object? v) => v ?? DBNull.Value;
    /// <summary>
    /// Writes a decimal as invariant text and keeps its scale, for example 72.50m → "72.50". null
    /// becomes NULL.
    /// </summary>
    private static object Num(decimal? v) => v.HasValue ? v.Value.ToString(Inv) : DBNull.Value;

    private List<T> Leer<T>(string sql, Func<SqliteDataReader, T> fila, params (string k, object? v)[] parametros)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in parametros) cmd.Parameters.AddWithValue(k, v);
        // Every row is built before the reader and connection are disposed, so the row function
        // must copy what it needs and not keep the reader.
        using var r = cmd.ExecuteReader();
        var lista = new List<T>();
        while (r.Read()) lista.Add(fila(r));
        return lista;
    }

    /// <summary>Ejecuta un INSERT y devuelve el Id generado.</summary>
    private int Insertar(string sql, params (string k, object? v)[] parametros)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Appends RETURNING Id, so sql must be a single INSERT with no trailing semicolon.
        // ExecuteScalar then reads the new key.
        cmd.CommandText = sql + " RETURNING Id;";
        foreach (var (k, v) in parametros) cmd.Parameters.AddWithValue(k, v);
        return Convert.ToInt32(cmd.ExecuteScalar(), Inv);
    }

    private void Cambiar(string sql, params (string k, object? v)[] parametros)
    {
        // Runs on its own connection with no transaction. It is used for single-row updates and
        // deletes, where a missing row simply changes nothing.
        using var cn = Abrir();
        Ejecutar(cn, sql, parametros);
    }

    // --------------------------------------------------------------- pases

    private static Pase LeerPase(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
        Tipo = (TipoPase)r.GetInt32(r.GetOrdinal("Tipo")),
        Desde = LeerFecha(r, "Desde"),
        Hasta = LeerFecha(r, "Hasta"),
        Monto = DeCentavos(r.GetInt64(r.GetOrdinal("MontoCent"))),
        Metodo = r.GetString(r.GetOrdinal("Metodo")),
        Fecha = LeerFechaHora(r, "Fecha"),
    };

    public Pase RegistrarPase(Pase p)
    {
        // Tipo is stored as the enum's integer value, which LeerPase casts back, and Desde/Hasta
        // are stored date-only.
        p.Id = Insertar(
            "INSERT INTO Pases(ClienteId, Tipo, Desde, Hasta, MontoCent, Metodo, Fecha) VALUES($c, $t, $d, $h, $m, $me, $f)",
            ("$c", p.ClienteId), ("$t", (int)p.Tipo), ("$d", D(p.Desde)), ("$h", D(p.Hasta)),
            ("$m", ACentavos(p.Monto)), ("$me", p.Metodo), ("$f", p.Fecha.ToString(FechaHoraFmt, Inv)));
        return p;
    }

    /// <summary>
    /// Deletes the pass outright; an unknown id changes nothing.
    /// </summary>
    public void AnularPase(int id) => Cambiar("DELETE FROM Pases WHERE Id = $id", ("$id", id));

    /// <summary>
    /// Returns the client's passes, most recent start date first.
    /// </summary>
    public List<Pase> PasesDeCliente(int clienteId) => Leer(
        "SELECT * FROM Pases WHERE ClienteId = $c ORDER BY Desde DESC", LeerPase, ("$c", clienteId));

    // ------------------------------------------------------ congelamientos

    private static Congelamiento LeerCongelamiento(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
        Desde = LeerFecha(r, "Desde"),
        Hasta = LeerFecha(r, "Hasta"),
        Motivo = Texto(r, "Motivo"),
    };

    public Congelamiento RegistrarCongelamiento(Congelamiento c)
    {
        // A null reason is stored as NULL through Nulo.
        c.Id = Insertar(
            "INSERT INTO Congelamientos(ClienteId, Desde, Hasta, Motivo) VALUES($c, $d, $h, $mo)",
            ("$c", c.ClienteId), ("$d", D(c.Desde)), ("$h", D(c.Hasta)), ("$mo", Nulo(c.Motivo)));
        return c;
    }

    /// <summary>
    /// Deletes the freeze outright; an unknown id changes nothing.
    /// </summary>
    public void QuitarCongelamiento(int id) => Cambiar("DELETE FROM Congelamientos WHERE Id = $id", ("$id", id));

    /// <summary>
    /// Returns the client's freezes, most recent start first.
    /// </summary>
    public List<Congelamiento> CongelamientosDeCliente(int clienteId) => Leer(
        "SELECT * FROM Congelamientos WHERE ClienteId = $c ORDER BY Desde DESC", LeerCongelamiento, ("$c", clienteId));

    /// <summary>Todos de una vez, agrupados por cliente.</summary>
    public Dictionary<int, List<Congelamiento>> CongelamientosPorCliente() =>
        Leer("SELECT * FROM Congelamientos", LeerCongelamiento).GroupBy(c => c.ClienteId)
            .ToDictionary(g => g.Key, g => g.ToList());

    // ----------------------------------------------------------- mediciones

    private static Medicion LeerMedicion(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
        Fecha = LeerFecha(r, "Fecha"),
        Peso = Decimal(r, "Peso"),
        Grasa = Decimal(r, "Grasa"),
        Cintura = Decimal(r, "Cintura"),
        Pecho = Decimal(r, "Pecho"),
        Brazo = Decimal(r, "Brazo"),
        Pierna = Decimal(r, "Pierna"),
        Notas = Texto(r, "Notas"),
    };

    public Medicion RegistrarMedicion(Medicion m)
    {
        // Each measurement is optional; Num keeps absent ones as NULL and writes the rest as exact
        // text.
        m.Id = Insertar(
            "INSERT INTO Mediciones(ClienteId, Fecha, Peso, Grasa, Cintura, Pecho, Brazo, Pierna, Notas) " +
            "VALUES($c, $f, $pe, $g, $ci, $pc, $b, $pi, $n)",
            ("$c", m.ClienteId), ("$f", D(m.Fecha)), ("$pe", Num(m.Peso)), ("$g", Num(m.Grasa)),
            ("$ci", Num(m.Cintura)), ("$pc", Num(m.Pecho)), ("$b", Num(m.Brazo)), ("$pi", Num(m.Pierna)),
            ("$n", Nulo(m.Notas)));
        return m;
    }

    /// <summary>
    /// Deletes the measurement outright; an unknown id changes nothing.
    /// </summary>
    public void BorrarMedicion(int id) => Cambiar("DELETE FROM Mediciones WHERE Id = $id", ("$id", id));

    /// <summary>
    /// Returns measurements oldest first; Id orders several measurements taken on the same date.
    /// </summary>
    public List<Medicion> MedicionesDeCliente(int clienteId) => Leer(
        "SELECT * FROM Mediciones WHERE ClienteId = $c ORDER BY Fecha, Id", LeerMedicion, ("$c", clienteId));

    // ----------------------------------------------------------------- tienda

    private static ProductoTienda LeerProducto(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        Nombre = r.GetString(r.GetOrdinal("Nombre")),
        Precio = DeCentavos(r.GetInt64(r.GetOrdinal("PrecioCent"))),
        Existencia = r.IsDBNull(r.GetOrdinal("Existencia")) ? null : r.GetInt32(r.GetOrdinal("Existencia")),
        Activo = r.GetInt32(r.GetOrdinal("Activo")) == 1,
    };

    /// <summary>
    /// Inactive products are hidden unless requested. NOCASE ordering sorts "agua" together with
    /// "Agua".
    /// </summary>
    public List<ProductoTienda> ProductosTienda(bool incluirInactivos = false) => Leer(
        "SELECT * FROM ProductosTienda " + (incluirInactivos ? "" : "WHERE Activo = 1") + " ORDER BY Nombre COLLATE NOCASE", LeerProducto);

    /// <summary>
    /// Returns null when no product has that Id.
    /// </summary>
    public ProductoTienda? ProductoTienda(int id) => Leer(
        "SELECT * FROM ProductosTienda WHERE Id = $id", LeerProducto, ("$id", id)).FirstOrDefault();

    public ProductoTienda GuardarProducto(ProductoTienda p)
    {
        (string, object?)[] parametros =
        {
            ("$n", p.Nombre.Trim()), ("$p", ACentavos(p.Precio)),
            ("$e", p.Existencia is { } e ? e : DBNull.Value), ("$a", p.Activo ? 1 : 0),
        };
        // The same parameter array serves both paths, and the update appends $id. A null
        // Existencia is stored as NULL, meaning stock is not tracked, so RegistrarVenta and
        // AnularVenta leave that product's stock alone.
        if (p.Id == 0)
            p.Id = Insertar("INSERT INTO ProductosTienda(Nombre, PrecioCent, Existencia, Activo) VALUES($n, $p, $e, $a)", parametros);
        else
            Cambiar("UPDATE ProductosTienda SET Nombre = $n, PrecioCent = $p, Existencia = $e, Activo = $a WHERE Id = $id",
                    parametros.Concat(new[] { ("$id", (object?)p.Id) }).ToArray());
        return p;
    }

    public VentaTienda RegistrarVenta(VentaTienda v)
    {
        // The sale insert and the stock decrement share one transaction, so neither is saved
        // without the other.
        using var cn = Abrir();
        using var tx = cn.BeginTransaction();
        using (var ins = cn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO VentasTienda(ProductoId, Producto, Cantidad, PrecioCent, Metodo, Fecha, ClienteId)\n" +
                              "VALUES($p, $n, $c, $pr, $m, $f, $cl) RETURNING Id;";
            ins.Parameters.AddWithValue("$p", v.ProductoId);
            // The product name and unit price are copied into the sale row, so later edits to the
            // product don't change past sales.
            ins.Parameters.AddWithValue("$n", v.Producto);
            ins.Parameters.AddWithValue("$c", v.Cantidad);
            ins.Parameters.AddWithValue("$pr", ACentavos(v.PrecioUnitario));
            ins.Parameters.AddWithValue("$m", v.Metodo);
            ins.Parameters.AddWithValue("$f", v.Fecha.ToString(FechaHoraFmt, Inv));
            // The customer is optional; null is stored as NULL.
            ins.Parameters.AddWithValue("$cl", v.ClienteId is { } cl ? cl : DBNull.Value);
            v.Id = Convert.ToInt32(ins.ExecuteScalar(), Inv);
        }
        using (var desc = cn.CreateCommand())
        {
            desc.Transaction = tx;
            // Only products with tracked stock change: an Existencia of 10 with Cantidad 3 becomes
            // 7. NULL stays NULL because the WHERE clause excludes it.
            desc.CommandText = "UPDATE ProductosTienda SET Existencia = Existencia - $c WHERE Id = $p AND Existencia IS NOT NULL";
            desc.Parameters.AddWithValue("$c", v.Cantidad);
            desc.Parameters.AddWithValue("$p", v.ProductoId);
            desc.ExecuteNonQuery();
        }
        tx.Commit();
        return v;
    }

    public void AnularVenta(int id)
    {
        // Stock restoration and deletion run in one command inside one transaction.
        using var cn = Abrir();
        using var tx = cn.BeginTransaction();
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // The UPDATE must run first because its subqueries read the sale row that the DELETE then
        // removes. For example, undoing a sale of 3 on a stock of 7 restores 10. An unknown id
        // matches no product and deletes nothing.
        cmd.CommandText = "UPDATE ProductosTienda SET Existencia = Existencia + (SELECT Cantidad FROM VentasTienda WHERE Id = $id)\n" +
                          "WHERE Id = (SELECT ProductoId FROM VentasTienda WHERE Id = $id) AND Existencia IS NOT NULL;\n" +
                          "DELETE FROM VentasTienda WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Maps one sale row; the customer is optional and read back as null when absent.
    /// </summary>
    private static VentaTienda LeerVenta(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ProductoId = r.GetInt32(r.GetOrdinal("ProductoId")),
        Producto = r.GetString(r.GetOrdinal("Producto")),
        Cantidad = r.GetInt32(r.GetOrdinal("Cantidad")),
        PrecioUnitario = DeCentavos(r.GetInt64(r.GetOrdinal("PrecioCent"))),
        Metodo = r.GetString(r.GetOrdinal("Metodo")),
        Fecha = LeerFechaHora(r, "Fecha"),
        ClienteId = r.IsDBNull(r.GetOrdinal("ClienteId")) ? null : r.GetInt32(r.GetOrdinal("ClienteId")),
    };

    /// <summary>
    /// Filters by the sale timestamp, half-open, newest first.
    /// </summary>
    public List<VentaTienda> VentasEntre(DateTime desde, DateTime hasta) => Leer(
        "SELECT * FROM VentasTienda WHERE Fecha >= $d AND Fecha < $h ORDER BY Fecha DESC", LeerVenta,
        ("$d", desde.ToString(FechaHoraFmt, Inv)), ("$h", hasta.ToString(FechaHoraFmt, Inv)));

    /// <summary>
    /// Filters by Fecha, the moment the pass was sold, not by the Desde/Hasta period it covers.
    /// </summary>
    public List<Pase> PasesVendidosEntre(DateTime desde, DateTime hasta) => Leer(
        "SELECT * FROM Pases WHERE Fecha >= $d AND Fecha < $h ORDER BY Fecha DESC", LeerPase,
        ("$d", desde.ToString(FechaHoraFmt, Inv)), ("$h", hasta.ToString(FechaHoraFmt, Inv)));

    // ----------------------------------------------------------- clases grupales

    private static ClaseGrupal LeerClase(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        Nombre = r.GetString(r.GetOrdinal("Nombre")),
        Dia = (DayOfWeek)r.GetInt32(r.GetOrdinal("Dia")),
        Hora = TimeOnly.ParseExact(r.GetString(r.GetOrdinal("Hora")), "HH:mm", Inv),
        Cupo = r.GetInt32(r.GetOrdinal("Cupo")),
        Instructor = Texto(r, "Instructor"),
        Activa = r.GetInt32(r.GetOrdinal("Activa")) == 1,
    };

    /// <summary>
    /// Dia is DayOfWeek's integer value (Sunday is 0). Hora is zero-padded "HH:mm" text, so text
    /// order is chronological within each day.
    /// </summary>
    public List<ClaseGrupal> Clases(bool incluirInactivas = false) => Leer(
        "SELECT * FROM Clases " + (incluirInactivas ? "" : "WHERE Activa = 1") + " ORDER BY Dia, Hora", LeerClase);

    /// <summary>
    /// Returns null when no class has that Id.
    /// </summary>
    public ClaseGrupal? Clase(int id) => Leer("SELECT * FROM Clases WHERE Id = $id", LeerClase, ("$id", id)).FirstOrDefault();

    public ClaseGrupal GuardarClase(ClaseGrupal c)
    {
        (string, object?)[] parametros =
        {
            ("$n", c.Nombre.Trim()), ("$d", (int)c.Dia), ("$h", c.Hora.ToString("HH:mm", Inv)),
            ("$c", c.Cupo), ("$i", Nulo(string.IsNullOrWhiteSpace(c.Instructor) ? null : c.Instructor.Trim())),
            ("$a", c.Activa ? 1 : 0),
        };
        // Same insert/update split as GuardarProducto. A blank instructor is stored as NULL and
        // any other name is trimmed.
        if (c.Id == 0)
            c.Id = Insertar("INSERT INTO Clases(Nombre, Dia, Hora, Cupo, Instructor, Activa) VALUES($n, $d, $h, $c, $i, $a)", parametros);
        else
            Cambiar("UPDATE Clases SET Nombre = $n, Dia = $d, Hora = $h, Cupo = $c, Instructor = $i, Activa = $a WHERE Id = $id",
                    parametros.Concat(new[] { ("$id", (object?)c.Id) }).ToArray());
        return c;
    }

    private static ReservaClase LeerReserva(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClaseId = r.GetInt32(r.GetOrdinal("ClaseId")),
        ClienteId = r.GetInt32(r.GetOrdinal("ClienteId")),
        Fecha = LeerFecha(r, "Fecha"),
        Creada = LeerFechaHora(r, "Creada"),
    };

    /// <summary>
    /// Returns the bookings for one class on one date, earliest first by creation time.
    /// </summary>
    public List<ReservaClase> ReservasDe(int claseId, DateOnly fecha) => Leer(
        "SELECT * FROM ReservasClase WHERE ClaseId = $c AND Fecha = $f ORDER BY Creada", LeerReserva,
        ("$c", claseId), ("$f", D(fecha)));

    public ReservaClase RegistrarReserva(ReservaClase r)
    {
        try
        {
            // UNIQUE(ClaseId, ClienteId, Fecha) makes a second booking by the same client for the
            // same class and date fail with code 19, which is reported as a duplicate.
            r.Id = Insertar(
                "INSERT INTO ReservasClase(ClaseId, ClienteId, Fecha, Creada) VALUES($c, $cl, $f, $cr)",
                ("$c", r.ClaseId), ("$cl", r.ClienteId), ("$f", D(r.Fecha)), ("$cr", r.Creada.ToString(FechaHoraFmt, Inv)));
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        {
            throw new DatoDuplicadoException("Ya tiene su puesto en esa clase.");
        }
        return r;
    }

    /// <summary>
    /// Deletes the booking outright, which frees the same class date for that client to book again.
    /// </summary>
    public void CancelarReserva(int id) => Cambiar("DELETE FROM ReservasClase WHERE Id = $id", ("$id", id));
}
