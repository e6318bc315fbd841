using GymControl.App.Infra;
using System.Windows;
using System.Windows.Media;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Alto is the bar's height and Destacada marks one bar to highlight.
/// </summary>
public sealed record Barra(string Etiqueta, string Valor, double Alto, bool Destacada);

// Contra el período anterior (el mes, o la semana): null cuando no hay nada
// que mostrar, «Nuevo» si antes no había nada, o la variación redondeada a porcentaje.
public sealed record Tendencia(string Texto, bool Sube, string Nota)
{
    public static Tendencia? Entre(double actual, double anterior, string nota)
    {
        // A zero or negative previous value gives no ratio. In that case growth from nothing reads
        // as new, and nothing at all gives no trend.
        if (anterior <= 0) return actual > 0 ? new("Nuevo", true, nota) : null;
        var variacion = (actual - anterior) / anterior;
        var signo = variacion >= 0 ? "↑" : "↓";
        // For example, 120 against 100 gives "↑ 20%", and 75 against 100 gives "↓ 25%". P0 formats
        // with the current culture.
        return new($"{signo} {Math.Abs(variacion):P0}", variacion >= 0, nota);
    }
}

// Una fila con barra proporcional.
public sealed record FilaEstado(string Nombre, int Cantidad, int Total, string Color)
{
    public string Porcentaje => $"{(double)Cantidad / Total:P0}";
    /// <summary>
    /// These are star widths, so 3 of 10 splits as 3* filled and 7* empty. The empty part never
    /// goes below zero.
    /// </summary>
    public GridLength Lleno => new(Cantidad, GridUnitType.Star);
    public GridLength Vacio => new(Math.Max(0, Total - Cantidad), GridUnitType.Star);
    /// <summary>
    /// Color is a resource key, not a colour value. The brush is looked up in the application's
    /// resources.
    /// </summary>
    public Brush Pincel => (Brush)Application.Current.FindResource(Color);
}
