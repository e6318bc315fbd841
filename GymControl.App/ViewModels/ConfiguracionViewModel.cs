/*
 * Backs the settings page, keeping a working copy of the store's Configuracion in `_c` and
 * exposing its fields for binding. Text-based numeric fields live in private strings that Cargar
 * fills and GuardarConfig parses; the other setters write straight into `_c`, and every setter
 * calls Cambio to clear the "saved" message. A save validates the fields, copies the parsed values
 * and the re-protected token into `_c`, persists it, deletes unused logo files, refreshes the
 * shell and reloads. Choosing a logo copies the image into the data folder under a timestamped
 * name, and the backup command hands a chosen path to the store.
 */
using GymControl.App.Infra;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using GymControl.Core;

namespace GymControl.App.ViewModels;

public sealed class ConfiguracionViewModel : PaginaVm
{
    // Cómo se muestra todo esto en WhatsApp, para enseñárselo al gimnasio.
    private static readonly EstadoCuenta Ejemplo = new(
        new Cliente { Nombre = "María", Apellido = "González", FechaInscripcion = new DateOnly(2026, 1, 10) },
        EstadoPago.Moroso, [new(2026, 10), new(2026, 11)], 40, new Periodo(2026, 9),
        DateTime.Today.AddDays(-9), null);

    /// <summary>
    /// Working copy: direct setters change it at once, so unsaved edits live only here, and each
    /// Cargar replaces it and drops them.
    /// </summary>
    private Configuracion _c = new();
    /// <summary>
    /// Numeric inputs stay as raw text so the user can type partial or invalid values; they are
    /// parsed only when saving, and Cuota also in ConCuota for the preview.
    /// </summary>
    private string _cuota = "", _diaCorte = "", _diasAusencia = "", _largoPin = "", _guardado = "";
    // El logo que está puesto ahora: SIEMPRE es el archivo de `_c.Logo`, para
    // que nunca se muestre uno que tiene otro nombre.
    private ImageSource? _logo;
    private string _paseDia = "", _paseSemana = "", _paseQuincena = "";

    public ConfiguracionViewModel(Servicios s) : base(s)
    {
        Guardar = new Comando(GuardarConfig);
        Respaldar = new Comando(RespaldarBase);
        AbrirCarpeta = new Comando(() =>
        {
            // `/select,` opens the folder with the database file highlighted; the path is quoted
            // so spaces in it survive.
            Process.Start(new ProcessStartInfo("explorer.exe",
                                               $"/select,\"{Gym.Store.RutaArchivo}\"")
            { UseShellExecute = true });
        });
        ElegirLogo = new Comando(ElegirArchivoLogo);
        // Only clears the file name in `_c`; the file itself stays until a later successful save
        // runs BorrarLogosViejos. It can run only while a logo is shown.
        QuitarLogo = new Comando(() => { _c.Logo = ""; LogoVista = null; Cambio(); },
                                 () => _logo is not null);
    }

    public override string Titulo => "Configuración";
    public override string Icono => "\uE713";

    public Comando Guardar { get; }
    public Comando Respaldar { get; }
    public Comando AbrirCarpeta { get; }
    public Comando ElegirLogo { get; }
    public Comando QuitarLogo { get; }

    // El token de WhatsApp se guarda cifrado en `_c`, así que esta vista lo
    // descifra al cargar y lo vuelve a cifrar al guardar.
    public string Token { get; set; } = "";

    public SeccionConfig Seccion
    {
        get;
        // The four section flags are re-announced only when Set reports that the value actually
        // changed.
        set { if (Set(ref field, value)) foreach (var c in new[] { nameof(EnGimnasio), nameof(EnEntrada), nameof(EnWhatsApp), nameof(EnDatos) }) Avisar(c); }
    }

    public bool EnGimnasio => Seccion == SeccionConfig.Gimnasio;
    public bool EnEntrada => Seccion == SeccionConfig.Entrada;
    public bool EnWhatsApp => Seccion == SeccionConfig.WhatsApp;
    public bool EnDatos => Seccion == SeccionConfig.Datos;

    public event Action<string>? TokenCargado;

    /// <summary>
    /// InicialesGym is derived from the name, so it is re-announced as well.
    /// </summary>
    public string NombreGym { get => _c.NombreGym; set { _c.NombreGym = value; Cambio(); Avisar(nameof(InicialesGym)); } }
    public string InicialesGym => Imagenes.Iniciales(_c.NombreGym);
    public string MensajeBienvenida { get => _c.MensajeBienvenida; set { _c.MensajeBienvenida = value; Cambio(); } }
    public ImageSource? LogoVista
    {
        get => _logo;
        // HayLogo reads `_logo` too, so both names are announced on every change.
        private set { _logo = value; Avisar(nameof(LogoVista)); Avisar(nameof(HayLogo)); }
    }
    public bool HayLogo => _logo is not null;
    public bool UsarControlAcceso { get => _c.UsarControlAcceso; set { _c.UsarControlAcceso = value; Cambio(); } }
    public string Moneda { get => _c.Moneda; set { _c.Moneda = value; Cambio(); } }
    /// <summary>
    /// The payment preview includes the fee, so VistaPago is refreshed while typing.
    /// </summary>
    public string Cuota { get => _cuota; set { _cuota = value; Cambio(); Avisar(nameof(VistaPago)); } }
    public string DiaCorte { get => _diaCorte; set { _diaCorte = value; Cambio(); } }
    public string PrecioPaseDia { get => _paseDia; set { _paseDia = value; Cambio(); } }
    public string PrecioPaseSemana { get => _paseSemana; set { _paseSemana = value; Cambio(); } }
    public string PrecioPaseQuincena { get => _paseQuincena; set { _paseQuincena = value; Cambio(); } }
    public string DiasAusencia { get => _diasAusencia; set { _diasAusencia = value; Cambio(); } }
    public string LargoPin { get => _largoPin; set { _largoPin = value; Cambio(); } }
    public MetodoAcceso MetodoAcceso { get => _c.MetodoAcceso; set { _c.MetodoAcceso = value; Cambio(); Avisar(nameof(NotaMetodo)); } }
    public bool BloquearMorosos { get => _c.BloquearMorosos; set { _c.BloquearMorosos = value; Cambio(); } }
    public string CodigoPais { get => _c.CodigoPais; set { _c.CodigoPais = value; Cambio(); } }
    public ModoWhatsApp ModoWhatsApp { get => _c.ModoWhatsApp; set { _c.ModoWhatsApp = value; Cambio(); Avisar(nameof(EsApi)); } }
    public bool EsApi => _c.ModoWhatsApp == ModoWhatsApp.ApiCloud;
    public string PhoneNumberId { get => _c.WhatsAppPhoneNumberId; set { _c.WhatsAppPhoneNumberId = value; Cambio(); } }
    public string PlantillaPago { get => _c.WhatsAppPlantillaPago; set { _c.WhatsAppPlantillaPago = value; Cambio(); } }
    public string PlantillaAsistencia { get => _c.WhatsAppPlantillaAsistencia; set { _c.WhatsAppPlantillaAsistencia = value; Cambio(); } }
    public string Idioma { get => _c.WhatsAppIdioma; set { _c.WhatsAppIdioma = value; Cambio(); } }
    public string MensajePago { get => _c.MensajePago; set { _c.MensajePago = value; Cambio(); Avisar(nameof(VistaPago)); } }
    public string MensajeAsistencia { get => _c.MensajeAsistencia; set { _c.MensajeAsistencia = value; Cambio(); Avisar(nameof(VistaAsistencia)); } }
    public string RutaBase => Gym.Store.RutaArchivo;
    public string Guardado { get => _guardado; private set => Set(ref _guardado, value); }

    // Qué diferencia, en el día a día del gimnasio, cada método.
    public string NotaMetodo => _c.MetodoAcceso switch
    {
        MetodoAcceso.Pin => "Cada cliente recibe un PIN al inscribirse y lo marca en la pantalla de Acceso.",
        MetodoAcceso.Cedula => "El cliente escribe su número de cédula. Es simple, pero cualquiera que la sepa puede entrar.",
        MetodoAcceso.Huella => "Requiere un lector de huella con su SDK (ZKTeco, DigitalPersona…). Mientras no esté conectado, se entra con PIN.",
        _ => "Requiere una cámara y un motor de reconocimiento facial. Mientras no esté conectado, se entra con PIN.",
    };

    /// <summary>
    /// Renders the message with the fixed sample account; ConCuota first pushes the typed fee into
    /// `_c`.
    /// </summary>
    public string VistaPago => PlantillaMensaje.Pago(Ejemplo, ConCuota());
    public string VistaAsistencia => PlantillaMensaje.Asistencia(Ejemplo, _c, DateTime.Today);

    private Configuracion ConCuota()
    {
        // Side effect of a getter: typing "45" sets `_c.CuotaMensual` to 45 before any save, while
        // unparseable text leaves the previous amount.
        if (Numero.TryMonto(_cuota, out var c)) _c.CuotaMensual = c;
        return _c;
    }

    private void Cambio() => Guardado = "";

    public override void Cargar()
    {
        // Order matters: text fields are formatted from the fresh `_c` with the invariant culture,
        // then every binding is notified, and only after that is the decrypted token handed to
        // TokenCargado listeners.
        _c = Gym.Store.ObtenerConfiguracion();
        Token = Secretos.Revelar(_c.WhatsAppToken);
        _cuota = Numero.Monto(_c.CuotaMensual);
        _diaCorte = _c.DiaCorte.ToString(CultureInfo.InvariantCulture);
        _paseDia = Numero.Monto(_c.PrecioPaseDia);
        _paseSemana = Numero.Monto(_c.PrecioPaseSemana);
        _paseQuincena = Numero.Monto(_c.PrecioPaseQuincena);
        _diasAusencia = _c.DiasAusencia.ToString(CultureInfo.InvariantCulture);
        _largoPin = _c.LongitudPin.ToString(CultureInfo.InvariantCulture);
        _logo = Imagenes.Cargar(S.RutaLogo(_c.Logo), 256);
        Guardado = "";
        // An empty property name signals that all properties changed, refreshing every binding at
        // once.
        Avisar(string.Empty);
        TokenCargado?.Invoke(Token);
    }

    private void GuardarConfig()
    {
        // Checks run in order, and the first failure shows one dialog and returns before any
        // parsed value reaches `_c`. The int fields go through int.TryParse with the current
        // culture and are only checked for being numbers here.
        if (!Numero.TryMonto(Cuota, out var cuota))
            { Dialogo.Error("La cuota mensual no es un número válido."); return; }
        if (!int.TryParse(DiaCorte, out var dia))
            { Dialogo.Error("El día de corte debe ser un número."); return; }
        if (!int.TryParse(DiasAusencia, out var ausencia))
            { Dialogo.Error("Los días de ausencia deben ser un número."); return; }
        if (!int.TryParse(LargoPin, out var pin))
            { Dialogo.Error("El largo del PIN debe ser un número."); return; }
        // The prices must parse and also be non-negative: "-5" parses but fails `pd < 0`.
        if (!Numero.TryMonto(PrecioPaseDia, out var pd) || !Numero.TryMonto(PrecioPaseSemana, out var ps) || !Numero.TryMonto(PrecioPaseQuincena, out var pq) || pd < 0 || ps < 0 || pq < 0)
            { Dialogo.Error("Revisa los precios de los pases: deben ser números."); return; }
        if (string.IsNullOrWhiteSpace(_c.NombreGym))
            { Dialogo.Error("Escribe el nombre del gimnasio."); return; }
        // Only ApiCloud mode needs the token and Phone Number ID; other modes accept them empty.
        if (EsApi && (string.IsNullOrWhiteSpace(Token) || string.IsNullOrWhiteSpace(PhoneNumberId)))
            { Dialogo.Error("Para el modo automático hacen falta el token y el Phone Number ID de WhatsApp Business."); return; }

        _c.CuotaMensual = cuota;
        _c.DiaCorte = dia;
        _c.PrecioPaseDia = pd;
        _c.PrecioPaseSemana = ps;
        _c.PrecioPaseQuincena = pq;
        _c.DiasAusencia = ausencia;
        _c.LongitudPin = pin;
        _c.NombreGym = _c.NombreGym.Trim();
        // The token is trimmed and re-protected on every save, even when it is empty.
        _c.WhatsAppToken = Secretos.Proteger(Token.Trim());

        try
        {
            // An ArgumentException thrown while saving is shown as its message and stops the save,
            // so the cleanup and reload below do not run.
            Gym.GuardarConfiguracion(_c);
        }
        catch (ArgumentException ex)
        {
            Dialogo.Error(ex.Message);
            return;
        }
        // Runs only after a successful save, so a logo that was picked but not saved is not
        // treated as the current one.
        BorrarLogosViejos();
        S.Shell.RefrescarGimnasio();
        Cargar();
        // Set after Cargar, because Cargar clears Guardado.
        Guardado = "Cambios guardados";
    }

    private void ElegirArchivoLogo()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Elegir el logo del gimnasio",
            Filter = Imagenes.Filtro,
        };
        if (dlg.ShowDialog() != true) return;

        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes.
        if (new FileInfo(dlg.FileName).Length > 5 * 1024 * 1024)
        {
            Dialogo.Error("La imagen pesa más de 5 MB. Usa una más liviana.");
            return;
        }
        // Se la abre antes de aceptarla: así nunca queda como logo un archivo que
        // no es una imagen.
        if (Imagenes.Cargar(dlg.FileName, 256) is null)
        {
            Dialogo.Error("Ese archivo no es una imagen que se pueda abrir.");
            return;
        }

        // Se copia a la carpeta de datos y el archivo se guarda por su NOMBRE,
        // nunca por una ruta absoluta: la base se mueve a otra PC y el logo entero
        // anda con ella.
        // El nombre lleva la fecha: así NO es nunca igual al anterior, y aunque
        // el borrado de atrás fallara (archivo en uso), lo visible sería siempre
        // la vista de aquí, ya recargada.
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // The name has the form logo-yyyyMMddHHmmss plus the lowercased extension. Two picks
        // within the same second produce the same name, and `overwrite: true` replaces the first
        // copy.
        var nombre = $"logo-{DateTime.Now:yyyyMMddHHmmss}{ext}";
        File.Copy(dlg.FileName, Path.Combine(S.CarpetaDatos, nombre), overwrite: true);
        _c.Logo = nombre;
        // The preview is loaded from the copy in the data folder, not from the original file.
        LogoVista = Imagenes.Cargar(S.RutaLogo(nombre), 256);
        Cambio();
    }

    // Borra los logos que ya no se usan, para que la carpeta de datos no se llene.
    private void BorrarLogosViejos()
    {
        try
        {
            // Every file matching `logo-*.*` except the current name is deleted, comparing names
            // case-insensitively; when the logo was removed, `_c.Logo` is empty and all of them
            // go.
            foreach (var f in Directory.EnumerateFiles(S.CarpetaDatos, "logo-*.*"))
                if (!string.Equals(Path.GetFileName(f), _c.Logo, StringComparison.OrdinalIgnoreCase))
                    File.Delete(f);
        }
        // Un archivo en uso o una carpeta recién borrada no deben impedir guardar.
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void RespaldarBase()
    {
        // The suggested name comes from Gym.Ahora in the form Pulso-respaldo-yyyy-MM-dd-HHmm.db
        // and is placed in the user's Documents folder.
        var dlg = new SaveFileDialog
        {
            Title = "Guardar respaldo",
            FileName = $"Pulso-respaldo-{Gym.Ahora:yyyy-MM-dd-HHmm}.db",
            Filter = "Base de Pulso (*.db)|*.db",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // A cancelled dialog writes nothing.
        if (dlg.ShowDialog() != true) return;
        Gym.Store.Respaldar(dlg.FileName);
        // The restore hint names only the file part of RutaBase, the file that the backup must
        // replace.
        Dialogo.Info("Respaldo guardado en:\n" + dlg.FileName + "\n\nPara restaurarlo, cierra la app y reemplaza el archivo:\n" + Path.GetFileName(RutaBase));
    }
}
