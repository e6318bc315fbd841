/*
 * Shows a payment state as a rounded label whose text and theme colors come from the state.
 * Setting Estado repaints it through the property callback.
 */
using System.Windows;
using System.Windows.Controls;
using GymControl.Core;

namespace GymControl.App.Controles;

/// <summary>
/// Pastilla con color + texto del estado de pago. Regla de oro: el color nunca va solo, va con el texto.
/// </summary>
public sealed class EstadoPastilla : Border
{
    public static readonly DependencyProperty EstadoProperty =
        DependencyProperty.Register(nameof(Estado), typeof(EstadoPago), typeof(EstadoPastilla),
            new PropertyMetadata(EstadoPago.AlDia, (d, _) => ((EstadoPastilla)d).Pintar()));

    private readonly TextBlock _texto = new() { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold };

    public EstadoPastilla()
    {
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(8, 3, 8, 3);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Child = _texto;
        // The callback only runs when the value changes, so without this call the default AlDia
        // state would appear blank until something sets Estado.
        Pintar();
    }

    public EstadoPago Estado
    {
        get => (EstadoPago)GetValue(EstadoProperty);
        set => SetValue(EstadoProperty, value);
    }

    private void Pintar()
    {
        // The discard arm covers Inactivo and any other value. The second and third names are
        // resource keys, and SetResourceReference makes them follow theme changes.
        var (etiqueta, fondo, letra) = Estado switch
        {
            EstadoPago.AlDia     => ("Al día", "ExitoFondo", "ExitoTexto"),
            EstadoPago.PorVencer => ("Por vencer", "AlertaFondo", "AlertaTexto"),
            EstadoPago.Moroso    => ("Debe", "PeligroFondo", "PeligroTexto"),
            _                    => ("Inactivo", "Niebla", "Pizarra"),
        };
        _texto.Text = etiqueta;
        SetResourceReference(BackgroundProperty, fondo);
        _texto.SetResourceReference(TextBlock.ForegroundProperty, letra);
        // Inactivo gets a 1-pixel border. Other states reset the thickness to 0, so a label
        // leaving Inactivo loses its border.
        if (Estado == EstadoPago.Inactivo) { SetResourceReference(BorderBrushProperty, "Plata"); BorderThickness = new Thickness(1); }
        else BorderThickness = new Thickness(0);
    }
}
