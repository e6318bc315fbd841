/*
 * Links the login password box to LoginViewModel: each edit is copied into Clave, and the
 * LimpiarClave event empties the box. The hookup follows DataContext changes, unhooking the
 * previous view model first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GymControl.App.ViewModels;

namespace GymControl.App.Vistas;

public partial class LoginVista : UserControl
{
    private LoginViewModel? _vm;

    public LoginVista()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (_vm is not null) _vm.LimpiarClave -= Limpiar;
            _vm = e.NewValue as LoginViewModel;
            if (_vm is not null) _vm.LimpiarClave += Limpiar;
        };

        // Al mostrarse, el foco va al usuario para teclear de inmediato.
        IsVisibleChanged += (_, e) =>
        {
            // Deferred to Input priority so the focus call runs after the visibility change has
            // settled.
            if (e.NewValue is true)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => CampoUsuario.Focus());
        };
    }

    private void ClaveCambio(object sender, RoutedEventArgs e)
    {
        if (_vm is not null) _vm.Clave = CampoClave.Password;
    }

    private void Limpiar()
    {
        if (CampoClave.Password.Length > 0) CampoClave.Clear();
    }
}
