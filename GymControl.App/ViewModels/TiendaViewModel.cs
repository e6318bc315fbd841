/*
 * Drives the shop and cash desk screen: selling a chosen product, showing one day's takings,
 * voiding sales, and creating, editing or retiring products. `Cargar` rebuilds the product rows,
 * keeps the selection by product id, then calls `CargarCaja` to rebuild the day's totals and sales
 * list. Every action that changes data (sell, void, save, retire) goes through `Gym` or
 * `Gym.Store` and then calls `Cargar`, so stock and the cash summary are always redrawn together.
 * `_editando` holds the id of the product open in the form; when it is null, saving creates a new
 * product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>La tienda y la caja del gimnasio.
///
/// Pantalla para un humano sentado en recepción, no para un administrador: lo
/// primero es lo que pasa cuando entra un cliente y quiere comprar un agua.
/// Si la venta se equivoca, se anula y la mercancía vuelve a la existencia.
/// </summary>
public sealed class TiendaViewModel : PaginaVm
{
    public override string Titulo => "Tienda y caja";
    public override string Icono => "\uE7BF"; // Shop

    // Venta

    public string Moneda => Config.Moneda;
    public string[] Metodos => PagosViewModel.MetodosPago;

    private List<FilaProducto> _productos = new();
    public List<FilaProducto> Productos
    {
        get => _productos;
        private set => Set(ref _productos, value);
    }
    public bool SinProductos => _productos.Count == 0;

    private FilaProducto? _producto;
    public FilaProducto? Producto
    {
        get => _producto;
        // `HayProducto` and `TotalVenta` are computed from `_producto`, so they are announced
        // whenever the selection changes.
        set { if (Set(ref _producto, value)) { Avisar(nameof(HayProducto)); Avisar(nameof(TotalVenta)); } }
    }
    public bool HayProducto => _producto != null;

    private string _cantidad = "1";
    public string Cantidad
    {
        get => _cantidad;
        set { if (Set(ref _cantidad, value)) Avisar(nameof(TotalVenta)); }
    }

    private string _metodo = PagosViewModel.MetodosPago[0];
    /// <summary>
    /// A null coming from the binding falls back to the first payment method, so `Metodo` never
    /// holds null.
    /// </summary>
    public string Metodo { get => _metodo; set => Set(ref _metodo, value ?? PagosViewModel.MetodosPago[0]); }

    private string _hecho = "";
    public string Hecho { get => _hecho; private set => Set(ref _hecho, value); }

    /// <summary>
    /// Example: `Cantidad` "3" with a price of 2.5 gives "3 × Agua · " followed by the currency and
    /// "7,50". Text that does not parse, or a value of zero or less, shows a prompt instead of a
    /// total.
    /// </summary>
    public string TotalVenta
    {
        get
        {
            if (_producto is null) return "Elige un producto";
            if (!int.TryParse(Cantidad, out int n) || n <= 0) return "Escribe la cantidad";
            return $"{n} × {_producto.Nombre} · {Moneda}{Numero.Monto(_producto.P.Precio * n)}";
        }
    }

    public Comando Vender { get; }

    // Caja

    private DateOnly _dia;

    /// <summary>
    /// For today, the long date is lowercased after "Hoy, ". Any other day shows the long date as
    /// is.
    /// </summary>
    public string DiaTexto => _dia == Gym.Hoy ? "Hoy, " + Fechas.Largo(_dia).ToLower(Servicios.Es) : Fechas.Largo(_dia);

    public string Mensualidades { get; private set; } = "";
    public string PasesTexto { get; private set; } = "";
    public string TiendaTexto { get; private set; } = "";
    public string TotalCaja { get; private set; } = "";
    public List<FilaMetodo> PorMetodo { get; private set; } = new();
    public List<FilaVenta> Ventas { get; private set; } = new();
    public bool SinVentas => Ventas.Count == 0;

    public Comando Anular { get; }
    public Comando DiaAnterior { get; }
    public Comando DiaSiguiente { get; }
    public Comando Guardar { get; }
    public Comando Editar { get; }
    public Comando Nuevo { get; }
    public Comando Retirar { get; }

    // Producto

    private string _nombre = "";
    public string NombreProducto { get => _nombre; set => Set(ref _nombre, value); }

    private string _precio = "";
    public string PrecioProducto { get => _precio; set => Set(ref _precio, value); }

    private string _existencia = "";
    public string ExistenciaProducto { get => _existencia; set => Set(ref _existencia, value); }

    private int? _editando;
    public string TituloFormulario => _editando is null ? "Nuevo producto" : "Editar producto";

    public TiendaViewModel(Servicios s) : base(s)
    {
        // The button only needs a selected product; the quantity is checked when the sale runs.
        Vender = new Comando(HacerVender, () => _producto != null);

        // `PuedeAnular` is checked both as the enable rule and again inside the action. `Cargar`,
        // not just `CargarCaja`, then reloads the products so the returned stock shows.
        Anular = new Comando(p =>
        {
            if (p is not FilaVenta v || !PuedeAnular) return;
            if (!Dialogo.Confirmar($"¿Anular la venta de {v.Detalle} ({v.Monto})?\n" +
                                   "La mercancía vuelve a la existencia.")) return;
            Gym.Store.AnularVenta(v.V.Id);
            Cargar();
        }, _ => PuedeAnular);

        DiaAnterior = new Comando(() => { _dia = _dia.AddDays(-1); CargarCaja(); });
        // The caja cannot move past today.
        DiaSiguiente = new Comando(() => { _dia = _dia.AddDays(1); CargarCaja(); },
                                   () => _dia < Gym.Hoy);

        Guardar = new Comando(HacerGuardar);
        // The price is written with `Numero.Monto`, for example "12,50". `TryMonto` reads that
        // back correctly because text with a comma is parsed with the Venezuelan culture. A null
        // stock becomes empty text, which means no stock control.
        Editar = new Comando(p =>
        {
            if (p is not FilaProducto f) return;
            _editando = f.P.Id;
            NombreProducto = f.P.Nombre;
            PrecioProducto = Numero.Monto(f.P.Precio);
            ExistenciaProducto = f.P.Existencia?.ToString(CultureInfo.InvariantCulture) ?? "";
            Avisar(nameof(TituloFormulario)); Avisar("Editando");
        });
        Nuevo = new Comando(Limpiar);

        // Only works while a product is open in the form. The product is marked inactive, not
        // deleted.
        Retirar = new Comando(() =>
        {
            if (_editando is not int id) return;
            var p = Gym.Store.ProductoTienda(id);
            if (p is null) return;
            if (!Dialogo.Confirmar($"¿Quitar «{p.Nombre}» de la tienda?\n" +
                                   "Las ventas que ya tiene se conservan.")) return;
            p.Activo = false;
            Gym.GuardarProducto(p);
            Limpiar();
            Cargar();
        });
    }

    public override void Cargar()
    {
        // Only the first load starts on today; later reloads keep the day the operator chose.
        if (_dia == default) _dia = Gym.Hoy;

        // The selection is remembered by id because every row is rebuilt. Clearing the field first
        // makes the setter compare against null, so a matching row always raises its
        // notifications.
        var seleccionado = _producto?.P.Id;
        Productos = Gym.Store.ProductosTienda(incluirInactivos: true)
            .Select(p => new FilaProducto(p, p.Nombre, Moneda + Numero.Monto(p.Precio),
                p.Existencia is { } e ? (e == 0 ? "Agotado" : $"Quedan {e}") : "Sin control de existencia",
                p.Existencia == 0))
            .ToList();
        _producto = null;
        Producto = Productos.FirstOrDefault(p => p.P.Id == seleccionado);

        Avisar(nameof(SinProductos));
        Avisar(nameof(Moneda));

        CargarCaja();
    }

    private void CargarCaja()
    {
        var c = Gym.Caja(_dia);

        string ConMoneda(decimal m) => Moneda + Numero.Monto(m);

        Mensualidades = ConMoneda(c.Mensualidades);
        PasesTexto = ConMoneda(c.Pases);
        TiendaTexto = ConMoneda(c.Tienda);
        TotalCaja = ConMoneda(c.Total);

        PorMetodo = c.PorMetodo.Select(m => new FilaMetodo(m.Metodo, ConMoneda(m.Monto))).ToList();

        // Covers the sales from midnight of `_dia` to midnight of the next day, newest first.
        var desde = _dia.ToDateTime(TimeOnly.MinValue);
        Ventas = Gym.Store.VentasEntre(desde, desde.AddDays(1))
            .OrderByDescending(v => v.Fecha)
            .Select(v => new FilaVenta(v, v.Fecha.ToString("hh:mm tt", Servicios.Es),
                $"{v.Cantidad} × {v.Producto}", ConMoneda(v.Total) + " · " + v.Metodo))
            .ToList();

        // These properties are assigned without `Set`, so each one is announced here by hand.
        foreach (var p in new[] { nameof(DiaTexto), nameof(Mensualidades), nameof(PasesTexto), nameof(TiendaTexto),
                                  nameof(TotalCaja), nameof(PorMetodo), nameof(Ventas), nameof(SinVentas) })
            Avisar(p);
    }

    private void HacerVender()
    {
        if (_producto is null) return;
        if (!int.TryParse(Cantidad, out int n) || n <= 0)
        {
            Dialogo.Error("La cantidad debe ser un número mayor que cero.");
            return;
        }

        try
        {
            // `Gym.Vender` reports rejected sales with an `ArgumentException`. In that case the
            // message is shown and the quantity stays as typed.
            var v = Gym.Vender(_producto.P.Id, n, Metodo);
            Hecho = $"Vendido: {v.Cantidad} × {v.Producto} por {Moneda}{Numero.Monto(v.Total)}.";
        }
        catch (System.ArgumentException ex)
        {
            Dialogo.Error(ex.Message);
            return;
        }

        // After a sale the quantity resets to 1 and the caja jumps to today, so the new sale
        // appears in the list.
        Cantidad = "1";
        _dia = Gym.Hoy;
        Cargar();
    }

    private void HacerGuardar()
    {
        if (!Numero.TryMonto(PrecioProducto, out decimal precio))
        {
            Dialogo.Error("Escribe un precio válido.");
            return;
        }

        int? existencia = null;
        if (!string.IsNullOrWhiteSpace(ExistenciaProducto))
        {
            if (!int.TryParse(ExistenciaProducto.Trim(), out int e))
            {
                Dialogo.Error("La existencia debe ser un número entero (o déjala vacía).");
                return;
            }
            existencia = e;
        }

        // If the product being edited is no longer found, saving creates a new one with these
        // values.
        var p = _editando is int id ? Gym.Store.ProductoTienda(id) ?? new ProductoTienda() : new ProductoTienda();
        p.Nombre = NombreProducto.Trim();
        p.Precio = precio;
        p.Existencia = existencia;

        // On an `ArgumentException` from `GuardarProducto` the form keeps its values so the
        // operator can correct them.
        try { Gym.GuardarProducto(p); }
        catch (System.ArgumentException ex) { Dialogo.Error(ex.Message); return; }

        Hecho = $"«{p.Nombre}» guardado.";
        Limpiar();
        Cargar();
    }

    private void Limpiar()
    {
        _editando = null;
        // "Editando" is announced by its literal name, since no property by that name is declared
        // in this class.
        NombreProducto = PrecioProducto = ExistenciaProducto = "";
        Avisar(nameof(TituloFormulario));
        Avisar("Editando");
    }
}
