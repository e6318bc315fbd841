using System;
using System.Security.Cryptography;
using System.Text;

namespace GymControl.App.Infra;

/// <summary>
/// Protección en reposo de valores guardados: quien lea el almacenamiento no los ve a simple vista.
/// Usa la DPAPI del perfil de Windows (ligada al usuario), sin llaves embebidas en el código.
/// </summary>
public static class Secretos
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; changing this string makes every
    /// stored value unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("GymControl.WhatsApp");
    private const string Prefijo = "dpapi:";

    public static string Proteger(string texto)
    {
        // Null and empty both store as an empty string, with no prefix, so Revelar passes them
        // straight through.
        if (string.IsNullOrEmpty(texto)) return "";
        var protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.CurrentUser);
        // The prefix lets Revelar tell protected values apart from ones written as plain text.
        return Prefijo + Convert.ToBase64String(protegido);
    }

    /// <summary>
    /// Si el valor no trae el prefijo se devuelve tal cual: valores escritos sin protección
    /// siguen leyéndose igual.
    /// </summary>
    public static string Revelar(string? guardado)
    {
        // A value without the prefix is returned as written, and null comes back as an empty
        // string.
        if (string.IsNullOrEmpty(guardado) || !guardado.StartsWith(Prefijo, StringComparison.Ordinal))
            return guardado ?? "";
        try
        {
            // Malformed Base64 throws FormatException, which the catch below does not handle.
            var protegido = Convert.FromBase64String(guardado[Prefijo.Length..]);
            var claro = ProtectedData.Unprotect(protegido, Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(claro);
        }
        catch (CryptographicException)
        {
            return ""; // otro equipo o perfil distinto: mejor vacío que un error a medio camino
        }
    }
}
