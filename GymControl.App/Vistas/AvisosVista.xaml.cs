/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace GymControl.App.Vistas;

public partial class AvisosVista : UserControl
{
    public AvisosVista() => InitializeComponent();
}
