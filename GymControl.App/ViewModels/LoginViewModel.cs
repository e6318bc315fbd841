/*
 * Backs the login screen. Entrar checks the typed user and password through Seguridad; on success
 * it hands the session to the shell, and otherwise it shows the refusal. The gym name, welcome
 * text, logo and license note are read live from the shared services.
 */
using System.Windows.Media;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>La pantalla de entrada.</summary>
public sealed class LoginViewModel : Observable
{
    private readonly Servicios _s;

    public LoginViewModel(Servicios s)
    {
        _s = s;
        Entrar = new Comando(HacerEntrar);
    }

    public Comando Entrar { get; }

    public event Action? LimpiarClave;

    public string Usuario { get => _usuario; set => Set(ref _usuario, value); }
    /// <summary>
    /// Clave raises no change notification, so the view's password box is emptied through the
    /// LimpiarClave event instead.
    /// </summary>
    public string Clave { get; set; } = "";
    public string Mensaje
    {
        get => _mensaje;
        private set { Set(ref _mensaje, value); Avisar(nameof(HayMensaje)); }
    }
    public bool HayMensaje => _mensaje.Length > 0;

    public string NombreGym => _s.Gym.Config.NombreGym;
    public string Bienvenida => _s.Gym.Config.MensajeBienvenida;
    public ImageSource? Logo => _s.Shell.Logo;
    public bool HayLogo => _s.Shell.HayLogo;
    public string InicialesGym => _s.Shell.InicialesGym;

    /// <summary>Una nota discreta si la licencia no permite entrar.</summary>
    public string NotaLicencia
    {
        get
        {
            var lic = _s.Seguridad.Licencia();
            return lic.PermiteEntrar ? "" : lic.Mensaje;
        }
    }

    private string _usuario = "";
    private string _mensaje = "";

    private void HacerEntrar()
    {
        var r = _s.Seguridad.Entrar(Usuario, Clave);
        // The password is wiped before the result is checked, so it does not stay behind after
        // either a failed or a successful attempt.
        Clave = "";
        LimpiarClave?.Invoke();
        if (!r.Ok) { Mensaje = r.Mensaje; return; }
        Mensaje = "";
        _s.Shell.Iniciar(r.Sesion!);
    }

    /// <summary>Vuelve a la entrada de fábrica: lo que tenía escrito y el mensaje se van.</summary>
    public void Reiniciar()
    {
        Usuario = "";
        Clave = "";
        Mensaje = "";
        LimpiarClave?.Invoke();
        // An empty property name signals that every property changed, so the read-only gym and
        // license texts are re-read as well.
        Avisar("");
    }
}
