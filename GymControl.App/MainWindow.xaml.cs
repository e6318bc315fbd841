using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GymControl.App.ViewModels;

namespace GymControl.App;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public MainWindow()
    {
        InitializeComponent();

        AjustarAPantalla();

        DataContextChanged += (_, e) =>
        {
            // Unsubscribes from the old view model so a replaced shell no longer toggles kiosk
            // mode on this window.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged viejo) viejo.PropertyChanged -= Cambio;
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged nuevo) nuevo.PropertyChanged += Cambio;
        };
    }

    /// <summary>Amolda la ventana al área útil del monitor: los mínimos no pasan de ella y,
    /// si el tamaño no cabe, se acota, se arrima a la esquina del área y se maximiza.</summary>
    private void AjustarAPantalla()
    {
        var area = SystemParameters.WorkArea;

        // A minimum larger than the work area would keep the window from fitting, so the minimums
        // are capped first.
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);

        if (Width <= area.Width && Height <= area.Height)
        {
            // Cabe: no hay nada que ajustar.
            return;
        }

        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);

        // Moves the window to the work area's corner so that restoring from maximized keeps it on
        // screen.
        Left = area.Left;
        Top = area.Top;
        // Without Manual, the position from the XAML startup location would override Left and Top.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Maximized;
    }

    private void Cambio(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the kiosk flag matters here; every other property change is ignored.
        if (e.PropertyName != nameof(ShellViewModel.ModoKiosco) || sender is not ShellViewModel vm) return;

        // Kiosco = cara de TERMINAL: sin marco, a pantalla completa. Se pasa por Normal antes
        // de maximizar para que la ventana sin marco cubra también la barra de tareas.
        if (vm.ModoKiosco)
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // Leaving kiosk restores the frame and returns to a normal window rather than staying
            // maximized.
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>Pinta la barra de título en blanco y el texto casi negro. DWM lo hace con
    /// API del sistema: la barra de título sigue siendo la de Windows.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle only exists from this point on, which is why this runs here and not in the
        // constructor.
        var hwnd = new WindowInteropHelper(this).Handle;

        int oscuro = 0;    // barra en modo claro
        // Attribute 20 sets immersive dark mode; 0 keeps the title bar light.
        DwmSetWindowAttribute(hwnd, 20, ref oscuro, sizeof(int));

        // DWM reads COLORREF as 0x00BBGGRR, so the RGB bytes are written in reverse order.
        int fondo = 0xFFFFFF;  // blanco (#FFFFFF) en BGR
        DwmSetWindowAttribute(hwnd, 35, ref fondo, sizeof(int));

        int texto = 0x1D1A18;  // casi negro (#181A1D) en BGR
        DwmSetWindowAttribute(hwnd, 36, ref texto, sizeof(int));
    }
}
