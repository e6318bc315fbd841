/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace GymControl.App.Vistas;

public partial class LicenciaVista : UserControl
{
    public LicenciaVista() => InitializeComponent();
}
