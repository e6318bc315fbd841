using System.Globalization;

namespace GymControl.Core;

/// <summary>Pago de un mes de la mensualidad.</summary>
public sealed class Pago
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public Periodo Periodo { get; set; }
    public decimal Monto { get; set; }
    public DateTime Fecha { get; set; }
    public string Metodo { get; set; } = MetodosDePago.Efectivo;
    public string? Referencia { get; set; }
}

/// <summary>Formas de cobro con nombre fijo en el núcleo.</summary>
public static class MetodosDePago
{
    public const string Efectivo = "Efectivo";
}

/// <summary>Pase suelto vendido: cubre de Desde a Hasta, ambos incluidos.</summary>
public sealed class Pase
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public TipoPase Tipo { get; set; }
    public DateOnly Desde { get; set; }
    public DateOnly Hasta { get; set; }
    public decimal Monto { get; set; }
    public string Metodo { get; set; } = MetodosDePago.Efectivo;
    /// <summary>Cuándo se vendió.</summary>
    public DateTime Fecha { get; set; }
}

/// <summary>Membresía congelada de Desde a Hasta, ambos incluidos.</summary>
public sealed class Congelamiento
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public DateOnly Desde { get; set; }
    public DateOnly Hasta { get; set; }
    public string? Motivo { get; set; }
}

/// <summary>Medidas del cuerpo de un día; las que no se tomaron quedan en null.</summary>
public sealed class Medicion
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public DateOnly Fecha { get; set; }
    public decimal? Peso { get; set; }
    public decimal? Grasa { get; set; }
    public decimal? Cintura { get; set; }
    public decimal? Pecho { get; set; }
    public decimal? Brazo { get; set; }
    public decimal? Pierna { get; set; }
    public string? Notas { get; set; }
}

/// <summary>Una medida entre la primera y la última medición.</summary>
public sealed record CambioDeMedida(string Medida, decimal Antes, decimal Ahora, string Unidad)
{
    public decimal Diferencia => Ahora - Antes;
}

/// <summary>Reglas de pases, congelamientos y medidas, sin tocar la base.</summary>
public static class ReglasDeMembresia
{
    /// <summary>Lo más que puede durar un congelamiento, en días.</summary>
    public const int MaximoDiasCongelado = 90;

    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-VE");

    /// <summary>El valor de cada tipo de pase es su duración en días.</summary>
    public static int Dias(TipoPase tipo) => (int)tipo;

    public static decimal Precio(TipoPase tipo, Configuracion c) => tipo switch
    {
        TipoPase.Dia => c.PrecioPaseDia,
        TipoPase.Semana => c.PrecioPaseSemana,
        TipoPase.Quincena => c.PrecioPaseQuincena,
        _ => 0m,
    };

    public static string Nombre(TipoPase tipo) => tipo switch
    {
        TipoPase.Dia => "Pase de un día",
        TipoPase.Semana => "Pase semanal",
        TipoPase.Quincena => "Pase de 15 días",
        _ => "Pase",
    };

    /// <summary>El pase que cubre esa fecha, o null.</summary>
    public static Pase? PaseVigente(IEnumerable<Pase> pases, DateOnly fecha)
        => pases.Where(p => p.Desde <= fecha && fecha <= p.Hasta).OrderBy(p => p.Desde).FirstOrDefault();

    /// <summary>El día siguiente al último pase que aún corre (o espera su turno); si no hay, hoy.</summary>
    public static DateOnly InicioDeUnPaseNuevo(IEnumerable<Pase> pases, DateOnly hoy)
        => pases.Where(p => p.Hasta >= hoy).Select(p => (DateOnly?)p.Hasta.AddDays(1)).Max() ?? hoy;

    /// <summary>El congelamiento que cubre esa fecha, o null.</summary>
    public static Congelamiento? CongelamientoVigente(IEnumerable<Congelamiento> congelamientos, DateOnly fecha)
        => congelamientos.FirstOrDefault(c => c.Desde <= fecha && fecha <= c.Hasta);

    /// <summary>Null si el congelamiento procede; si no, por qué no.</summary>
    public static string? ValidarCongelamiento(DateOnly desde, DateOnly hasta, IEnumerable<Congelamiento> existentes)
    {
        if (hasta < desde) return "La fecha final no puede ser anterior a la inicial.";
        if (hasta.DayNumber - desde.DayNumber + 1 > MaximoDiasCongelado)
            return $"Un congelamiento dura como máximo {MaximoDiasCongelado} días.";
        var choque = existentes.FirstOrDefault(c => c.Desde <= hasta && desde <= c.Hasta);
        return choque is null ? null
            : $"Se cruza con el congelamiento del {choque.Desde:dd/MM/yyyy} al {choque.Hasta:dd/MM/yyyy}.";
    }

    /// <summary>Un mes cuyo vencimiento cae dentro de un congelamiento no se cobra.</summary>
    public static bool MesCongelado(Periodo p, Cliente c, int diaCorte, IEnumerable<Congelamiento> congelamientos)
    {
        var vence = CalculadoraEstado.Vencimiento(p, c, diaCorte);
        return congelamientos.Any(x => x.Desde <= vence && vence <= x.Hasta);
    }

    /// <summary>Por cada medida tomada al menos dos veces: la primera y la última.</summary>
    public static List<CambioDeMedida> Progreso(IEnumerable<Medicion> mediciones)
    {
        var orden = mediciones.OrderBy(m => m.Fecha).ToList();
        var cambios = new List<CambioDeMedida>();
        void Medida(string nombre, string unidad, Func<Medicion, decimal?> valor)
        {
            var valores = orden.Select(valor).Where(v => v is not null).Select(v => v!.Value).ToList();
            if (valores.Count >= 2) cambios.Add(new CambioDeMedida(nombre, valores[0], valores[^1], unidad));
        }
        Medida("Peso", "kg", m => m.Peso);
        Medida("Grasa", "%", m => m.Grasa);
        Medida("Cintura", "cm", m => m.Cintura);
        Medida("Pecho", "cm", m => m.Pecho);
        Medida("Brazo", "cm", m => m.Brazo);
        Medida("Pierna", "cm", m => m.Pierna);
        return cambios;
    }

    /// <summary>«-2,50 kg», «+1,00 cm».</summary>
    public static string TextoDeCambio(CambioDeMedida c)
        => (c.Diferencia > 0 ? "+" : "") + c.Diferencia.ToString("N2", Es) + " " + c.Unidad;
}
