/*
 * Builds the columns and cards of the board picked in Elegido, each card sitting in a column
 * chosen from what it reports. Cargar sends Elegido.Clave to one builder, which opens a
 * connection, lays out empty columns and fills them with cards from the TerrenoService queries. It
 * then applies saved colours and writes Resumen. Each card carries a HacerDetalle closure that
 * builds its right-hand detail from the values already read for the card. The boards shown here
 * are works by state, items of one work with their workshop orders, and field problems by
 * follow-up stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Tableros — el estado de la ejecución, visto como en un tablero:
    /// columnas de tarjetas.
    ///
    /// Reúne en una sola vista lo que dice la programación, los avisos del
    /// terreno y cómo va la obra. Cada tarjeta es una obra, una partida, un
    /// aviso o una orden de taller, según el tablero.
    ///
    /// Lo que se muestra sale de lo ejecutado y el visto bueno por partida,
    /// de las órdenes de taller y de los inconvenientes de terreno.
    ///
    /// Tiene su propio período de fechas: si no se fija, el mes en curso.
    /// </summary>
    public partial class TablerosViewModel : ViewModelBase
    {
        /// <summary>Recarga todo. Se llama al entrar al módulo: en terreno
        /// los cambios los trae otro y hay que mirar de nuevo.</summary>
        public void Cargar()
        {
            Columnas.Clear();
            // Returning here also skips the Resumen notification, the filters and the calendar, so
            // the board stays empty with the last summary.
            if (Elegido is null) return;
            try
            {
                // The connection is disposed when the try block ends, after every builder has
                // finished reading.
                using var cn = Db.Open();
                // Any key without a builder gives an empty list, so the board shows the "nothing
                // here" summary instead of failing.
                var cols = Elegido.Clave switch
                {
                    "obras" => Obras_(cn),
                    "partidas" => Partidas(cn),
                    "inconvenientes" => Inconvenientes(cn),
                    "materiales" => Materiales(cn),
                    "ep" => EstadosPago(cn),
                    "fabricacion" => Fabricacion(cn),
                    "carga" => Carga(cn),
                    "calidad" => Calidad(cn),
                    _ => new List<ColumnaTablero>(),
                };
                foreach (var c in cols)
                {
                    // A colour saved for this board and column wins over the builder's default,
                    // and it is copied to every card so cards match their column.
                    var col = ColorGuardado(Elegido.Clave, c.Clave) ?? c.Color;
                    c.Color = col;
                    foreach (var t in c.Tarjetas) t.Color = col;
                    Columnas.Add(c);
                }
                // Empty columns still count in cols.Count: three columns holding 2, 0 and 1 cards
                // give "3 tarjetas en 3 columnas".
                var tot = cols.Sum(c => c.Tarjetas.Count);
                Resumen = tot == 0
                    ? "No hay nada en este tablero con estos filtros."
                    : $"{tot} tarjeta{(tot == 1 ? "" : "s")} en {cols.Count} columnas";
            }
            catch (Exception ex) { Avisar("No se pudo cargar el tablero: " + ex.Message, true); }
            // Raised outside the try so the summary refreshes after both success and failure.
            OnPropertyChanged(nameof(Resumen));

            // These run after the columns are in place, and also after a failed load.
            FiltrosDesdeColumnas();
            ArmarCalendario();
        }

        /// <summary>Una columna vacía, con su nombre y su color.</summary>
        private ColumnaTablero Col(string clave, string nombre, string color, string ayuda = "")
            => new() { Clave = clave, Nombre = nombre, Color = ColorWidget.Buscar(color) ?? ColorWidget.Todos[1], Ayuda = ayuda, Vm = this };

        // ==== los detalles ============================================
        // Cada tarjeta del modo widgets guarda un detalle, y la derecha
        // lo muestra con fichas de resumen y la lista de lo que contiene.
        // Los datos salen de las mismas consultas que arman el tablero:
        // no hay una segunda forma de contar.

        private static DetalleWidget Ficha(string titulo, string sub, string icono, string color,
            List<FichaWidget> fichas, List<ItemDetalle> items, string destino = "", string destinoTexto = "", string resumen = "")
            => new() { Titulo = titulo, Subtitulo = sub, Icono = icono, Color = color,
                       Fichas = fichas, Items = items, Destino = destino, DestinoTexto = destinoTexto, Resumen = resumen };

        // --- columna "obras" ----------------------------------

        private List<ColumnaTablero> Obras_(SqliteConnection cn)
        {
            // A work whose state has no column of its own falls into cols[1], "En ejecución".
            var cols = new List<ColumnaTablero>
            {
                Col("PRESUPUESTO", "En presupuesto", "gris"),
                Col("EN_EJECUCION", "En ejecución", "azul"),
                Col("TERMINADA", "Terminada", "verde"),
            };
            // Open problems are counted once and grouped by work, so each card reads its count
            // from the dictionary instead of running a query per work.
            var abiertosPorObra = TerrenoService.Inconvenientes(cn, 0, "ABIERTO").GroupBy(i => i.ObraId).ToDictionary(g => g.Key, g => g.Count());
            // Only orders that are not annulled and are still live count toward the workshop chip.
            var tallerPorObra = TerrenoService.OrdenesMaestranza(cn, conAnuladas: false).Where(m => m.Viva)
                .GroupBy(m => m.ObraId).ToDictionary(g => g.Key, g => g.Count());
            // Annulled works never get a card.
            var obras = TerrenoService.Obras(cn).Where(o => o.Estado != "ANULADA");

            foreach (var o in obras)
            {
                // The lookup matches the work's state against the column keys.
                var col = cols.FirstOrDefault(c => c.Clave == o.Estado) ?? cols[1];
                var ejec = TerrenoService.EjecutadoObra(cn, o.Id);
                var total = ejec.Sum(x => x.Total);
                var hechas = ejec.Sum(x => x.Hechos);
                // -1 marks a work with no units to execute: Derecha is left empty and the detail
                // shows "—". With 7 of 40 units done, pct is 17.5.
                var pct = total > 0 ? Math.Round(hechas * 100.0 / total, 1) : -1;
                var abiertos = abiertosPorObra.TryGetValue(o.Id, out var ab) ? ab : 0;
                // The chip names open problems first and shows workshop orders only when there are
                // no open problems. ChipColor is set to red whenever problems are open and to
                // amber otherwise.
                var taller = tallerPorObra.TryGetValue(o.Id, out var ta) ? ta : 0;

                // The detail is built only when asked for, from this copy and the totals already
                // computed.
                var o2 = o;
                col.Tarjetas.Add(new TarjetaTablero
                {
                    Titulo = o.Nombre,
                    Detalle = (o.Cliente.Length > 0 ? o.Cliente : o.Codigo)
                              + (o.MontoContrato > 0 ? " · " + Plata(o.MontoContrato) : ""),
                    Icono = "IconEdificio",
                    Pct = pct,
                    Derecha = pct >= 0 ? N0(pct) + " %" : "",
                    Chip = abiertos > 0 ? $"{abiertos} inconveniente{(abiertos == 1 ? "" : "s")}" : (taller > 0 ? $"{taller} en taller" : ""),
                    ChipColor = abiertos > 0 ? "rojo" : "ambar",
                    Clave = o.Id,
                    Columna = col.Clave,
                    HacerDetalle = () => Ficha(o2.Nombre,
                        $"{o2.Codigo} · {o2.Cliente} · {ObrasService.NombreEstado(o2.Estado)}", "IconEdificio", "azul",
                        new()
                        {
                            FichaWidget.Hacer(pct >= 0 ? N0(pct) + " %" : "—", "Avance", "IconTendencia", "verde"),
                            FichaWidget.Hacer(abiertos.ToString(), "Inconvenientes", "IconAlerta", "rojo"),
                            FichaWidget.Hacer(taller.ToString(), "Órdenes en taller", "IconPortapapelesAjustes", "ambar"),
                            FichaWidget.Hacer(o2.MontoContrato > 0 ? Plata(o2.MontoContrato) : "—", "Contrato", "IconReciboDinero", "azul"),
                        },
                        ejec.OrderBy(x => x.Pct).Select(x =>
                        {
                            // The label follows the unit counts: none done is "Sin partir", some
                            // done is "En curso", all done is "Terminada". Items are sorted by
                            // Pct, so the least advanced come first.
                            var piso = x.Hechos == 0 ? "Sin partir" : (x.Hechos < x.Total ? "En curso" : "Terminada");
                            return new ItemDetalle
                            {
                                Titulo = x.Nombre,
                                Subtitulo = $"{x.Hechos} de {x.Total} ejecutados" + (x.Ultima != null ? $" · último {x.Ultima:dd-MM} por {x.UltimoQuien}" : ""),
                                Pct = x.Pct,
                                Derecha = N0(x.Pct) + " %",
                                Icono = "IconListaVinetas",
                                Etiqueta = piso,
                                Color = x.Hechos == 0 ? "gris" : (x.Hechos < x.Total ? "azul" : "verde"),
                            };
                        }).ToList(),
                        destino: "Ejecutado de la obra", destinoTexto: "Abrir lo ejecutado"),
                });
            }
            return cols;
        }

        // --- columna "partidas" -------------------------------

        private List<ColumnaTablero> Partidas(SqliteConnection cn)
        {
            // The card's column tracks the item's state: not started, partly done, fully done
            // without full approval, or done and approved.
            var cols = new List<ColumnaTablero>
            {
                Col("PH", "Por hacer", "gris"),
                Col("EC", "En curso", "azul"),
                Col("ER", "En revisión", "ambar", "Terminada, falta el visto bueno"),
                Col("T", "Terminado", "verde"),
            };
            // Con varias obras abiertas, las partidas no se pueden sumar entre
            // sí: habría dos «10.1.1». Por eso este tablero va con una obra.
            var obraId = ObraId(cn);
            // Without a single work chosen, the four columns come back empty.
            if (obraId <= 0) return cols;

            foreach (var p in TerrenoService.EjecutadoObra(cn, obraId))
            {
                // Example: Total 10, Hechos 10, Visados 8 goes to "En revisión" with "Faltan 2 por
                // visar". An item with Total 0 has Hechos 0, so it lands in "Por hacer" and gets
                // Pct -1.
                var col = p.Hechos == 0 ? cols[0]
                        : (p.Hechos < p.Total ? cols[1] : (p.Visados < p.Total ? cols[2] : cols[3]));
                // The closure reads this copy when the detail is opened.
                var p2 = p;
                col.Tarjetas.Add(new TarjetaTablero
                {
                    Titulo = p.Nombre,
                    Detalle = col == cols[2] ? $"Faltan {p.Total - p.Visados} por visar" : $"{p.Hechos} de {p.Total} · {p.ComoSeRegistra.ToLowerInvariant()}",
                    Pct = p.Total > 0 ? p.Pct : -1,
                    Derecha = N0(p.Pct) + " %",
                    Icono = p.Propia ? "IconAgregarCirculo" : "IconListaVinetas",
                    Columna = col.Clave,
                    Fecha = p.Ultima,
                    Chip = p.Propia ? "Partida nueva" : "",
                    ChipColor = "violeta",
                    HacerDetalle = () => Ficha(p2.Nombre, $"{p2.Protocolo}{(p2.Grupo.Length > 0 ? " · " + p2.Grupo : "")}", "IconListaVinetas", "azul",
                        new()
                        {
                            FichaWidget.Hacer($"{p2.Hechos}/{p2.Total}", "Ejecutados", "IconOk", "verde"),
                            FichaWidget.Hacer(p2.Falta.ToString(), "Faltan", "IconReloj", "ambar"),
                            FichaWidget.Hacer(p2.Visados.ToString(), "Con visto bueno", "IconEscudoOk", "azul"),
                            FichaWidget.Hacer(p2.EnPeriodo.ToString(), "En el período", "IconCalendario", "violeta"),
                        },
                        new(),
                        destino: "Ejecutado de la obra", destinoTexto: "Abrir lo ejecutado",
                        resumen: p2.Ultima != null ? $"Lo último: el {p2.Ultima:dd-MM-yyyy}, por {p2.UltimoQuien}." : "Todavía no se ejecuta nada de esta partida."),
                });
            }

            // The ids of observed orders, checked for each order card below.
            var observadas = ObservadasTaller(cn, obraId);
            // Orders marked ANULADA are dropped here as well as through the conAnuladas argument.
            var ordenes = TerrenoService.OrdenesMaestranza(cn, conAnuladas: false, obraId: obraId)
                .Where(m => m.Estado != "ANULADA");
            foreach (var m in ordenes)
            {
                // ARMADA goes to Terminado. ABIERTA in a review stage goes to "En revisión".
                // ABIERTA at REQUERIMIENTO, at ANALISIS or with no stage goes to "Por hacer". Any
                // other order, such as ABIERTA at a later non-review stage, goes to "En curso".
                var col = m.Estado == "ARMADA" ? cols[3]
                        : m.Estado == "ABIERTA" && TerrenoService.EtapaDe(m.Etapa) is { EsRevision: true } ? cols[2]
                        : m.Estado == "ABIERTA" && m.Etapa is "REQUERIMIENTO" or "ANALISIS" or "" ? cols[0]
                        : cols[1];
                // Order cards share the item columns, so a board can mix items and orders.
                col.Tarjetas.Add(TarjetaOrden(cn, m, observadas.Contains(m.Id), col.Clave));
            }
            return cols;
        }

        // --- columna "inconvenientes" --------------------------

        private List<ColumnaTablero> Inconvenientes(SqliteConnection cn)
        {
            // Open problems split into ABIERTO and EN_GESTION, and closed ones into RESUELTO and
            // VISADO, using the follow-up value.
            var cols = new List<ColumnaTablero>
            {
                Col("ABIERTO", "Abierto", "rojo"),
                Col("EN_GESTION", "En gestión", "ambar"),
                Col("RESUELTO", "Resuelto", "azul"),
                Col("VISADO", "Visado", "verde"),
            };
            // El seguimiento (la gestión) se lee de terr_inconvenientes:
            // se arma aparte.
            var gestion = Db.Query(cn, "SELECT id, IFNULL(gestion,'') AS g FROM terr_inconvenientes")
                .ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToString(r["g"]) ?? "");

            // The follow-up dictionary holds every row of the table, not only this work's rows.
            foreach (var i in TerrenoService.Inconvenientes(cn, ObraId(cn)))
            {
                // A problem without a follow-up row is treated as having an empty value.
                var g = gestion.TryGetValue(i.Id, out var gg) ? gg : "";
                // Any follow-up value other than EN_GESTION or VISADO leaves the problem as
                // ABIERTO or RESUELTO, depending on Abierto.
                var clave = i.Abierto ? (g == "EN_GESTION" ? "EN_GESTION" : "ABIERTO")
                                      : (g == "VISADO" ? "VISADO" : "RESUELTO");
                // Una resuelta fuera del período no carga el tablero.
                if (!i.Abierto)
                {
                    // A closed problem with no resolution date is placed in time by its report
                    // date. Open problems are always shown, whatever the period.
                    var cuando = (i.ResueltoEn ?? i.Fecha).Date;
                    if (cuando < D || cuando > H) continue;
                }
                // First cannot fail: clave is always one of the four column keys.
                var col = cols.First(c => c.Clave == clave);
                // Whole days since the report: a problem reported ten days ago shows "10 d" and,
                // while open, gets the "Más de una semana" chip.
                var dias = (int)(DateTime.Today - i.Fecha.Date).TotalDays;
                // The detail closure reads this copy along with dias and col.
                var i2 = i;
                col.Tarjetas.Add(new TarjetaTablero
                {
                    Titulo = i.Descripcion,
                    Detalle = i.Obra + (i.Lugar.Length > 0 ? " · " + i.Lugar : ""),
                    Icono = i.ConFoto ? "IconImagen" : "IconAlerta",
                    // Lo que importa es el envejecimiento: cuántos días lleva sin cerrarse.
                    Derecha = i.Abierto ? $"{dias} d" : (i.ResueltoEn?.ToString("dd-MM") ?? ""),
                    Clave = i.Id,
                    Columna = clave,
                    Fecha = i.Fecha,
                    Chip = i.Abierto && dias > 7 ? "Más de una semana" : "",
                    ChipColor = "rojo",
                    HacerDetalle = () => Ficha(i2.Descripcion, $"{i2.Obra}{(i2.Lugar.Length > 0 ? " · " + i2.Lugar : "")}", "IconAlerta", i2.Abierto ? "rojo" : "verde",
                        new()
                        {
                            FichaWidget.Hacer(i2.Fecha.ToString("dd-MM"), "Informado", "IconCalendario", "azul"),
                            FichaWidget.Hacer($"{dias} d", i2.Abierto ? "Lleva abierto" : "Desde el aviso", "IconReloj", (i2.Abierto && dias > 7) ? "rojo" : "ambar"),
                            FichaWidget.Hacer(col.Nombre, "Estado", "IconOk", col.Color.Clave),
                        },
                        new()
                        {
                            new ItemDetalle { Titulo = "Quién informó", Subtitulo = i2.Trabajador.Length > 0 ? i2.Trabajador : "Sin indicar", Icono = "IconPersonaCirculo", Color = "azul" },
                            new ItemDetalle { Titulo = "Partida", Subtitulo = i2.Item.Length > 0 ? i2.Item : "Sin partida", Icono = "IconListaVinetas", Color = "gris" },
                            new ItemDetalle { Titulo = "Solución", Subtitulo = i2.Solucion.Length > 0 ? i2.Solucion : "Todavía sin solución", Icono = "IconOk", Color = i2.Solucion.Length > 0 ? "verde" : "gris", Etiqueta = i2.ResueltoEn is DateTime rr ? "Resuelto el " + rr.ToString("dd-MM-yyyy") : "" },
                        },
                        destino: "Inconvenientes", destinoTexto: "Abrir Inconvenientes"),
                });
            }
            // Columns are returned in the order ABIERTO, EN_GESTION, RESUELTO, VISADO, even when
            // some of them are empty.
            return cols;
        }
    }
}
