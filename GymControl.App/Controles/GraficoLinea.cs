// Gráfico de línea con tipografía de Pulso y un relleno que se desvanece hacia abajo. Línea curva con
// tangentes de Catmull-Rom acotadas: pasa por cada punto sin sobrepasarlo (no inventa tendencias).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GymControl.App.Controles;

public sealed class GraficoLinea : FrameworkElement
{
    private static readonly Typeface Letra = new("Segoe UI Variable Text");
    // La cuadrícula y las etiquetas van tenues: son referencia, el dato manda.
    private static readonly Brush Gris = Congelado(Color.FromRgb(101, 102, 106));
    private static readonly Pen Cuadricula = CrearPluma(Color.FromRgb(228, 230, 231), 1, new[] { 4.0, 4.0 });

    private static Brush Congelado(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen CrearPluma(Color c, double grosor, double[] guiones)
    { var p = new Pen(Congelado(c), grosor) { DashStyle = new DashStyle(guiones, 0) }; p.Freeze(); return p; }


    private static DependencyProperty Prop(string nombre, Type tipo, object defecto)
        => DependencyProperty.Register(nombre, tipo, typeof(GraficoLinea),
            new FrameworkPropertyMetadata(defecto, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValoresProperty = Prop(nameof(Valores), typeof(IList), null!);
    public static readonly DependencyProperty EtiquetasProperty = Prop(nameof(Etiquetas), typeof(IList), null!);
    public static readonly DependencyProperty TrazoProperty = Prop(nameof(Trazo), typeof(Brush), Brushes.RoyalBlue);
    public static readonly DependencyProperty ConEjesProperty = Prop(nameof(ConEjes), typeof(bool), false);

    public IList Valores { get => (IList)GetValue(ValoresProperty); set => SetValue(ValoresProperty, value); }
    public IList Etiquetas { get => (IList)GetValue(EtiquetasProperty); set => SetValue(EtiquetasProperty, value); }
    public Brush Trazo { get => (Brush)GetValue(TrazoProperty); set => SetValue(TrazoProperty, value); }
    /// <summary>
    /// Gráfica de trabajo: ejes con montos y etiquetas bajo cada punto. Apagado, es un sparkline
    /// a ancho completo, sin ejes ni etiquetas.
    /// </summary>
    public bool ConEjes { get => (bool)GetValue(ConEjesProperty); set => SetValue(ConEjesProperty, value); }

    // El gráfico ocupa todo el espacio que le den.
    protected override Size MeasureOverride(Size disponible) =>
        new(double.IsInfinity(disponible.Width) ? 0 : disponible.Width,
            double.IsInfinity(disponible.Height) ? 0 : disponible.Height);

    protected override void OnRender(DrawingContext dc)
    {
        // Each item must be convertible to double, otherwise rendering throws.
        var valores = Valores?.Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList() ?? new List<double>();
        // Nothing is drawn with no data or a space under ten pixels, which would be too small to
        // hold the chart.
        if (valores.Count == 0 || ActualWidth < 10 || ActualHeight < 10) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double izq = 0, arriba = 4, der = ActualWidth, abajo = ActualHeight - 2;
        var max = valores.Max();
        // Without axes, a non-positive maximum becomes 1 so the division below never divides by
        // zero.
        var tope = max <= 0 ? 1 : max;
        if (ConEjes)
        {
            // With axes the top is rounded up to a round value, for example a maximum of 340 gives
            // 500.
            tope = Redondear(max);
            izq = 56; arriba = 10; der = ActualWidth - 12; abajo = ActualHeight - 30;
            // Five gridlines, at 0, 25, 50, 75 and 100 percent of the top.
            for (int t = 0; t <= 4; t++)
            {
                var y = abajo - (abajo - arriba) * t / 4;
                dc.DrawLine(Cuadricula, new Point(izq, y), new Point(der, y));
                var etiqueta = Texto(Corto(tope * t / 4), 12, Gris, dpi);
                dc.DrawText(etiqueta, new Point(izq - 12 - etiqueta.Width, y - etiqueta.Height / 2));
            }
        }
        int n = valores.Count;
        // A single value has no spacing and sits centred horizontally.
        double paso = n == 1 ? 0 : (der - izq) / (n - 1);
        var puntos = valores.Select((v, i) => new Point(
            n == 1 ? (izq + der) / 2 : izq + paso * i,
            abajo - (abajo - arriba) * Math.Clamp(v / tope, 0, 1))).ToList();
        // A non-solid Trazo draws the line in that brush, but the fill falls back to RoyalBlue.
        var trazo = (Trazo as SolidColorBrush)?.Color ?? Colors.RoyalBlue;
        var linea = Curva(puntos, false);
        // The closed curve drops to the floor on both ends to form the fill area.
        var area = Curva(puntos, true, abajo);
        // Relleno del color del trazo: opaco arriba, transparente al fondo.
        var relleno = new LinearGradientBrush(
            Color.FromArgb(ConEjes ? (byte)70 : (byte)55, trazo.R, trazo.G, trazo.B),
            Color.FromArgb(0, trazo.R, trazo.G, trazo.B), 90);
        relleno.Freeze();
        dc.DrawGeometry(relleno, null, area);
        dc.DrawGeometry(null, new Pen(Trazo, ConEjes ? 2.5 : 2) { LineJoin = PenLineJoin.Round }, linea);

        if (!ConEjes) return; // el sparkline no lleva marcador ni etiquetas de eje
        // Only the last point gets the marker, which stands for the latest value.
        dc.DrawEllipse(Brushes.White, new Pen(Trazo, 2.5), puntos[^1], 6, 6);
        var etiquetas = Etiquetas?.Cast<object>().Select(e => e?.ToString() ?? "").ToList() ?? new List<string>();
        // Only labels that have a matching point are drawn; any extras are ignored.
        for (int i = 0; i < Math.Min(etiquetas.Count, n); i++)
        {
            var tx = Texto(etiquetas[i], 12, Gris, dpi);
            // The clamp keeps the first and last labels from running past the edges of the
            // control; when the control is too narrow for both, the left edge wins.
            double x = Math.Clamp(puntos[i].X - tx.Width / 2, izq - 8, Math.Max(izq - 8, ActualWidth - tx.Width));
            dc.DrawText(tx, new Point(x, abajo + 10));
        }
    }

    /// <summary>
    /// Curva por los puntos con tangentes de Catmull-Rom. Los puntos de control se acotan a la franja
    /// vertical de cada tramo, así la curva nunca sobrepasa sus extremos. Cerrada, baja hasta el piso
    /// por ambos lados para formar el área de relleno.
    /// </summary>
    private static StreamGeometry Curva(List<Point> p, bool cerrar, double piso = 0)
    {
        var geometria = new StreamGeometry();
        using (var ctx = geometria.Open())
        {
            // A closed figure starts on the floor under the first point, so the fill forms a
            // closed shape.
            ctx.BeginFigure(cerrar ? new Point(p[0].X, piso) : p[0], cerrar, cerrar);
            if (cerrar) ctx.LineTo(p[0], false, false);
            for (int i = 0; i < p.Count - 1; i++)
            {
                // At the ends the neighbour repeats the end point itself, which flattens the
                // tangent there.
                var previo = p[Math.Max(i - 1, 0)];
                var desde = p[i];
                var hasta = p[i + 1];
                var siguiente = p[Math.Min(i + 2, p.Count - 1)];
                double bajo = Math.Min(desde.Y, hasta.Y);
                double alto = Math.Max(desde.Y, hasta.Y);
                // The control point's Y is clamped between the two ends of the segment, so the
                // curve never swings above or below them.
                var c1 = new Point(desde.X + (hasta.X - previo.X) / 6, Math.Clamp(desde.Y + (hasta.Y - previo.Y) / 6, bajo, alto));
                var c2 = new Point(hasta.X - (siguiente.X - desde.X) / 6, Math.Clamp(hasta.Y - (siguiente.Y - desde.Y) / 6, bajo, alto));
                ctx.BezierTo(c1, c2, hasta, true, true);
            }
            if (cerrar) ctx.LineTo(new Point(p[^1].X, piso), false, false);
        }
        geometria.Freeze();
        return geometria;
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten, for example 0.03 becomes 0.05 and 1200
    /// becomes 2000.
    /// </summary>
    private static double Redondear(double max)
    {
        // A zero or negative maximum still gets a 0 to 100 scale.
        if (max <= 0) return 100;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var paso in new[] { 1, 2, 2.5, 5, 10 }) if (paso * mag >= max) return paso * mag;
        return 10 * mag;
    }
    /// <summary>
    /// From 1000 upward values are shown in thousands, for example 2500 shows as "2,5 mil" using
    /// the Venezuelan decimal comma.
    /// </summary>
    private static string Corto(double v) => v >= 1000
        ? (v / 1000).ToString("0.#", CultureInfo.GetCultureInfo("es-VE")) + " mil"
        : v.ToString("0.#", CultureInfo.GetCultureInfo("es-VE"));

    private static FormattedText Texto(string s, double tam, Brush b, double dpi)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Letra, tam, b, dpi);
}
