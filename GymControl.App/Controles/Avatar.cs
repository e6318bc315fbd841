using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GymControl.App.Controles;

/// <summary>
/// Círculo con las iniciales del cliente, con colores fijos iguales en todos los temas.
/// </summary>
public sealed class Avatar : Border
{
    public static readonly DependencyProperty InicialesProperty =
        DependencyProperty.Register(nameof(Iniciales), typeof(string), typeof(Avatar),
            new PropertyMetadata("", (d, _) => ((Avatar)d)._texto.Text = ((Avatar)d).Iniciales ?? ""));

    private readonly TextBlock _texto;

    public Avatar()
    {
        _texto = new TextBlock
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Letra,
        };
        // Width equals twice the corner radius below, which is what makes the border a full
        // circle.
        Width = Height = 40;
        CornerRadius = new CornerRadius(20);
        Background = Fondo;
        Child = _texto;
    }

    public string Iniciales
    {
        get => (string)GetValue(InicialesProperty);
        set => SetValue(InicialesProperty, value);
    }

    // Marca fija: íntegra en todos los temas.
    private static SolidColorBrush Congelar(string hex)
    {
        // Freezing lets one static brush be shared by every avatar without change tracking.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }

    // Fondo y letra fijos, congelados una sola vez y compartidos por todos los avatares.
    private static readonly SolidColorBrush Fondo = Congelar("#E4E6E7");
    /// <summary>
    /// These fields are initialised before any constructor runs, so Fondo and Letra are ready when
    /// the first Avatar is built.
    /// </summary>
    private static readonly SolidColorBrush Letra = Congelar("#181A1D");
}
