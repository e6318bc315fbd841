using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels;

/// <summary>
/// Dos cosas en las clases grupales: definir cuándo se dan y decidir quién entra
/// cada día.
/// </summary>
public sealed class ClasesViewModel : PaginaVm
{
	public static readonly string[] Dias =
		["Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo"];

	public override string Titulo => "Clases";
	public override string Icono => "\uE787";

	private FilaClase? _clase;
	private DateOnly _fecha;
	private int? _editando;
	private List<FilaClase> _clases = [];

	public BuscadorDeSocios Socios { get; }
	public Comando Reservar { get; }
	public Comando Cancelar { get; }
	public Comando SemanaAnterior { get; }
	public Comando SemanaSiguiente { get; }
	public Comando Guardar { get; }
	public Comando Editar { get; }
	public Comando Nueva { get; }
	public Comando Retirar { get; }

	private string _hecho = "";
	public string Hecho { get => _hecho; private set => Set(ref _hecho, value); }

	public ClasesViewModel(Servicios s) : base(s)
	{
		Socios = new BuscadorDeSocios();

		Reservar = new Comando(HacerReservar, () => _clase is not null && Socios.HayElegido);
		Cancelar = new Comando(p =>
		{
			if (p is not FilaReserva f) return;
			if (!Dialogo.Confirmar($"¿Cancelar la reserva de {f.Socio}?")) return;
			Gym.Store.CancelarReserva(f.R.Id);
			CargarReservas();
		});
		SemanaAnterior = new Comando(() => { _fecha = _fecha.AddDays(-7); CargarReservas(); },
			() => _clase is not null && _fecha.AddDays(-7) >= Gym.Hoy);
		SemanaSiguiente = new Comando(() => { _fecha = _fecha.AddDays(7); CargarReservas(); },
			() => _clase is not null);

		// El formulario de abajo: o se crea una clase nueva, o se modifica la que hay
		// marcada arriba. Los mismos campos para las dos.
		Guardar = new Comando(HacerGuardar);
		Editar  = new Comando(() =>
		{
			if (_clase is null) return;
			var c = _clase.C;
			_editando  = c.Id;
			NombreClase     = c.Nombre;
			// Dias starts on Monday but DayOfWeek has Sunday as 0; adding 6 mod 7 maps Sunday 0 to
			// index 6 and Monday 1 to index 0, e.g. Wednesday 3 becomes (3+6)%7 = 2.
			DiaClase        = Dias[((int)c.Dia + 6) % 7];
			HoraClase       = c.Hora.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
			CupoClase       = c.Cupo.ToString(System.Globalization.CultureInfo.InvariantCulture);
			InstructorClase = c.Instructor ?? "";
			Avisar(nameof(TituloFormulario));
			Avisar("Editando");
		}, () => _clase is not null);
		Nueva   = new Comando(Limpiar);
		// El retiro es suave: la clase se marca inactiva en lugar de borrarse.
		Retirar = new Comando(() =>
		{
			if (_editando is not int id || Gym.Store.Clase(id) is not { } c) return;
			if (!Dialogo.Confirmar($"¿Quitar la clase «{c.Nombre}» del horario?")) return;
			c.Activa = false;
			Gym.GuardarClase(c);
			Limpiar();
			Cargar();
		});
	}

	public List<FilaClase> Clases { get => _clases; private set => Set(ref _clases, value); }
	public bool SinClases => Clases.Count == 0;

	public FilaClase? Clase
	{
		get => _clase;
		// Changing class resets the date to that class's next occurrence from now, dropping
		// whatever week was being browsed.
		set { if (!Set(ref _clase, value)) return; _fecha = value is null ? default : ReglasDeClases.ProximaFecha(value.C, Gym.Ahora); Avisar(nameof(HayClase)); CargarReservas(); }
	}
	public bool HayClase => _clase is not null;
	public string FechaTexto => _clase is null ? "" : $"{_fecha.Largo()} · {_clase.C.Hora.ToString("h:mm tt", Servicios.Es)}";

	public List<FilaReserva> Reservas { get; private set; } = [];
	public bool SinReservas => Reservas.Count == 0;
	public string Ocupacion { get; private set; } = "";

	public string[] DiasSemana { get; } = Dias;

	private string _nombre = "", _dia = Dias[0], _hora = "", _cupo = "15", _instructor = "";
	public string NombreClase    { get => _nombre;     set => Set(ref _nombre, value); }
	public string DiaClase       { get => _dia;        set => Set(ref _dia, value ?? Dias[0]); }
	public string HoraClase      { get => _hora;       set => Set(ref _hora, value); }
	/// <summary>Texto y no número: si el campo guardara un entero, escribir algo que no sea
	/// un número lo escribía como cero ese mismo instante y el cero quedaba como el cupo.</summary>
	public string CupoClase      { get => _cupo;       set => Set(ref _cupo, value); }
	public string InstructorClase{ get => _instructor; set => Set(ref _instructor, value); }
	public string TituloFormulario => _editando is null ? "Nueva clase" : "Editar clase";

	public override void Cargar()
	{
		var id = _clase?.C.Id;
		// L-D, aunque ClaseGrupal.Dia sea DayOfWeek con domingo==0: el lunes tiene que salir
		// primero aunque el enum diga otra cosa.
		Clases = Gym.Store.Clases(false)
			.OrderBy(c => ((int)c.Dia + 6) % 7).ThenBy(c => c.Hora)
			.Select(c => new FilaClase(c, c.Nombre, c.Horario, $"Cupo {c.Cupo}{(string.IsNullOrWhiteSpace(c.Instructor) ? "" : " · " + c.Instructor)}"))
			.ToList();
		// Clearing the field first makes the Clase setter see a change even when the same row
		// comes back, so the date and bookings are always recomputed after a reload.
		_clase = null;
		Clase = Clases.FirstOrDefault(c => c.C.Id == id) ?? Clases.FirstOrDefault();
		// With no classes the setter above returns early on null, so the booking list would keep
		// the old class's rows unless emptied here.
		if (_clase is null) CargarReservas();
		Socios.Cargar(Gym);
		Avisar(nameof(SinClases));
	}

	private void CargarReservas()
	{
		// Sin una clase elegida, las propiedades quedan vacías de verdad.
		if (_clase is null)
		{
			Reservas = [];
			Ocupacion = "";
		}
		else
		{
		var nombres = Gym.Store.ObtenerClientes(true).ToDictionary(c => c.Id, c => c.NombreCompleto);
		var reservas = Gym.Store.ReservasDe(_clase.C.Id, _fecha);
		// Rows are shown in booking order; clients missing from the list, which includes inactive
		// ones, show as "Socio borrado".
		Reservas = reservas.OrderBy(r => r.Creada).Select(r =>
			new FilaReserva(r, nombres.TryGetValue(r.ClienteId, out var n) ? n : "Socio borrado",
				$"Reservó el {r.Creada:dd/MM HH:mm}")).ToList();
		// libres can go below zero if Cupo was lowered after people booked; any value at or under
		// zero shows as full.
		var libres = _clase.C.Cupo - reservas.Count;
		Ocupacion = libres <= 0 ? $"Llena: {reservas.Count} de {_clase.C.Cupo}"
								: $"{reservas.Count} de {_clase.C.Cupo} · quedan {libres}";
		}
		// These properties have no private setter notification, so every dependent name is raised
		// here, in both branches.
		foreach (var p in new[] { nameof(Reservas), nameof(SinReservas), nameof(Ocupacion), nameof(FechaTexto) }) Avisar(p);
	}

	private void HacerReservar()
	{
		if (_clase is null || Socios.Elegido is not { } socio) return;
		try
		{
			// The rejection for a full class or a duplicate booking comes from Gym.Reservar; the
			// list is only reloaded on success.
			Gym.Reservar(_clase.C.Id, socio.Cliente.Id, _fecha);
			Hecho = $"{socio.Nombre} tiene su puesto en {_clase.Nombre} el {_fecha:dd/MM}.";
		}
		catch (Exception ex) when (ex is ArgumentException or DatoDuplicadoException)
		{
			// Llena, o el socio ya está anotado ese día.
			Dialogo.Error(ex.Message);
			return;
		}
		CargarReservas();
	}

	private void HacerGuardar()
	{
		if (!Fechas.TryHora(HoraClase, out var hora))
		{ Dialogo.Error("Escribe la hora como 18:00 o 6:00 pm."); return; }
		// A parse failure keeps the typed text in the field, so nothing is overwritten with zero.
		if (!int.TryParse(CupoClase, out var cupo))
		{ Dialogo.Error("El cupo debe ser un número."); return; }

		// Editando, GuardarClase parte de la fila existente: así no se pisan ni el
		// hecho de estar retirada ni la creación. Nueva, arranca vacía.
		var c = _editando is int id ? Gym.Store.Clase(id) ?? new ClaseGrupal() : new ClaseGrupal();
		c.Nombre     = NombreClase.Trim();
		// Inverse of the mapping in Editar: index 0 (Lunes) becomes 1, index 6 (Domingo) becomes
		// (6+1)%7 = 0. A DiaClase not in Dias gives IndexOf -1, which maps to 0, Sunday.
		c.Dia        = (DayOfWeek)((Array.IndexOf(Dias, DiaClase) + 1) % 7);   // Lunes→1 … Domingo→0
		c.Hora       = hora;
		c.Cupo       = cupo;
		c.Instructor = string.IsNullOrWhiteSpace(InstructorClase) ? null : InstructorClase.Trim();

		try { c = Gym.GuardarClase(c); }
		catch (ArgumentException ex) { Dialogo.Error(ex.Message); return; }

		Hecho = $"Clase «{c.Nombre}» guardada para los {c.Horario.ToLower(Servicios.Es)}";
		Limpiar();
		// A bare row only carries the Id, so Cargar, which reads _clase's Id, selects the saved
		// class in the fresh list.
		_clase = new FilaClase(c, c.Nombre, c.Horario, "");   // para que Cargar la reubique
		Cargar();
	}

	private void Limpiar()
	{
		_editando = null;
		NombreClase = HoraClase = InstructorClase = "";
		CupoClase = "15";
		DiaClase = Dias[0];
		Avisar(nameof(TituloFormulario));
		// "Editando" is raised by name, as there is no property with that name in this class for
		// nameof.
		Avisar("Editando");
	}
}
