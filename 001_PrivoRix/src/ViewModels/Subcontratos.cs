using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila de "Trabajos fuera de casa": la orden, lo que se mandó, a quién, y cómo va.</summary>
    public class SubcontratoRow
    {
        public SubcontratosService.Subcontrato S { get; init; } = default!;

        public string Orden => $"N° {S.Numero}";
        public string Cliente => S.Cliente;
        public string Etapa => S.Etapa;
        /// <summary>El color con el que se pinta la etapa.</summary>
        public IBrush Pincel => IconoEtapaGeo.Pincel(S.Color, 1d);
        public string Proveedor => S.Proveedor;
        public string Enviado => S.Enviado.ToString("dd-MM-yyyy");
        public string Vuelve => S.Comprometido.ToString("dd-MM-yyyy");
        public string Recibido => S.Recibido?.ToString("dd-MM-yyyy") ?? "—";
        public string Dias => S.DiasFuera(DateTime.Now).ToString("0.#", Cl);
        public string CostoTxt => S.Costo > 0 ? "$" + N0(S.Costo) : "—";
        public string Documento => S.Documento;
        public string Observacion => S.Observacion;
        public bool Abierto => S.Abierto;

        /// <summary>
        /// Days late are counted from today even for jobs already received, whose lateness is
        /// decided inside Atrasado.
        /// </summary>
        public string EstadoTxt => S.Abierto
            ? (S.Atrasado(DateTime.Now) ? $"Atrasado ({(DateTime.Today - S.Comprometido.Date).TotalDays:0} d)" : "Afuera")
            : (S.Atrasado(DateTime.Now) ? "Volvió tarde" : "Volvió a tiempo");

        public IBrush EstadoFg => !S.Abierto ? (S.Atrasado(DateTime.Now) ? Paleta.Ambar : Paleta.Verde)
            : (S.Atrasado(DateTime.Now) ? Paleta.Rojo : Paleta.Azul);
        /// <summary>
        /// Solid colours get a 15% opacity background of the same colour; any other brush falls
        /// back to the grey background.
        /// </summary>
        public IBrush EstadoFondo => EstadoFg is ISolidColorBrush c ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c.Color, 0.15) : Paleta.FondoGris;
    }

    /// <summary>Un proveedor, y cómo nos trata.</summary>
    public class ProveedorSubRow
    {
        public SubcontratosService.PorProveedor P { get; init; } = default!;
        public string Proveedor => P.Proveedor;
        public string Lectura => $"{P.Envios} envío(s) · ${N0(P.Costo)} · {P.DiasPromedio.ToString("0.#", Cl)} días en promedio";
        public string ATiempoTxt => P.PctATiempo.HasValue ? $"{P.PctATiempo:0} % a tiempo" : "sin recibir aún";
        /// <summary>
        /// At or above 90% shows green, 70% up to 90% amber, below 70% red; with no returns yet
        /// there is no percentage and it shows grey.
        /// </summary>
        public IBrush ATiempoFg => P.PctATiempo is null ? Paleta.Gris
            : (P.PctATiempo >= 90 ? Paleta.Verde : P.PctATiempo >= 70 ? Paleta.Ambar : Paleta.Rojo);
    }

    /// <summary>
    /// La parte de fábrica que se hace afuera: acá se manda la orden a un proveedor y se espera su vuelta.
    /// </summary>
    public partial class SubcontratosViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        [ObservableProperty] private Grafico? _grafico;
        public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
            new[] { "fabrica_subcontratos", "produccion_ordenes", "fabrica_avance" };
        // El formulario del envío de un trabajo a un proveedor, o de su recepción.
        public EnvioSubcontratoForm Envio { get; } = new EnvioSubcontratoForm();

        public ObservableCollection<SubcontratoRow> Filas { get; } = new();
        public ObservableCollection<ProveedorSubRow> Proveedores { get; } = new();

        [ObservableProperty] private int _dias = 30;
        [ObservableProperty] private string _kpiAfuera = "", _kpiAtrasados = "", _kpiCosto = "", _kpiATiempo = "";
        [ObservableProperty] private string _mensaje = "", _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private bool _sinExternos;

        public void Refrescar() => Cargar();

        /// <summary>
        /// Every change to the day window reloads, including the one made through Elegir.
        /// </summary>
        partial void OnDiasChanged(int value) => Cargar();

        [RelayCommand]
        private void Elegir(string d)
        {
            // Text that is not a number leaves the window unchanged.
            if (int.TryParse(d, out var n)) Dias = n;
        }

        [ObservableProperty] private bool _elegirAbierto;
        [ObservableProperty] private ComboItemTexto? _porEnviarSel;
        /// <summary>(orden, número de la orden, cliente, etapa externa, nombre de la etapa) de lo que se puede mandar afuera, por su llave en el combo.</summary>
        public List<ComboItemTexto> PorEnviar { get; private set; } = new();
        private readonly Dictionary<string, (long orden, long numero, string cliente, long etapa, string etapaNom)> _porEnviar = new();
        /// <summary>Qué órdenes tienen por delante una etapa que se hace afuera y que aún no se mandó.</summary>
        [RelayCommand]
        private void EnviarUna()
        {
            if (!Session.HasPerm("fab_planta")) { Aviso("Enviar órdenes pide el permiso de la Planta.", true); return; }
            _porEnviar.Clear();
            // The wide date range and conTerminados take in every board, finished ones too; the
            // open-job check below does the filtering.
            var tableros = FabricaService.Tablero(new(2000, 1, 1), new(2100, 1, 1), conAtrasadas: true);
            using (var c = Db.Open())
            {
                var externas = SubcontratosService.EtapasExternas(c);
                var etapas = FabricaService.Etapas(c, soloActivas: true).ToDictionary(e => e.Id);
                foreach (var t in tableros)
                {
                    // Las etapas que ya pasó se saltan: no se abren trabajos en retroceso.
                    var pase = t.EtapaId is { } en ? t.Camino.ToList().IndexOf(en) : t.Camino.Count;
                    foreach (var etapaId in t.Camino.Skip(Math.Max(0, pase)).Where(externas.ContainsKey))
                    {
                        // A stage that already has an open job is left out, so the same order is
                        // never sent twice to the same stage at once.
                        if (SubcontratosService.Abierto(c, t.OrdenId, etapaId) is not null) continue;     // ya hay un trabajo afuera
                        // External stages that are no longer active are missing from this
                        // dictionary and are skipped here.
                        if (!etapas.TryGetValue(etapaId, out var et)) continue;
                        // The key "order:stage" keeps one entry per pair even when an order
                        // crosses several external stages.
                        _porEnviar[$"{t.OrdenId}:{etapaId}"] = (t.OrdenId, t.Numero, t.Cliente, etapaId, et.Nombre);
                    }
                }
            }
            if (_porEnviar.Count == 0) { Aviso("No hay órdenes en producción con una etapa externa por enviar.", false); return; }
            PorEnviar = _porEnviar.Select(kv => new ComboItemTexto(kv.Key, $"N° {kv.Value.numero} · {kv.Value.cliente} → {kv.Value.etapaNom}")).ToList();
            // PorEnviar is a plain property replaced as a whole, so the change is raised by hand
            // before the first item is selected.
            OnPropertyChanged(nameof(PorEnviar)); PorEnviarSel = PorEnviar[0]; ElegirAbierto = true;
        }
        [RelayCommand] private void CerrarElegir() => ElegirAbierto = false;
        [RelayCommand]
        private void Seguir()
        {
            // The selection is looked up again in the dictionary; a key that is missing does
            // nothing and leaves the chooser open.
            if (PorEnviarSel is null || !_porEnviar.TryGetValue(PorEnviarSel.Valor, out var o)) return;
            ElegirAbierto = false;
            Envio.AbrirEnvio(o.orden, o.numero, o.cliente, o.etapa, o.etapaNom);
        }

        public SubcontratosViewModel()
        {
            // After any save, the lists are reloaded first and then the notice from the form is
            // shown.
            Envio.AlGuardar = aviso => { Cargar(); Aviso(aviso); };
            Cargar();
        }

        /// <summary>
        /// Automatic refresh waits while the form or the chooser is open, since Cargar would
        /// rebuild the lists under them.
        /// </summary>
        public bool PuedeRefrescarSolo => !Envio.Abierto && !ElegirAbierto;

        private void Aviso(string t, bool e = false) { Estado = t; EstadoEsError = e; }

        /// Lo que está afuera (Dias = 0) o lo que se mandó en los últimos Dias días, con lo que
        /// sigue afuera; los números de arriba, el resumen por proveedor y el gráfico.
        [RelayCommand]
        private void Cargar()
        {
            try
            {
                var ahora = DateTime.Now;
                var lista = SubcontratosService.Lista(ahora.Date.AddDays(-Math.Max(0, Dias)), ahora.Date, soloAbiertos: Dias <= 0);
                Filas.Clear();
                foreach (var s in lista) Filas.Add(new SubcontratoRow { S = s });
                var provs = SubcontratosService.ResumenPorProveedor(lista, ahora);
                Proveedores.Clear();
                foreach (var p in provs) Proveedores.Add(new ProveedorSubRow { P = p });

                var abiertos = lista.Where(s => s.Abierto).ToList();
                KpiAfuera = abiertos.Count.ToString();
                KpiAtrasados = abiertos.Count(s => s.Atrasado(ahora)).ToString();
                KpiCosto = "$" + N0(lista.Sum(s => s.Costo));
                int recibidos = lista.Count(s => s.Recibido.HasValue);
                KpiATiempo = recibidos == 0 ? "—" : $"{lista.Count(s => s.Recibido.HasValue && !s.Atrasado(ahora)) * 100.0 / recibidos:0} %";

                var top = provs.Where(p => p.Costo > 0).Take(8).ToList();
                Grafico = top.Count == 0 ? null : new Grafico
                {
                    Tipo = TipoGrafico.BarrasHorizontales,
                    Titulo = "Costo por proveedor",
                    Subtitulo = Dias <= 0 ? "Lo que está afuera" : $"Los últimos {Dias} días",
                    Etiquetas = top.Select(p => p.Proveedor.Length > 0 ? p.Proveedor : "(sin nombre)").ToList(),
                    Series = { new SerieGrafico { Nombre = "Costo", Color = "#8E44AD", Valores = top.Select(p => p.Costo).ToList() } },
                };

                using (var c = Db.Open()) SinExternos = SubcontratosService.EtapasExternas(c).Count == 0;
                Mensaje = Filas.Count > 0 ? ""
                    : Dias <= 0 ? "No hay trabajos afuera." : $"No se mandó nada afuera en los últimos {Dias} días.";
            }
            catch (Exception ex)
            {
                Aviso("No se pudo leer la subcontratación: " + ex.Message, true);
            }
        }

        /// <summary>Llegó lo que se mandó: se abre su recepción.</summary>
        public void Recibir(SubcontratoRow r) => Envio.AbrirRecepcion(r.S);

        /// <summary>Se quita el envío a un proveedor: si seguía afuera, la etapa vuelve a quedar por enviar.</summary>
        public void Quitar(SubcontratoRow r)
        {
            // Cargar runs even when removal fails, and the service's message then replaces the
            // success notice.
            string? error = SubcontratosService.Quitar(r.S.Id);
            Cargar();
            Aviso(error ?? $"Se quitó el envío de la orden {r.Orden} a {r.Proveedor}"
                + (r.Abierto ? $": «{r.Etapa}» vuelve a quedar por enviar." : "."), error is not null);
        }
    }
}
