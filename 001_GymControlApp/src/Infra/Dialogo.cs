using System.Windows;

namespace GymControl.App.Infra;

/// <summary>Cuadros de aviso/pregunta.</summary>
public static class Dialogo
{
    /// <summary>
    /// When there is no main window the owner is null and the box has no owner.
    /// </summary>
    public static void Error(string mensaje)
        => MessageBox.Show(Application.Current?.MainWindow, mensaje, "Pulso",
            MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Info(string mensaje)
        => MessageBox.Show(Application.Current?.MainWindow, mensaje, "Pulso",
            MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirmar(string mensaje)
        => MessageBox.Show(Application.Current?.MainWindow, mensaje, "Pulso",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
