using System;
using System.Globalization;
using System.Windows.Data;

namespace GymControl.App.Infra;

/// <summary>
/// Enlaza el valor de un TAB/radio al elemento del enum que representa.
/// El TAB queda marcado cuando el valor del ViewModel coincide con el parámetro; al marcarlo,
/// ese elemento del enum se escribe en el ViewModel.
/// Por convención se pasa el ToString() del enum como ConverterParameter.
/// </summary>
public sealed class EnumIgual : IValueConverter
{
    /// <summary>
    /// Both sides are compared as strings, so the ConverterParameter must match the enum member's
    /// name exactly, including case.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value?.ToString() == parameter?.ToString();

    /// <summary>
    /// Unchecking a radio sends false; returning DoNothing keeps the other tab's check from
    /// overwriting the ViewModel value.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true && parameter is string s ? Enum.Parse(targetType, s) : Binding.DoNothing;
}
