/*
 * Keeps a member search: typing filters rows by name or ID number, and choosing a row raises
 * Cambio. Cargar rebuilds the rows and reselects the previous member by client id.
 */
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

public sealed class BuscadorDeSocios : Observable
{
    private List<FilaCliente> _todas = [];
    private List<FilaCliente> _resultados = [];
    private FilaCliente? _elegido;
    private string _busqueda = "";

    public event Action<FilaCliente?>? Cambio;

    public string Busqueda
    {
        get => _busqueda;
        set { if (Set(ref _busqueda, value)) Filtrar(); }
    }

    public List<FilaCliente> Resultados { get => _resultados; private set => Set(ref _resultados, value); }

    public FilaCliente? Elegido
    {
        get => _elegido;
        set { if (!Set(ref _elegido, value)) return; Avisar(nameof(HayElegido)); Cambio?.Invoke(value); }
    }
    public bool HayElegido => _elegido != null;

    public void Cargar(GymService gym)
    {
        var ahora = gym.Ahora;
        int? id = _elegido?.Cliente.Id;
        _todas = gym.EstadosDeCuenta(true).Select(e => new FilaCliente(e, ahora)).ToList();
        // _elegido is cleared around Filtrar without going through the setter, so the assignment
        // below counts as a change and raises Cambio with the rebuilt row.
        _elegido = null;
        Filtrar();
        _elegido = null;
        Elegido = id is int i ? _todas.FirstOrDefault(f => f.Cliente.Id == i) : null;
        // If the member is gone the setter saw no change, so the notices are raised here.
        if (_elegido == null) { Avisar(nameof(Elegido)); Avisar(nameof(HayElegido)); Cambio?.Invoke(null); }
    }

    private void Filtrar()
    {
        var q = Busqueda.Trim();
        var qCed = GymStore.NormalizarCedula(q);
        // An empty query lists inactive members last, by name, and a blank normalized ID skips ID
        // matching.
        IEnumerable<FilaCliente> sel = q.Length == 0
            ? _todas.OrderBy(f => f.EstadoPago == EstadoPago.Inactivo ? 1 : 0).ThenBy(f => f.Nombre)
            : _todas.Where(f => f.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                          || (qCed.Length > 0 && f.Cliente.Cedula.Contains(qCed, StringComparison.OrdinalIgnoreCase)));
        Resultados = [.. sel.Take(200)];
    }
}
