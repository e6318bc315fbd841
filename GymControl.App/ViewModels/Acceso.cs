using System.Windows.Threading;
using GymControl.App.Infra;
using GymControl.Core;

namespace GymControl.App.ViewModels
{
    /// <summary>Una fila de la lista de entradas de hoy.</summary>
    public sealed record FilaEntrada(string Hora, string Nombre, string Metodo);
    
    /// <summary>Pantalla de acceso: teclado, lector de huella o cámara, según <see cref="GymControl.Core.MetodoAcceso" />.</summary>
    public sealed class AccesoViewModel : PaginaVm
    {
        /// <summary>
        /// Ticks every second only to refresh Hora and Fecha; started in Cargar, stopped in Salir.
        /// </summary>
        private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// One-shot: each result stays six seconds, then the tick stops itself and hides it.
        /// </summary>
        private readonly DispatcherTimer _limpiar = new() { Interval = TimeSpan.FromSeconds(6) };
        
        // Cancelación de la lectura biométrica: se anula al salir o al reiniciar la lectura.
        private CancellationTokenSource? _ctsBiometria;
        public string EstadoDispositivo { get; private set; } = "";

        private string _entrada = "";
        private ResultadoAcceso? _resultado;
        private List<FilaEntrada> _entradas = new();

        public AccesoViewModel(Servicios s) : base(s)
        {
            _reloj.Tick += (_, _) => { Avisar(nameof(Hora)); Avisar(nameof(Fecha)); };
            _limpiar.Tick += (_, _) => { _limpiar.Stop(); Resultado = null; };

            Tecla = new Comando(p => Teclear(p as string ?? ""));
            // Removes the last character; does nothing on empty input.
            Borrar = new Comando(() => { if (Entrada.Length > 0) Entrada = Entrada[..^1]; });
            // Enter is disabled while nothing is typed, so Validar never runs on an empty entry
            // from the button.
            Entrar = new Comando(Validar, () => Entrada.Length > 0);
            Kiosco = new Comando(() =>
            {
                // Toggles kiosk mode; leaving goes through the shell command rather than the flag
                // alone.
                if (S.Shell.ModoKiosco) S.Shell.SalirKiosco.Execute(null);
                else S.Shell.ModoKiosco = true;
            });
        }

        public override string Titulo => "Acceso";
        public override string Icono => "\uE8D7";

        public Comando Tecla { get; }
        public Comando Borrar { get; }
        public Comando Entrar { get; }
        public Comando Kiosco { get; }

        // Reloj, datos del gimnasio:
        public string Hora => Gym.Ahora.ToString("HH:mm");
        public string Fecha => Gym.Ahora.ToString("dddd d 'de' MMMM", Servicios.Es);
        public string NombreGym => Config.NombreGym;
        public string Bienvenida => Config.MensajeBienvenida;
        public System.Windows.Media.ImageSource? Logo => S.Shell.Logo;
        public bool HayLogo => S.Shell.HayLogo;
        public string InicialesGym => S.Shell.InicialesGym;

        /// <summary>Con qué se valida lo tecleado: cédula, o PIN en cualquier otro caso.</summary>
        public MetodoAcceso MetodoTeclado =>
            Config.MetodoAcceso == MetodoAcceso.Cedula ? MetodoAcceso.Cedula : MetodoAcceso.Pin;

        /// <summary>Hasta cuántos dígitos se sigue anotando; la validación automática ocurre solo con el PIN, que tiene largo fijo.</summary>
        public int LargoMaximo => MetodoTeclado == MetodoAcceso.Cedula ? 10 : Config.LongitudPin;

        /// <summary>Lo que se le pide a la persona, según el método.</summary>
        public string Instruccion => Config.MetodoAcceso switch
        {
            MetodoAcceso.Cedula => "Escribe tu cédula",
            MetodoAcceso.Huella => "Coloca tu dedo en el lector",
            MetodoAcceso.Facial => "Mira a la cámara",
            _ => "Escribe tu PIN"
        };

        /// <summary>Si la lectura no la hace el teclado, sino un dispositivo aparte.</summary>
        public bool UsaBiometria => Config.MetodoAcceso is MetodoAcceso.Huella or MetodoAcceso.Facial;
        /// <summary>Lo que se anota; mientras se escribe nadie sabe aún si será aprobado o rechazado.</summary>
        public string Entrada
        {
            get => _entrada;
            set { if (Set(ref _entrada, value)) Avisar(nameof(Puntos)); }
        }
        /// <summary>
        /// With PIN, one dot per allowed digit, filled ones for those typed; e.g. length 4 with 2
        /// typed gives "●  ●  ○  ○". Cédula shows the digits as typed.
        /// </summary>
        public string Puntos => MetodoTeclado == MetodoAcceso.Cedula
            ? Entrada
            : string.Join("  ", Enumerable.Range(0, LargoMaximo).Select(i => i < Entrada.Length ? "●" : "○"));
        public ResultadoAcceso? Resultado
        {
            get => _resultado;
            // Every derived result property is re-announced so the bindings refresh together.
            private set { Set(ref _resultado, value); Avisar(nameof(HayResultado)); Avisar(nameof(Permitido)); Avisar(nameof(TituloResultado)); Avisar(nameof(MensajeResultado)); Avisar(nameof(InicialesResultado)); }
        }
        public bool HayResultado => _resultado is not null;
        public bool Permitido => _resultado?.Permitido ?? false;

        public string TituloResultado => _resultado?.Titulo ?? "";
        public string MensajeResultado => _resultado?.Mensaje ?? "";
        public string InicialesResultado => _resultado?.Cliente?.Iniciales ?? "!";

        public string ConteoHoy => Entradas.Count == 1 ? "1 entrada hoy" : $"{Entradas.Count} entradas hoy";

        public List<FilaEntrada> Entradas
        {
            get => _entradas;
            private set => Set(ref _entradas, value);
        }

        public void Teclear(string t)
        {
            // Only single digits are accepted; anything else from the keypad is ignored.
            if (t.Length != 1 || !char.IsDigit(t[0])) return;
            if (Entrada.Length >= LargoMaximo) return;
            // Typing hides the previous result so it is not read as belonging to the new entry.
            Resultado = null;
            Entrada += t;
            // The PIN validates itself on its last digit; cédula waits for Entrar.
            if (MetodoTeclado == MetodoAcceso.Pin && Entrada.Length == LargoMaximo) Validar();
        }
        
        /// <summary>Con cédula el gimnasio decide cuándo: no hay un último dígito 'obvio' que dispare la validación sola.</summary>
        private void Validar()
        {
            if (Entrada.Length == 0) return;
            Mostrar(Gym.ValidarEntrada(Entrada, MetodoTeclado));
            // Cleared after validating so the next person starts from empty.
            Entrada = "";
        }

        private void Mostrar(ResultadoAcceso r)
        {
            Resultado = r;
            // Stop then Start restarts the six-second countdown when a new result arrives before
            // the old one expired.
            _limpiar.Stop();
            _limpiar.Start();
            CargarEntradas();
        }

        public override void Cargar()
        {
            Entrada = "";
            Resultado = null;
            _reloj.Start();
            CargarEntradas();
            // An empty property name makes WPF re-read every binding.
            Avisar(string.Empty); // vuelve a leer los datos del gimnasio por si se cambiaron desde Configuración.
            IniciarBiometria();
        }

        public override void Salir()
        {
            _reloj.Stop();
            _ctsBiometria?.Cancel();
            S.Shell.ModoKiosco = false;
        }

        private void CargarEntradas()
        {
            var desde = Gym.Hoy.ToDateTime(TimeOnly.MinValue);
            // Window is today's midnight up to, but not including, the next one, capped at 200
            // rows.
            Entradas = Gym.Store.AsistenciasEntre(desde, desde.AddDays(1), limite: 200)
                .Select(a => new FilaEntrada(
                    a.Asistencia.FechaHora.ToString("HH:mm"),
                    a.Cliente,
                    a.Asistencia.Metodo switch { MetodoAcceso.Cedula => "Cédula", MetodoAcceso.Huella => "Huella", MetodoAcceso.Facial => "Rostro", _ => "PIN" }))
                .ToList();
            Avisar(nameof(ConteoHoy));
        }

        /// <summary>
        /// Lee el lector (o la cámara) en bucle mientras la pantalla está abierta. Cada lectura
        /// confirmada entra por el mismo camino que el teclado, así que permiso, deuda y entrada
        /// se revisan igual.
        /// </summary>
        private async void IniciarBiometria()
        {
            // Any earlier read loop is cancelled first, so re-entering the screen never leaves two
            // loops reading the device.
            _ctsBiometria?.Cancel();
            if (!UsaBiometria) return;

            var disp = S.Biometrico(Config.MetodoAcceso);
            EstadoDispositivo = disp.Disponible ? $"{disp.Nombre} listo" : $"{disp.Nombre} no conectado · usa tu PIN";
            Avisar(nameof(EstadoDispositivo));
            if (!disp.Disponible) return;

            // The loop keeps its own token; a later restart replaces the field without affecting
            // this loop's check.
            var cts = _ctsBiometria = new CancellationTokenSource();
            while (!cts.IsCancellationRequested)
            {
                int? id;
                try { id = await disp.IdentificarAsync(cts.Token); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { EstadoDispositivo = "Error del dispositivo: " + ex.Message; Avisar(nameof(EstadoDispositivo)); break; }

                // A read finishing after cancellation is discarded so no result appears on a
                // screen that was left.
                if (cts.IsCancellationRequested) return; // se salió de la pantalla mientras leía
                // A null id or unknown client both end in the not-recognised result.
                var cliente = id is { } v ? Gym.Store.ObtenerCliente(v) : null;
                Mostrar(cliente is not null
                    ? Gym.ValidarEntrada(cliente, Config.MetodoAcceso)
                    : new ResultadoAcceso(false, "No te reconocimos", "Inténtalo otra vez o usa tu PIN."));
            }
        }
    }
}
