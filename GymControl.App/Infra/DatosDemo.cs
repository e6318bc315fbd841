using System;
using System.Collections.Generic;
using GymControl.Core;

namespace GymControl.App.Infra;

/// <summary>Datos de prueba para bajar el programa y recorrerlo entero.
///
/// Es más fácil enseñarle el programa a alguien lleno que vacío.
/// </summary>
public static class DatosDemo
{
    public static void Cargar(GymService gym)
    {
        var store = gym.Store;

        // No se mezclan con lo que ya había: si ya hay clientes, no hace nada.
        if (store.ObtenerClientes(incluirInactivos: true).Count > 0) return;

        var conf = gym.Config;
        conf.NombreGym = "Iron Barinas Gym";
        gym.GuardarConfiguracion(conf);

        // The fixed seed gives the same sample data on every run.
        var r = new Random(7);
        var hoy = gym.Hoy;
        var mesActual = Periodo.De(hoy);

        // Inscritos hace días, semanas y meses, para que haya de todo:
        // al día, uno o dos meses debiendo, y quien ya no paga.

        for (int i = 0; i < Personas.Length; i++)
        {
            var (nombre, apellido) = Personas[i];

            // La inscripción no se reparte uniforme: la mayoría lleva más de un
            // mes. Si todos entraran apenas días atrás, los meses cerrados de la
            // estadística y el de moroso quedarían sin datos y no se vería nada.
            int atras = i % 7;
            // Example: i = 9 gives atras 2, so the client joins within the first ten days of the
            // month two months back.
            var inscripcion = mesActual.Sumar(-atras).PrimerDia.AddDays(r.Next(0, 10));

            var cliente = store.GuardarCliente(new Cliente
            {
                Nombre = nombre,
                Apellido = apellido,
                Cedula = (14_000_000 + i * 731_457).ToString(),
                Telefono = $"0414-{5_000_000 + i * 12_345:000-0000}",
                Pin = i == 0 ? "1234" : i == 3 ? "4321" : (1000 + i * 373 % 9000).ToString(),
                FechaInscripcion = inscripcion,
                CobrarDesde = inscripcion,
                Activo = i != 22,
                // A algunos les cobran 15 por su clase personalizada, sobre la
                // mensualidad: es la prueba viva del recargo por persona.
                CuotaPersonal = i % 9 == 4 ? 15m : null,
            });

            // Cuántos meses debe: cero para la mayoría, algunos uno, unos pocos más.
            int debe = i switch
            {
                3 or 8 or 13 => 1,
                6 or 17 => 2,
                20 => 3,
                _ => 0,
            };

            var pagos = new List<Pago>();

            // Lo que ya pagó alguna vez, acompañando lo que lleva inscrito.
            for (var per = Periodo.De(inscripcion); per <= mesActual.Sumar(-debe); per = per.Siguiente())
            {
                // Only when the cutoff day has not passed yet does every fourth client skip the
                // current month, so they show as pending rather than in debt.
                if (per == mesActual && hoy.Day <= conf.DiaCorte && i % 4 == 1) continue; // deja el mes corriente sin pagar

                var dia = per.PrimerDia.AddDays(r.Next(0, 6));
                var cuando = dia.ToDateTime(new TimeOnly(r.Next(7, 20), r.Next(0, 60)));
                // A payment time that falls in the future is moved to one hour before now.
                if (cuando > gym.Ahora) cuando = gym.Ahora.AddHours(-1);

                pagos.Add(new Pago
                {
                    ClienteId = cliente.Id,
                    Periodo = per,
                    Monto = conf.CuotaDe(cliente),
                    Fecha = cuando,
                    Metodo = MetodoDePagoAlAzar(r),
                    Referencia = r.Next(3) == 0 ? r.Next(1000, 9999).ToString() : null,
                });
            }

            // Un pago por adelantado en Zelle, el propio mes que viene.
            if (i is 1 or 9)
                pagos.Add(new Pago
                {
                    ClienteId = cliente.Id,
                    Periodo = mesActual.Siguiente(),
                    Monto = conf.CuotaDe(cliente),
                    Fecha = gym.Ahora.AddDays(-1),
                    Metodo = "Zelle",
                });

            if (pagos.Count > 0) store.RegistrarPagos(pagos);

            // Asistencia de los últimos 30 días.
            int ritmo = i % 5 == 2 ? 0 : 3 + i % 4;        // unos no vienen, el resto según su ritmo
            // Visits go from 30 days back up to this many days back, so a value of 12 leaves the
            // last 11 days empty.
            int hastaDiasAtras = i is 5 or 11 ? 12 : 0;        // dos que dejaron de venir hace casi dos semanas
            for (int atrasDias = 30; atrasDias >= hastaDiasAtras; atrasDias--)
            {
                var dia = hoy.AddDays(-atrasDias);
                if (dia < inscripcion) continue;
                // ritmo out of 7 is the daily chance of a visit. A ritmo of 0 never visits.
                if (r.Next(7) >= ritmo) continue;

                var cuando = dia.ToDateTime(new TimeOnly(r.Next(6, 21), r.Next(0, 60)));
                // Times later today that have not happened yet are skipped.
                if (cuando > gym.Ahora) continue;
                store.RegistrarAsistencia(new Asistencia { ClienteId = cliente.Id, FechaHora = cuando, Metodo = MetodoAcceso.Pin });
            }
        }
    }

    private static string MetodoDePagoAlAzar(Random r) =>
        ViewModels.PagosViewModel.MetodosPago[r.Next(ViewModels.PagosViewModel.MetodosPago.Length)];

    private static readonly (string Nombre, string Apellido)[] Personas =
    {
        ("Carlos", "Mendoza"),     ("María", "González"),   ("José", "Rodríguez"),    ("Ana", "Pérez"),
        ("Luis", "Hernández"),     ("Daniela", "Rivas"),    ("Andrés", "Silva"),      ("Gabriela", "Torres"),
        ("Miguel", "Ramírez"),     ("Valentina", "Castillo"),("Jesús", "Morales"),     ("Andrea", "Rojas"),
        ("Ricardo", "Vargas"),     ("Paola", "Medina"),     ("Fernando", "Guerrero"), ("Carolina", "Blanco"),
        ("Alejandro", "Suárez"),   ("Isabel", "Contreras"), ("Diego", "Márquez"),     ("Lucía", "Salazar"),
        ("Rafael", "Ortega"),      ("Mariana", "Navas"),    ("Óscar", "Pacheco"),     ("Patricia", "Quintero"),
    };
}
