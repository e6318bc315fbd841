using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GymControl.App.Infra;

/// <summary>Fotos y logo del gimnasio.</summary>
public static class Imagenes
{
    /// <summary>Formatos que se aceptan. Con «Todos los archivos» se podría
    /// elegir un archivo que no es imagen.</summary>
    public const string Filtro = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";

    /// <summary>Carga una imagen ya decodificada y congelada (es de solo lectura,
    /// así se puede usar entre hilos y no deja el archivo tomado). Si la imagen
    /// está dañada o no existe, devuelve null para que la vista pinte la ficha
    /// en blanco.</summary>
    public static ImageSource? Cargar(string? ruta, int ancho = 256)
    {
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Only the width is set, so the height scales and keeps the image's proportions.
            img.DecodePixelWidth = ancho; // basta para el círculo y ahorra memoria
            img.UriSource = new Uri(ruta, UriKind.Absolute);
            img.EndInit();
            // Freeze makes the image read-only so it can be used from other threads.
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or IOException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Letras que van dentro del sello cuando no hay imagen.</summary>
    public static string Iniciales(string nombre)
    {
        // The words "gym" and "gimnasio" are dropped so the initials come from the distinctive
        // name. Example: "Iron Barinas Gym" gives "IB".
        var partes = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Equals("gym", StringComparison.OrdinalIgnoreCase)
                     && !p.Equals("gimnasio", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // When the name is only those words, the whole trimmed name is used instead.
        if (partes.Count == 0) partes = new List<string> { nombre.Trim() };

        // FirstOrDefault yields '\0' for a word with no letter or digit, and Replace removes it.
        // An empty result falls back to "G".
        var letras = string.Concat(partes.Take(2).Select(p => char.ToUpperInvariant(p.FirstOrDefault(char.IsLetterOrDigit)))).Replace("\0", "");
        return letras.Length > 0 ? letras : "G";
    }
}
