/*
 * Wraps one user for the users list and turns its fields into display text: status, permissions,
 * initials and a relative last-access time.
 */
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>Una fila de la lista de usuarios.</summary>
public sealed class FilaUsuario(Usuario u, DateTime ahora)
{
    public Usuario Usuario { get; } = u;
    public string Nombre => Usuario.Nombre;
    public string NombreUsuario => Usuario.NombreUsuario;
    public string Iniciales => Imagenes.Iniciales(Usuario.Nombre);
    public bool Activo => Usuario.Activo;
    public string Estado => Usuario.Activo ? "Activo" : "Desactivado";
    public string PermisosTexto => UsuariosViewModel.Describir(Usuario.Permisos);

    /// <summary>
    /// Measured against the ahora given at construction. The same day shows "Hoy 14:30", the
    /// previous day shows "Ayer 14:30", and older days show only the date.
    /// </summary>
    public string UltimoAcceso => Usuario.UltimoAcceso is not { } d ? "Nunca ha entrado"
        : d.Date == ahora.Date ? $"Hoy {d:HH:mm}"
        : d.Date == ahora.Date.AddDays(-1) ? $"Ayer {d:HH:mm}"
        : d.ToString("dd/MM/yyyy");
}
