using System.Windows;
using System.Windows.Controls;
using GymControl.App.ViewModels;

namespace GymControl.App.Vistas
{
    /// <summary>Usuarios del sistema.</summary>
    public partial class UsuariosVista
    {
        private UsuariosViewModel? _vm;

        /// <summary>
        /// The handler is detached on every DataContext change and on Unload, so a replaced or
        /// long-lived ViewModel never keeps a dead view subscribed.
        /// </summary>
        public UsuariosVista()
        {
            InitializeComponent();
            // El PasswordBox no expone su contenido por binding: la clave se copia a mano y el ViewModel pide limpiarla.
            DataContextChanged += (_, e) =>
            {
                if (_vm != null) _vm.LimpiarClave -= Limpiar;
                _vm = e.NewValue as UsuariosViewModel;
                if (_vm != null) _vm.LimpiarClave += Limpiar;
            };
            Unloaded += (_, _) => { if (_vm != null) _vm.LimpiarClave -= Limpiar; };
        }

        /// <summary>
        /// Runs on every keystroke, so Clave always mirrors the box.
        /// </summary>
        private void ClaveCambio(object sender, RoutedEventArgs e)
        {
            if (_vm != null) _vm.Clave = CampoClave.Password;
        }

        private void Limpiar()
        {
            // Clear raises PasswordChanged; the length check avoids a needless round trip back
            // into Clave.
            if (CampoClave.Password.Length > 0) CampoClave.Clear();
        }
    }
}
