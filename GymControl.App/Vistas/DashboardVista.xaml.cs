using System.Windows;
using System.Windows.Controls;

namespace GymControl.App.Vistas;

public partial class DashboardVista : UserControl
{
    public DashboardVista()
    {
        InitializeComponent();
        // Only the new width matters; the layout is recalculated on every resize.
        SizeChanged += (_, e) => Acomodar(e.NewSize.Width);
    }

    /// <summary>
    /// Reacomoda según el ancho: por debajo de 1080 las acciones bajan a la fila de abajo,
    /// alineadas a la izquierda; desde 1250 los paneles Semana y Estado pasan a la columna
    /// derecha con ancho fijo. Las tarjetas van en 2 columnas por debajo de 980 y en 4 desde ahí.
    /// </summary>
    private void Acomodar(double ancho)
    {
        // Between 1080 and 1250 the actions stay beside the title, while the Semana and Estado
        // panels stay below.
        bool apilado = ancho < 1080;
        bool dosColumnas = ancho >= 1250;

        Grid.SetRow(Acciones, apilado ? 1 : 0);
        Grid.SetColumn(Acciones, apilado ? 0 : 1);
        Acciones.HorizontalAlignment = apilado ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        Acciones.Margin = new Thickness(0, apilado ? 14 : 0, 0, 0);

        Tarjetas.Columns = ancho < 980 ? 2 : 4;

        foreach (var panel in new[] { PanelSemana, PanelEstado })
        {
            Grid.SetRow(panel, dosColumnas ? 0 : 1);
            Grid.SetColumn(panel, dosColumnas ? 1 : 0);
            // NaN restores automatic width once the panels go back below the cards.
            panel.Width = dosColumnas ? 440 : double.NaN;
            // The gap goes on the left in the side column and on top when stacked.
            panel.Margin = new Thickness(dosColumnas ? 20 : 0, dosColumnas ? 0 : 20, 0, 0);
        }
    }
}
