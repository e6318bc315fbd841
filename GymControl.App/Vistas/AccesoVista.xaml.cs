using System.Windows;
using System.Windows.Input;
using GymControl.App.ViewModels;

namespace GymControl.App.Vistas;

public partial class AccesoVista
{
    public AccesoVista()
    {
        InitializeComponent();

        // El keypad del mostrador y el teclado físico van a la misma captura:
        // así el recepcionista usa lo que le sea más cómodo sin cambiar de pantalla.
        Loaded += (_, _) => Focus();
        // Clicking a keypad button would take focus away; focus is taken back so typed digits keep
        // arriving here.
        PreviewMouseUp += (_, _) => Focus();

        PreviewTextInput += (_, e) =>
        {
            // Only single digits are taken; other text passes through to the focused element
            // unhandled.
            if (DataContext is AccesoViewModel vm && e.Text.Length == 1 && char.IsDigit(e.Text[0]))
            {
                vm.Teclear(e.Text);
                e.Handled = true;
            }
        };

        PreviewKeyDown += (_, e) =>
        {
            if (DataContext is not AccesoViewModel vm) return;
            if (e.Key == Key.Back) { vm.Borrar.Execute(null); e.Handled = true; }
            else if (e.Key == Key.Enter)
            {
                // Enter is always handled, even when the command can't run, so it never reaches
                // other controls.
                if (vm.Entrar.CanExecute(null)) vm.Entrar.Execute(null);
                e.Handled = true;
            }
        };
    }
}
