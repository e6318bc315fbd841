using Velopack;

namespace GymControl.App;

/// <summary>
/// Punto de entrada. Velopack DEBE arrancarse antes que WPF: en una actualización vuelve a
/// lanzar el ejecutable en modo instalación, y si se creara la ventana primero se duplicaría.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Run may end the process during install or update hooks; nothing after it runs in that
        // case.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
