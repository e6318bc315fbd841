using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace GymControl.App.Infra;

/// <summary>Actualizaciones por internet.
///
/// Velopack mira el feed de Pulso (un archivo que dice cuál es la última
/// versión), baja la que falte y deja instalada la nueva. La próxima vez que
/// se abra Pulso ya estrena versión.
///
/// Publicar una versión nueva:
///     dotnet publish GymControl.App -r win-x64 -p:PublishReadyToRun=true -c Release -o publish
///     vpk pack -u Pulso -v 1.2.0 -p publish -e Pulso.exe --packTitle Pulso -o releases
///     subir el contenido de «releases» a la dirección del feed.
///
/// Sin red no pasa nada: el programa sigue abriendo como siempre.
/// </summary>
public static class Actualizador
{
    /// <summary>Dirección donde se publican los archivos de cada versión.</summary>
    public const string Feed = "https://updates.example/downloads/pulso";

    /// <summary>
    /// The downloaded update is held here until exit. It stays null if nothing was found or the
    /// check failed.
    /// </summary>
    private static UpdateInfo? _descargada;

    /// <summary>Mira si hay una versión más nueva, la baja sin molestar.</summary>
    public static async Task BuscarAsync()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(Feed));
            // When the app is not installed through Velopack there is nothing to update, so it
            // returns before any network call.
            if (!mgr.IsInstalled) return; // corriendo desde la carpeta de proyecto: no aplica

            var nueva = await mgr.CheckForUpdatesAsync();
            if (nueva is null) return;

            await mgr.DownloadUpdatesAsync(nueva);
            // It is set only after the download completes, so AplicarAlSalir never tries to apply
            // a half-downloaded package.
            _descargada = nueva;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       or InvalidOperationException or TaskCanceledException)
        {
            // sin red, o el servidor está caído: el programa sigue abriendo
        }
    }

    /// <summary>Al cerrar Pulso, si hubo una actualización, se instala sola.</summary>
    public static void AplicarAlSalir()
    {
        // Nothing was downloaded in this session, so there is nothing to apply.
        if (_descargada is null) return;

        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(Feed));
            // Installs only after the process exits, with no prompt and no restart, so the new
            // version runs the next time the app is opened.
            mgr.WaitExitThenApplyUpdates(_descargada.TargetFullRelease, silent: true, restart: false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // no se pudo instalar esta vez: se intenta la próxima
        }
    }
}
