using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GymControl.App.Infra;

/// <summary>True/false, número o texto a Visibilidad. Con «inv» la regla se
/// da vuelta. Un string vacío cuenta como ausencia.</summary>
public sealed class VisibleSi : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other non-null type counts as present. Only the int type is checked here, so a
        // number stored as a long or a decimal is always visible.
        bool pasa = value switch
        {
            bool b => b,
            int n => n != 0,
            string s => s.Length > 0,
            null => false,
            _ => true,
        };
        // Any parameter other than "inv" is ignored.
        if (parameter as string == "inv") pasa = !pasa;
        return pasa ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
