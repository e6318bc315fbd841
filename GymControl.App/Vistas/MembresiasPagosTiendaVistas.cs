/*
 * Gives each of the three partial view classes a constructor that only calls InitializeComponent.
 */
using System.Windows;
using GymControl.App.Infra;
using GymControl.App.ViewModels;
namespace GymControl.App.Vistas
{
    public partial class MembresiasVista
    {
        /// <summary>
        /// In WPF this builds the controls declared in XAML, so named controls exist only
        /// afterwards.
        /// </summary>
        public MembresiasVista() => InitializeComponent();
    }

    public partial class PagosVista
    {
        public PagosVista() => InitializeComponent();
    }

    public partial class TiendaVista
    {
        public TiendaVista() => InitializeComponent();
    }
}
