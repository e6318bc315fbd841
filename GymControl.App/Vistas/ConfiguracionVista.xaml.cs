/*
 * Keeps a password box and the ConfiguracionViewModel's Token in sync both ways. The view model's
 * TokenCargado event pushes a value into the box, and the box's change handler writes edits back.
 * A loading flag stops each pushed value from echoing back into the view model as if the user had
 * typed it.
 */
using System.Windows;
using System.Windows.Controls;
using GymControl.App.ViewModels;

namespace GymControl.App.Vistas;

public partial class ConfiguracionVista : UserControl
{
    /// <summary>Evita escribir el token en el ViewModel mientras carga desde él.</summary>
    private bool _cargando;

    public ConfiguracionVista()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ConfiguracionViewModel viejo) viejo.TokenCargado -= MostrarToken;
            if (e.NewValue is ConfiguracionViewModel nuevo)
            {
                nuevo.TokenCargado += MostrarToken;
                // Fills the box at once with the token the new view model already holds.
                MostrarToken(nuevo.Token);
            }
        };

        // Al dejar la pantalla deja de escuchar al ViewModel.
        Unloaded += (_, _) =>
        {
            if (DataContext is ConfiguracionViewModel vm) vm.TokenCargado -= MostrarToken;
        };
    }

    private void MostrarToken(string token)
    {
        _cargando = true;
        CampoToken.Password = token;
        _cargando = false;
    }

    private void TokenCambio(object sender, RoutedEventArgs e)
    {
        if (!_cargando && DataContext is ConfiguracionViewModel vm)
            vm.Token = CampoToken.Password;
    }
}
