namespace GymControl.Core;

/// <summary>Producto de la tienda (agua, proteína, guantes…).</summary>
public sealed class ProductoTienda
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public decimal Precio { get; set; }
    public bool Activo { get; set; } = true;

    /// <summary>Para control de inventario. Nunca bajo de 0. Un producto sin conteo es null.</summary>
    public int? Existencia { get; set; }
}

/// <summary>
/// Una venta de mostrador: agua, ropa… que no es el plan.
/// Es independiente de Asistencia y de Pago (que es la suscripción mensual).
/// </summary>
public sealed class VentaTienda
{
    public int Id { get; set; }
    public int ProductoId { get; set; }
    /// <summary>Nombre del producto al momento de vender (por si después se renombra o borra).</summary>
    public string Producto { get; set; } = "";
    public int Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    /// <summary>Cliente al que se le cobró, o null si no se registró. Opcional para vender.</summary>
    public int? ClienteId { get; set; }
    /// <summary>
    /// Total is computed from the unit price stored at sale time, so later price changes do not
    /// alter past sales.
    /// </summary>
    public decimal Total => PrecioUnitario * Cantidad;
    public string Metodo { get; set; } = MetodosDePago.Efectivo;
    public DateTime Fecha { get; set; }
}

/// <summary>Lo de un día en caja: lo que entró por cada concepto y de cada forma de cobro.</summary>
/// <remarks>
/// Mensualidades y pases son registros de pago (suscripciones), no ventas de mostrador.
/// Lo de la tienda viene de <c>VentaTienda</c>.
/// </remarks>
public sealed record CajaDelDia(
    DateOnly Fecha,
    decimal Mensualidades,
    decimal Pases,
    decimal Tienda,
    IReadOnlyList<(string Metodo, decimal Monto)> PorMetodo)
{
    public decimal Total => Mensualidades + Pases + Tienda;
}

/// <summary>
/// Reglas que validan el registro sin tocar la base, para que se prueben solas.
/// </summary>
public static class ReglasDeTienda
{
    /// <summary>El mensaje al operador si no se puede vender; si se puede, null.</summary>
    public static string? ValidarVenta(ProductoTienda? producto, int cantidad)
    {
        if (producto is null) return "El producto no existe.";
        if (!producto.Activo) return "Ese producto ya no se vende.";
        if (cantidad <= 0) return "La cantidad debe ser al menos 1.";
        // A null Existencia means stock is not tracked, so any quantity is allowed.
        if (producto.Existencia is { } hay && hay < cantidad)
            return hay == 0
                ? $"No quedan «{producto.Nombre}»."
                : $"Solo quedan {hay} de «{producto.Nombre}».";
        return null;
    }

    /// <summary>Datos del catálogo; null si están bien.</summary>
    public static string? ValidarProducto(ProductoTienda p)
    {
        if (string.IsNullOrWhiteSpace(p.Nombre)) return "Escribe el nombre del producto.";
        if (p.Precio <= 0) return "El precio debe ser mayor que cero.";
        if (p.Existencia is { } e && e < 0) return "La existencia no puede ser negativa.";
        return null;
    }
}

/// <summary>
/// Formato del número para el botón de WhatsApp (wa.me/…): solo dígitos y con la
/// clave del país al frente.
/// </summary>
public static class TelefonoWhatsApp
{
    /// <summary>Todos los dígitos, o null si no se puede leer como teléfono.</summary>
    /// <remarks>
    /// Con menos de diez dígitos o más de quince no se toma como teléfono.
    /// </remarks>
    public static string? Normalizar(string? telefono, string codigoPais)
    {
        if (string.IsNullOrWhiteSpace(telefono)) return null;
        var t = telefono.Trim();
        // Both "+" and a leading "00" mark a number that already carries its country code. The
        // "00" is then dropped from the digits.
        var internacional = t.StartsWith('+') || t.StartsWith("00", StringComparison.Ordinal);
        var nums = new string(t.Where(char.IsDigit).ToArray());
        var cc = new string((codigoPais ?? "").Where(char.IsDigit).ToArray());

        // For example, a national "0412 555 1234" with country code "58" becomes "584125551234".
        // Leading zeros are replaced by the code.
        if (internacional)
            nums = nums.StartsWith("00", StringComparison.Ordinal) ? nums[2..] : nums;
        else if (nums.StartsWith('0'))
            nums = cc + nums.TrimStart('0');                 // número nacional con el 0 de más
        else if (cc.Length > 0)
        {
            // Si ya empieza con la clave del país pero es corto, se toma como número nacional.
            if (!nums.StartsWith(cc, StringComparison.Ordinal) || nums.Length <= 10)
                nums = cc + nums;
        }

        // Fewer than 10 or more than 15 digits after adding the code are not accepted as a phone
        // number.
        return nums.Length is < 10 or > 15 ? null : nums;
    }
}
