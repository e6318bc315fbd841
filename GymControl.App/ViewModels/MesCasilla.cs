using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Un mes del selector con un checkbox adentro.
/// </summary>
public sealed class MesCasilla : Observable
{
    private readonly PagosViewModel _vm;
    private bool _seleccionado;

    public MesCasilla(Periodo periodo, EstadoMes estado, string detalle, bool seleccionado, PagosViewModel vm)
    { _vm = vm; _seleccionado = seleccionado; Periodo = periodo; Estado = estado; Detalle = detalle; }

    /// <summary>El mes que representa.</summary>
    public Periodo Periodo { get; }
    /// <summary>
    /// Decides whether the month can be checked; it is fixed when the cell is built.
    /// </summary>
    public EstadoMes Estado { get; }
    /// <summary>Nombre corto del mes.</summary>
    public string Nombre => Periodo.NombreCorto;
    /// <summary>Texto adentro de la casilla.</summary>
    public string Detalle { get; }

    /// <summary>Solo los meses vencidos, el pendiente y los futuros pueden marcarse.</summary>
    public bool SePuedeElegir => Estado is EstadoMes.Vencido or EstadoMes.Pendiente or EstadoMes.Futuro;

    /// <summary>El monto total se recalcula cuando cambian las marcas.</summary>
    public bool Seleccionado
    {
        get => _seleccionado;
        // Marks on months that cannot be chosen are ignored, and the owner is told only when the
        // value really changed, so the total is not recalculated for no reason.
        set { if (SePuedeElegir && Set(ref _seleccionado, value)) _vm.SeleccionCambio(); }
    }
}
