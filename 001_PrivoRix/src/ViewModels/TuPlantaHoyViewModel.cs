/*
 * Builds a one-screen summary of the plant each time Cargar runs. It takes one snapshot from
 * PlantaHoyService.Calcular for the current time and uses it to rebuild three observable
 * collections: the headline numbers, six area cards and the first three notices. It also sets a
 * greeting, an overall phrase with its colour and icon, and the update time. Cargar runs from the
 * constructor, from Refrescar and from its generated command, and each run clears and refills
 * everything. Navigation goes through the optional irA callback, and destinations are filtered by
 * PuedeIr so nothing points at a screen that cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// «Tu planta hoy»: lo que la dueña palpa de un golpe de ojo,
/// armado desde la planta en vivo (<see cref="PlantaHoyService"/>) y las
/// áreas de la empresa aterrizadas a la fábrica (<see cref="AvisosIndustriaService"/>).
/// Botón Actualizar y auto-repintado cuando la página está en pantalla.
/// </summary>
public partial class TuPlantaHoyViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Las tablas que mira.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "produccion_ordenes", "fabrica_avance", "fabrica_tiempos", "fabrica_paradas",
        "fabrica_subcontratos", "fabrica_no_conformidades", "fabrica_inspecciones", "fabrica_mant_registros"
    };

    /// <summary>
    /// These are get-only, so each Cargar clears and refills them in place and the bound view keeps
    /// the same instances.
    /// </summary>
    public ObservableCollection<NumeroPlantaRow> Numeros { get; } = new();
    public ObservableCollection<AreaPlantaRow> Areas { get; } = new();
    public ObservableCollection<PrimeroPlantaRow> Primero { get; } = new();

    [ObservableProperty] private string _saludo = "";
    [ObservableProperty] private string _fraseGeneral = "";
    [ObservableProperty] private string _detalleGeneral = "";
    [ObservableProperty] private IBrush _colorGeneral = Paleta.Verde;
    [ObservableProperty] private IBrush _fondoGeneral = Paleta.FondoVerde;
    [ObservableProperty] private StreamGeometry? _iconoGeneral;
    [ObservableProperty] private string _actualizado = "";
    [ObservableProperty] private string _estado = "";
    /// <summary>
    /// Set to true only in the catch block of Cargar.
    /// </summary>
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Counts the notices beyond the three shown in Primero; HayRestantes and TextoRestantes are
    /// derived from it.
    /// </summary>
    [ObservableProperty] private int _restantes;

    /// <summary>
    /// _irA performs the navigation; _puedeIr is an optional check per destination, and without it
    /// any non-empty destination counts as openable whenever _irA exists.
    /// </summary>
    private readonly Action<string>? _irA;
    private readonly Func<string, bool>? _puedeIr;

    /// <summary>
    /// Loads immediately, so the page has data before it is first shown.
    /// </summary>
    public TuPlantaHoyViewModel(Action<string>? irA = null, Func<string, bool>? puedeIr = null)
    {
        _irA = irA;
        _puedeIr = puedeIr;
        Cargar();
    }

    /// <summary>
    /// Always true; Refrescar reruns the same full rebuild as the button does.
    /// </summary>
    public bool PuedeRefrescarSolo => true;
    public void Refrescar() => Cargar();

    /// <summary>
    /// These computed properties raise no change notifications of their own, so Cargar raises them
    /// by hand after refilling.
    /// </summary>
    public bool HayPrimero => Primero.Count > 0;
    public bool HayRestantes => Restantes > 0;
    /// <summary>
    /// For example, 1 remaining gives "y 1 cosa más…" and 4 gives "y 4 cosas más…".
    /// </summary>
    public string TextoRestantes => Restantes == 1
        ? "y 1 cosa más en «La planta en vivo»"
        : $"y {Restantes} cosas más en «La planta en vivo»";

    // No ofrecer a nadie un botón que no le abre nada.
    private bool PuedeIr(string destino) => destino.Length > 0 && (_puedeIr?.Invoke(destino) ?? _irA != null);

    /// <summary>
    /// Formats with no decimals in the shared culture, so 87.6 becomes "88 %".
    /// </summary>
    private static string Pct(double v) => v.ToString("0", InvComun.Cl) + " %";

    // Verde bien / amarillo atención / rojo mal.
    private static IBrush Semaforo(double pct, double bien, double regular) =>
        pct >= bien ? Paleta.Verde : pct >= regular ? Paleta.Ambar : Paleta.Rojo;

    /// <summary>
    /// Generates CargarCommand for the refresh button.
    /// </summary>
    [RelayCommand]
    private void Cargar()
    {
        Estado = "";
        // Captured once so the greeting, the service snapshot and the "Actualizado" time all refer
        // to the same instant.
        var ahora = DateTime.Now;
        try
        {
            // If this throws, the collections keep the previous run's content, because they are
            // only cleared further down.
            var r = PlantaHoyService.Calcular(ahora);
            // Falls back to the login name when the full name is empty, and keeps only the first
            // space-separated word; if that is empty, the greeting carries no name.
            string usuario = Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;
            string nombre = (usuario.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
            // Before 12:00 gives "Buenos días", 12:00–19:59 gives "Buenas tardes", and 20:00
            // onward gives "Buenas noches".
            Saludo = (ahora.Hour < 12 ? "Buenos días" : ahora.Hour < 20 ? "Buenas tardes" : "Buenas noches")
                     + (nombre.Length > 0 ? ", " + nombre : "");

            // Local helper for one tile; the destination is blanked when PuedeIr rejects it,
            // leaving the tile without a link.
            void N(string valor, string texto, string icono, IBrush color, IBrush fondo, string destino) =>
                Numeros.Add(new NumeroPlantaRow
                {
                    Valor = valor, Texto = texto, IconoKey = icono, Color = color, Fondo = fondo,
                    Destino = PuedeIr(destino) ? destino : "",
                });

            // La frase de arriba y los números de la dueña.
            int u = r.Urgentes, atencion = r.Avisos.Count - u;
            // Urgent notices are a subset of Avisos, so atencion is the rest: with 5 notices and 2
            // urgent, the phrase is "Hay 2 cosas urgentes".
            FraseGeneral = u > 0
                ? $"Hay {u} cosa{(u == 1 ? "" : "s")} urgente{(u == 1 ? "" : "s")}"
                : atencion > 0 ? "La planta anda, con cosas para mirar" : "Todo en orden";
            // Red wins over amber, which wins over green; the same order sets the background and
            // icon.
            ColorGeneral = u > 0 ? Paleta.Rojo : atencion > 0 ? Paleta.Ambar : Paleta.Verde;
            FondoGeneral = u > 0 ? Paleta.FondoRojo : atencion > 0 ? Paleta.FondoAmbar : Paleta.FondoVerde;
            IconoGeneral = IconoEtapaGeo.De(u > 0 ? "IconAlerta" : atencion > 0 ? "IconReloj" : "IconOk");
            // With 3 orders, 1 worker, 2 urgent and 3 to watch, this reads "3 órdenes
            // fabricándose, 1 persona trabajando. 2 urgentes y 3 para mirar."
            DetalleGeneral = (r.EnProduccion > 0 ? $"{r.EnProduccion} {(r.EnProduccion == 1 ? "orden" : "órdenes")} fabricándose, "
                                                 + $"{r.Trabajando} {(r.Trabajando == 1 ? "persona trabajando" : "personas trabajando")}."
                                                 : "No hay órdenes en la planta.")
                           + (u + atencion > 0 ? $" {(u > 0 ? $"{u} urgente{(u == 1 ? "" : "s")}" : "")}{(u > 0 && atencion > 0 ? " y " : "")}{(atencion > 0 ? $"{atencion} para mirar" : "")}." : " Nada pendiente.");

            Numeros.Clear();
            // Four fixed tiles; the overdue tile turns red as soon as any order is late.
            N(r.EnProduccion.ToString(), "fabricándose", "IconProduccion", Paleta.Azul, Paleta.FondoAzul, "Planta");
            N(r.Atrasadas.ToString(), r.Atrasadas == 1 ? "atrasada" : "atrasadas", "IconReloj",
              r.Atrasadas > 0 ? Paleta.Rojo : Paleta.Verde, r.Atrasadas > 0 ? Paleta.FondoRojo : Paleta.FondoVerde, "Planta");
            N(r.Trabajando.ToString(), r.Trabajando == 1 ? "persona trabajando" : "personas trabajando",
              "IconPersonasLista", Paleta.Azul, Paleta.FondoAzul, "Terminal de planta");
            N(r.TerminadasHoy.ToString(), $"terminadas hoy · {r.Terminadas7} en 7 días", "IconEscudoOk",
              Paleta.Verde, Paleta.FondoVerde, "Tablero de la planta");

            // Las áreas de la empresa, aterrizadas a la fábrica: el número,
            // su semáforo (bien / mirar / mal) y lo que falta en esa área.
            AreaPlantaRow Tarjeta(string clave, string metrica, string texto, double progreso, IBrush colorProg, string destino)
            {
                // Builds one area card from the notices the snapshot assigns to that area key.
                var avisos = r.DelArea(clave).ToList();
                int al = avisos.Count(av => av.Urgente);
                // The button goes to the first notice destination PuedeIr accepts, otherwise to
                // the card's default; that default is checked again below and may end up blank.
                string dest = avisos.Select(av => av.Destino).FirstOrDefault(PuedeIr) ?? destino;
                return new AreaPlantaRow
                {
                    Area = NombresIndustria.AreaPorClave(clave),
                    Metrica = metrica,
                    MetricaTexto = texto,
                    Progreso = progreso,
                    ColorProgreso = colorProg,
                    Estado = avisos.Count == 0 ? "Todo bien"
                        : al > 0 ? (al == 1 ? "1 urgente" : $"{al} urgentes") + (avisos.Count > al ? $" · {avisos.Count - al} para mirar" : "")
                        : avisos.Count == 1 ? "1 para mirar" : $"{avisos.Count} para mirar",
                    EstadoColor = avisos.Count == 0 ? Paleta.Verde : al > 0 ? Paleta.Rojo : Paleta.Ambar,
                    EstadoFondo = avisos.Count == 0 ? Paleta.FondoVerde : al > 0 ? Paleta.FondoRojo : Paleta.FondoAmbar,
                    Pendientes = avisos.Take(2).Select(av => av.Titulo).ToList(),
                    Destino = PuedeIr(dest) ? dest : "",
                    Boton = avisos.Count > 0 ? "Ver lo que falta" : "Abrir",
                };
            }

            // The six cards are added in a fixed order; a progress of -1 paired with grey marks a
            // card with no percentage to draw.
            Areas.Clear();
            // 1 · Planificar — el plan cabe; lo que no.
            double? planCabe = r.PlanCabePct;
            // Uses a 95/80 traffic light, so 85 % of the plan fitting shows amber.
            Areas.Add(Tarjeta("Planificar",
                r.NoAlcanzan == 0 ? "Todo cabe" : r.NoAlcanzan.ToString(),
                r.NoAlcanzan == 0 ? "el plan de la semana cabe en las máquinas"
                    : r.NoAlcanzan == 1 ? "orden no alcanzaría su fecha" : "órdenes no alcanzarían su fecha",
                planCabe ?? -1,
                planCabe is null ? Paleta.Gris : Semaforo(planCabe.Value, 95, 80),
                "Programación de la planta"));
            // 2 · Producir — % a tiempo.
            double? tiempo = r.ATiempoPct;
            // Uses a 90/70 traffic light, so 75 % on time shows amber.
            Areas.Add(Tarjeta("Producir", tiempo is null ? "—" : Pct(tiempo.Value),
                r.EnProduccion == 0 ? "no hay órdenes en la planta" : "de las órdenes van a tiempo",
                tiempo ?? -1,
                tiempo is null ? Paleta.Gris : Semaforo(tiempo.Value, 90, 70),
                "Planta"));
            // 3 · Calidad — aciertos a 30 días; verde >=95 / amarillo 85-95 / rojo <85.
            double? acierto = r.CalidadPct;
            // Looks only at the last 30 days, so a null result means there are no recent
            // inspections rather than a 0 % score.
            Areas.Add(Tarjeta("Calidad", acierto is null ? "—" : Pct(acierto.Value),
                acierto is null ? "todavía no hay controles registrados" : "de los controles salen bien (30 días)",
                acierto ?? -1,
                acierto is null ? Paleta.Gris : Semaforo(acierto.Value, 95, 85),
                "Calidad"));
            // 4 · Mantener — OEE a 30 días; verde >=85 / amarillo 60-85 / rojo <60.
            double? oee = r.Oee is null ? null : r.Oee.Value * 100;
            Areas.Add(Tarjeta("Mantener", oee is null ? "—" : Pct(oee.Value),
                oee is null ? "faltan tiempos registrados para saberlo" : "es lo que rinden las máquinas (OEE, 30 días)",
                oee ?? -1,
                oee is null ? Paleta.Gris : Semaforo(oee.Value, 85, 60),
                "Paradas y OEE"));
            // 5 · Personas — cuántos trabajan ahora.
            Areas.Add(Tarjeta("Personas", r.Trabajando.ToString(),
                r.Trabajando == 1 ? "persona trabajando ahora" : "personas trabajando ahora",
                -1, Paleta.Gris, "Habilidades y turnos"));
            // 6 · Mejorar — el costo de los errores a 30 días.
            Areas.Add(Tarjeta("Mejorar",
                r.CostoErrores30 > 0 ? "$" + InvComun.N0(r.CostoErrores30) : "$0",
                r.CostoErrores30 > 0
                    ? "se fueron en errores en 30 días" + (r.CostoErroresPctVentas is double cv
                        ? " (" + cv.ToString("0.#", InvComun.Cl) + " % de lo vendido)" : "")
                    : "no se anotaron errores en 30 días",
                -1, Paleta.Gris, "Costo de la calidad"));

            // Takes the first three notices in the order the service returns them and numbers them
            // 1 to 3.
            Primero.Clear();
            int i = 0;
            foreach (var av in r.Avisos.Take(3))
            {
                // The notice's area is derived from its destination, which also sets the colour of
                // its badge.
                var area = NombresIndustria.AreaPorClave(NombresIndustria.AreaDe(av.Destino));
                Primero.Add(new PrimeroPlantaRow
                {
                    A = av,
                    Numero = ++i,
                    Area = area.Titulo,
                    AreaColor = IconoEtapaGeo.Pincel(area.Color),
                    PuedeIr = PuedeIr(av.Destino),
                });
            }
            // With 7 notices, 3 are shown and Restantes becomes 4.
            Restantes = Math.Max(0, r.Avisos.Count - Primero.Count);
            OnPropertyChanged(nameof(HayPrimero));
            OnPropertyChanged(nameof(HayRestantes));
            OnPropertyChanged(nameof(TextoRestantes));

            // Set only on success, so a failed refresh leaves the previous time visible.
            Actualizado = $"Actualizado a las {ahora:HH:mm}";
        }
        catch (Exception ex)
        {
            // Shows the message, flags it as an error and writes the exception to the log under
            // "TuPlantaHoy".
            Estado = "No se pudo armar el resumen de la planta: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("TuPlantaHoy", ex);
        }
    }

    /// <summary>
    /// Checks PuedeIr again before navigating, and does nothing when no irA callback was supplied.
    /// </summary>
    public void Ir(string destino) { if (PuedeIr(destino)) _irA?.Invoke(destino); }

    /// <summary>
    /// Goes through Ir, so when the dashboard cannot be opened the command does nothing.
    /// </summary>
    [RelayCommand]
    private void VerTodo() => Ir("Tablero de la planta");
}
