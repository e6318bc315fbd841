using System.Windows;

namespace GymControl.App.Infra;

/// <summary>Cuadros de aviso/pregunta.</summary>
public static class Dialogo
{
    /// <summary>
    /// When there is no main window the owner is null and the box has no owner.
    /// </summary>
    public static void Error(string mensaje)
        => Mostrar(mensaje, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Info(string mensaje)
        => Mostrar(mensaje, MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirmar(string mensaje)
        => Mostrar(mensaje, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    // The owner overload refuses a null window, so without a main window the ownerless one is used.
    private static MessageBoxResult Mostrar(string mensaje, MessageBoxButton botones, MessageBoxImage icono)
        => Application.Current?.MainWindow is { } dueno
            ? MessageBox.Show(dueno, mensaje, "Pulso", botones, icono)
            : MessageBox.Show(mensaje, "Pulso", botones, icono);
}
