namespace GymControl.App.ViewModels;

/// <summary>Estado de un mes de pago en la ficha del cliente.</summary>
public enum EstadoMes { Pagado, Vencido, Pendiente, Futuro, NoAplica }

/// <summary>Secciones de la pantalla Configuración.</summary>
public enum SeccionConfig { Gimnasio, Entrada, WhatsApp, Datos }

/// <summary>Filtros de estado en la lista de clientes (panel Clientes).</summary>
public enum FiltroClientes { Todos, AlDia, PorVencer, Morosos, Inactivos }

/// <summary>Pestañas del panel Comunicación.</summary>
public enum PestanaAvisos { Pagos, Ausentes, Historial }
