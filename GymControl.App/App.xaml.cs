using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using GymControl.App.Infra;
using GymControl.App.ViewModels;
using GymControl.Core;

namespace GymControl.App;

public partial class App : Application
{
    /// <summary>
    /// One client for the whole process, so every WhatsApp API sender shares it; requests give up
    /// after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Datos no privilegiados en AppData; GYMCONTROL_DB, si tiene valor, la
    /// sobreescribe (útil para portátiles y soporte).</summary>
    public static string RutaBase =>
        Environment.GetEnvironmentVariable("GYMCONTROL_DB") is { Length: > 0 } ruta
            ? ruta
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GymControl", "gym.db");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Toda la UI en español de Venezuela, con formatos de mes correctos (lun/mar/mié).
        var cultura = CultureInfo.GetCultureInfo("es-VE");
        // Sets the default for threads created later, while the next line covers the UI thread
        // that already exists.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = cultura;
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = cultura;
        // WPF bindings format with the element's Language, not the thread culture, so without this
        // dates and numbers in XAML would stay en-US.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(cultura.IetfLanguageTag)));

        // Hooked before the database opens, so failures from here on are logged and shown instead
        // of ending the process.
        DispatcherUnhandledException += Fallo;

        GymStore store;
        try { store = new GymStore(RutaBase); }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo abrir la base de datos:\n" + RutaBase + "\n\n" + ex.Message,
                "Pulso", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks the failed start; no window has been created yet.
            Shutdown(1);
            return;
        }

        // The clock is passed as a delegate so the service reads the time on each call.
        var service = new GymService(store, () => DateTime.Now);

        // Semilla de demostración, solo si se pide por argumento.
        if (e.Args.Contains("--datos-demo"))
            DatosDemo.Cargar(service);

        var seguridad = new SeguridadService(store, () => DateTime.Now);
        // Los dispositivos de huella se cablean aquí; sin ninguno, cada método queda sin dispositivo.
        var servicios = new Servicios(service, seguridad,
            CrearEnviador,
            m => new SinDispositivo(m));

        // The DataContext is set in the initializer, after the constructor, so MainWindow's
        // DataContextChanged handler already exists and subscribes to the shell.
        var ventana = new MainWindow
        {
            DataContext = new ShellViewModel(servicios)
        };
        MainWindow = ventana;
        ventana.Show();

        // No bloquea el arranque: busca versión nueva en segundo plano.
        Actualizador.BuscarAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Si hay una actualización pendiente, se aplica al salir.
        Actualizador.AplicarAlSalir();
        base.OnExit(e);
    }

    private static IEnviadorWhatsApp CrearEnviador(Configuracion c)
    {
        if (c.ModoWhatsApp != ModoWhatsApp.ApiCloud)
            return new EnviadorEnlace(AbrirEnlace);

        // Only the official API mode reveals the stored token; any other mode opens links and
        // needs no credentials.
        return new EnviadorApiCloud(Http, Secretos.Revelar(c.WhatsAppToken),
            c.WhatsAppPhoneNumberId, c.WhatsAppIdioma);
    }

    /// <summary>Abre el enlace con el programa del sistema; si GYMCONTROL_WHATSAPP_ARCHIVO
    /// tiene valor, el enlace se anota en ese archivo en lugar de abrirse.</summary>
    private static void AbrirEnlace(string url)
    {
        var constancia = Environment.GetEnvironmentVariable("GYMCONTROL_WHATSAPP_ARCHIVO");
        if (!string.IsNullOrEmpty(constancia))
        {
            // When the variable is set, nothing is launched; each link is appended as one line to
            // that file.
            File.AppendAllText(constancia, url + Environment.NewLine);
            return;
        }
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void Fallo(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the app running after the error dialog.
        e.Handled = true;
        try
        {
            // The log sits next to the database file, so GYMCONTROL_DB also moves it.
            File.AppendAllText(
                Path.Combine(Path.GetDirectoryName(RutaBase)!, "errores.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        }
        catch (IOException) { }
        Dialogo.Error("Ocurrió un error inesperado:\n" + e.Exception.Message);
    }
}
