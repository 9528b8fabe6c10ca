using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;
using static PrivoRix.Services.SensoresService;

namespace PrivoRix.ViewModels
{
    /// <summary>Sensores de la planta: una fila por sensor con su estado y su
    /// curva reciente, una franja con el resumen del día y un asistente para
    /// conectar, probar, editar o quitar un sensor.
    /// </summary>
    public partial class SensoresViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
        private static readonly ComboItem Ninguno = new(0, "— Ninguno —");

        private readonly DispatcherTimer _reloj;

        // ── Listado ─────────────────────────────────────────────────────

        public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "fabrica_sensores" };
        public ObservableCollection<SensorRow> Sensores { get; } = new();
        public ObservableCollection<NumeroPlantaRow> Resumen { get; } = new();

        /// <summary>Si este equipo es el que conversa con los sensores o si
        ///  solo muestra lo que lee otro equipo.</summary>
        [ObservableProperty] private bool _esteEquipoLee;

        /// <summary>Frase corta al lado del interruptor: deja claro si ESTE
        ///  equipo está conversando con los sensores.</summary>
        [ObservableProperty] private string _lectorTexto = "";

        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        // ── Ficha del sensor elegido ────────────────────────────────────

        /// <summary>Lo que se muestra al elegir un sensor.</summary>
        public FichaSensorViewModel Ficha { get; } = new();

        [ObservableProperty] private string _filtroResumen = "";

        public bool SinSensores => Sensores.Count == 0;
        public bool PuedeEditar => Session.HasPerm("fab_config");

        // ── Ventana de alta / edición ───────────────────────────────────

        public List<ComboItem> Centros { get; private set; } = new();
        public List<ComboItem> Puntos { get; private set; } = new();
        public List<ComboItem> Medidores { get; private set; } = new();

        [ObservableProperty] private bool _modalAbierto;
        [ObservableProperty] private int _paso = 1;
        [ObservableProperty] private string _tituloModal = "";

        // Paso 1 — qué mide.
        private long? _editando;
        [ObservableProperty] private bool _esEdicion;
        [ObservableProperty] private OpcionSensor? _senal;
        public List<OpcionSensor> Senales { get; }

        // Paso 2 — cómo se conecta. Cada protocolo pide solo lo suyo.
        [ObservableProperty] private OpcionSensor? _protocolo;
        public List<OpcionSensor> Protocolos { get; }
        [ObservableProperty] private string _direccion = "";
        [ObservableProperty] private string _detalle = "";

        // Paso 3 — de qué es y cuánto vale el dato.
        [ObservableProperty] private string _cadaSegTxt = "10";
        [ObservableProperty] private string _factorTxt = "1";
        [ObservableProperty] private string _desplazamientoTxt = "0";
        [ObservableProperty] private string _unidad = "";
        [ObservableProperty] private ComboItem? _centro;
        [ObservableProperty] private ComboItem? _punto;
        [ObservableProperty] private ComboItem? _medidor;
        [ObservableProperty] private string _minimoTxt = "";
        [ObservableProperty] private string _maximoTxt = "";
        [ObservableProperty] private string _paradaMinTxt = "3";
        [ObservableProperty] private bool _paradaSiQuieto;
        [ObservableProperty] private string _inspeccionCadaTxt = "30";

        // Paso 4 — ponerle nombre.
        [ObservableProperty] private string _codigo = "";
        [ObservableProperty] private string _nombre = "";
        [ObservableProperty] private bool _activo = true;

        [ObservableProperty] private string _error = "";
        [ObservableProperty] private string _prueba = "";
        [ObservableProperty] private bool _pruebaOk;
        [ObservableProperty] private bool _probando;

        public SensoresViewModel()
        {
            _esteEquipoLee = LectorSensores.EsteEquipoLee();

            Senales = SensoresService.Senales
                .Select(x => new OpcionSensor { Clave = x.Item1, Nombre = x.Item2, Explicacion = x.Item4, IconoKey = x.Item3 })
                .ToList();
            Protocolos = SensoresService.Protocolos
                .Select(x => new OpcionSensor { Clave = x.code, Nombre = x.nombre, Explicacion = x.detalle })
                .ToList();

            CargarCombos();
            Cargar();

            _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _reloj.Tick += (_, _) => { if (!ModalAbierto) Cargar(); };
            _reloj.Start();
        }

        public bool PuedeRefrescarSolo => true;

        public void Refrescar()
        {
            CargarCombos();
            Cargar();
        }

        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        /// <summary>Primera dirección IPv4 de este equipo que no sea la de
        ///  bucle local; «localhost» si no encuentra otra.</summary>
        public static string IpLocal()
        {
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up ||
                        n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var a in n.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a.Address))
                            return a.Address.ToString();
                }
            }
            catch { }
            return "localhost";
        }

        private void ActualizarLector()
        {
            LectorTexto = EsteEquipoLee
                ? (LectorSensores.ErrorEntrada.Length > 0
                    ? LectorSensores.ErrorEntrada
                    : $"Este equipo está leyendo los sensores. Los que avisan solos mandan sus datos a http://{IpLocal()}:{(LectorSensores.PuertoEntrada > 0 ? LectorSensores.PuertoEntrada : 8765)}/sensor/CÓDIGO?valor=12,5")
                : "Este equipo no está leyendo los sensores. Actívalo en UN computador de la planta (el que queda siempre encendido): ese equipo conversa con los sensores y los demás ven lo que provocan.";
        }

        /// <summary>Al elegir un sensor, su ficha se abre con sus datos.</summary>
        public void AbrirFicha(SensorRow r) => Ficha.Abrir(r.S, 0);

        public void ElegirResumen(NumeroPlantaRow r)
        {
            FiltroResumen = FiltroResumen == r.Destino ? "" : r.Destino;
        }

        // ── Carga de las tarjetas ───────────────────────────────────────

        [RelayCommand]
        private void Cargar()
        {
            var ahora = DateTime.Now;
            try
            {
                var todos = Lista(soloActivos: false);
                var filas = new List<SensorRow>();
                foreach (var s in todos)
                {
                    var e = EstadoDe(s.Id);
                    var curva = Lecturas(s.Id, 60).Select(x => x.Item2).ToList();
                    double piezas = s.Senal == "CONTADOR" && s.CentroId is long cid
                        ? PiezasContadas(cid, ahora.Date, ahora.Date.AddDays(1))
                        : 0;
                    filas.Add(new SensorRow
                    {
                        S = s,
                        E = e,
                        Historia = curva,
                        PiezasHoy = piezas,
                        Ahora = ahora,
                    });
                }

                Sensores.Clear();
                var elegidos = FiltroResumen switch
                {
                    "conectados" => filas.Where(f => f.E != null && !f.SinSenal && f.E.Conexion != "ERROR"),
                    "fuera" => filas.Where(f => f.Fuera),
                    "detenidas" => filas.Where(f => f.Detenida),
                    "piezas" => filas.Where(f => f.S.Senal == "CONTADOR"),
                    _ => filas
                };
                // Primero los que piden atención, luego el resto por su nombre.
                foreach (var f in elegidos.OrderBy(f => f.Tono == Paleta.Rojo ? 0 : f.Tono == Paleta.Gris ? 2 : 1)
                                          .ThenBy(f => f.Nombre))
                    Sensores.Add(f);
                OnPropertyChanged(nameof(SinSensores));

                // ── Franja de hoy ──
                Resumen.Clear();

                int hablando = filas.Count(f => f.E != null && !f.SinSenal && f.E.Conexion != "ERROR");
                int activos = filas.Count(f => f.S.Activo);

                void R(string v, string t, string icono, IBrush col, IBrush fondo, string filtro)
                    => Resumen.Add(new NumeroPlantaRow
                    {
                        Valor = v,
                        Texto = t,
                        IconoKey = icono,
                        Color = col,
                        Fondo = fondo,
                        Destino = filtro,
                        Elegido = FiltroResumen == filtro,
                    });

                R($"{hablando} de {activos}", "sensores conectados", "IconUsoDatos",
                    Paleta.Azul, Paleta.FondoAzul, "conectados");

                int fuera = filas.Count(f => f.Fuera);
                R(fuera.ToString(), "fuera de su rango", "IconAlerta",
                    fuera > 0 ? Paleta.Rojo : Paleta.Verde, fuera > 0 ? Paleta.FondoRojo : Paleta.FondoVerde, "fuera");

                int detenidas = filas.Count(f => f.Detenida);
                R(detenidas.ToString(), detenidas == 1 ? "máquina detenida" : "máquinas detenidas", "IconReloj",
                    detenidas > 0 ? Paleta.Rojo : Paleta.Verde, detenidas > 0 ? Paleta.FondoRojo : Paleta.FondoVerde, "detenidas");

                double piezasHoy = filas.Where(f => f.S.Senal == "CONTADOR").Sum(f => f.PiezasHoy);
                R(piezasHoy.ToString("#,##0", Cl), "piezas contadas hoy", "IconProduccion",
                    Paleta.Verde, Paleta.FondoVerde, "piezas");

                ActualizarLector();
            }
            catch (Exception ex)
            {
                Aviso("No se pudieron leer los sensores: " + ex.Message, true);
                Bitacora.Escribir("Sensores", ex);
            }
        }

        // ── Alta / edición ──────────────────────────────────────────────

        private void CargarCombos()
        {
            using var cn = Db.Open();
            Centros = new List<ComboItem> { Ninguno }.Concat(
                Db.Query(cn, "SELECT id, nombre FROM fabrica_centros WHERE activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY nombre")
                  .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""))).ToList();

            Puntos = new List<ComboItem> { Ninguno }.Concat(
                CalidadService.Puntos(cn, null, true)
                    .Where(p => p.EsMedida)
                    .OrderBy(p => p.Nombre)
                    .Select(p => new ComboItem(p.Id, $"{p.Nombre} · {p.Etapa} ({p.RangoTxt})"))).ToList();

            Medidores = new List<ComboItem> { Ninguno }.Concat(
                EnergiaSeguridadService.Medidores(true)
                    .Select(m => new ComboItem(m.Id, m.Nombre))).ToList();

            OnPropertyChanged(nameof(Centros));
            OnPropertyChanged(nameof(Puntos));
            OnPropertyChanged(nameof(Medidores));
        }

        // Indicadores del asistente: qué paso se ve y qué botones se muestran.
        public bool EsPaso1 => Paso == 1;
        public bool EsPaso2 => Paso == 2;
        public bool EsPaso3 => Paso == 3;
        public bool EsPaso4 => Paso == 4;
        public bool PuedeVolver => Paso > 1;
        public bool EsUltimoPaso => Paso == 4;
        public bool NoEsUltimoPaso => Paso < 4;

        public string AyudaDireccion => SensoresService.Protocolos
            .FirstOrDefault(p => p.code == Protocolo?.Clave).dir ?? "";
        public string AyudaDetalle => SensoresService.Protocolos
            .FirstOrDefault(p => p.code == Protocolo?.Clave).det ?? "";
        public bool PideDireccion => AyudaDireccion.Length > 0;
        public bool PideDetalle => AyudaDetalle.Length > 0;
        public bool EsEntrada => Protocolo?.Clave == "HTTP_ENTRADA";
        public bool SePregunta => Protocolo?.Clave is "SIMULADO" or "HTTP_CONSULTA" or "MODBUS_TCP";

        /// <summary>La dirección que hay que poner en el sensor para que avise
        ///  solo.</summary>
        public string DireccionEntrada
            => $"http://{IpLocal()}:{(LectorSensores.PuertoEntrada > 0 ? LectorSensores.PuertoEntrada : int.TryParse(Prefs.GetTexto("sensores_puerto"), out var p) && p > 0 ? p : 8765)}/sensor/{(Codigo.Length > 0 ? Codigo.ToUpperInvariant() : "CÓDIGO")}?valor=12,5";

        public bool EsMedida => Senal?.Clave == "MEDIDA";
        public bool EsMaquina => Senal?.Clave is "ESTADO" or "CONTADOR";
        public bool EsContador => Senal?.Clave == "CONTADOR";
        public bool EsEnergia => Senal?.Clave == "ENERGIA";

        public void ElegirSenal(OpcionSensor o) { Senal = o; if (Paso == 1) Paso = 2; }
        public void ElegirProtocolo(OpcionSensor o) => Protocolo = o;

        [RelayCommand]
        private void Nuevo()
        {
            if (!PuedeEditar) { Aviso("Conectar sensores pide el permiso «Configurar etapas y operarios».", true); return; }
            CargarCombos();
            _editando = null;
            TituloModal = "Conectar un sensor";
            EsEdicion = false;
            Senal = null;
            Protocolo = Protocolos[0];
            Direccion = Detalle = Unidad = Nombre = Codigo = Prueba = "";
            MaximoTxt = MinimoTxt = "";
            CadaSegTxt = "10"; FactorTxt = "1"; DesplazamientoTxt = "0";
            ParadaMinTxt = "3"; InspeccionCadaTxt = "30";
            ParadaSiQuieto = false; Activo = true;
            Centro = Ninguno; Punto = Ninguno; Medidor = Ninguno;
            Paso = 1;
            ModalAbierto = true;
        }

        /// <summary>Editar arranca en el paso de la conexión: lo que mide ya
        ///  está elegido.</summary>
        public void Editar(SensorRow r)
        {
            if (!PuedeEditar) { Aviso("Editar sensores pide el permiso «Configurar etapas y operarios».", true); return; }
            CargarCombos();
            var s = r.S;
            _editando = s.Id;
            TituloModal = "Sensor " + s.Codigo;
            EsEdicion = true;
            Senal = Senales.FirstOrDefault(o => o.Clave == s.Senal);
            Protocolo = Protocolos.FirstOrDefault(o => o.Clave == s.Protocolo);
            Direccion = s.Direccion;
            Detalle = s.Detalle;
            Unidad = s.Unidad;
            Codigo = s.Codigo;
            Nombre = s.Nombre;
            Activo = s.Activo;
            Prueba = "";
            CadaSegTxt = s.CadaSeg.ToString(Cl);
            FactorTxt = s.Factor.ToString("0.######", Cl);
            DesplazamientoTxt = s.Desplazamiento.ToString("0.######", Cl);
            MinimoTxt = s.Minimo?.ToString("0.####", Cl) ?? "";
            MaximoTxt = s.Maximo?.ToString("0.####", Cl) ?? "";
            ParadaMinTxt = s.ParadaMin.ToString("0.#", Cl);
            ParadaSiQuieto = s.ParadaSiQuieto;
            InspeccionCadaTxt = s.InspeccionCadaMin.ToString(Cl);
            Centro = Centros.FirstOrDefault(c => c.Id == s.CentroId) ?? Ninguno;
            Punto = Puntos.FirstOrDefault(c => c.Id == s.PuntoId) ?? Ninguno;
            Medidor = Medidores.FirstOrDefault(c => c.Id == s.MedidorId) ?? Ninguno;
            Paso = 2;
            ModalAbierto = true;
        }

        [RelayCommand]
        private void Cerrar() { ModalAbierto = false; Error = ""; }

        [RelayCommand]
        private void Volver() { if (Paso > 1) Paso--; }

        [RelayCommand]
        private void Siguiente()
        {
            Error = "";
            if (Paso == 1 && Senal == null)
            { Error = "Elige qué mide el sensor."; return; }

            if (Paso == 2)
            {
                if (Protocolo == null) { Error = "Elige cómo se conecta."; return; }
                if (PideDireccion && Direccion.Trim().Length < 3)
                { Error = "Falta: " + AyudaDireccion; return; }
            }

            if (Paso == 3)
            {
                if (EsMaquina && (Centro == null || Centro.Id <= 0))
                { Error = "Elige la máquina o puesto: ahí quedan sus paradas y piezas."; return; }
                if (EsEnergia && (Medidor == null || Medidor.Id <= 0))
                { Error = "Elige el medidor (o créalo en Energía y seguridad)."; return; }
            }

            if (Paso == 3 && Nombre.Trim().Length == 0)
            {
                Nombre = Senal?.Clave switch
                {
                    "CONTADOR" => "Contador de " + (Centro?.Nombre ?? ""),
                    "ESTADO" => "Marcha de " + (Centro?.Nombre ?? ""),
                    "ENERGIA" => "Energía de " + (Medidor?.Nombre ?? ""),
                    _ => Punto != null && Punto.Id > 0 ? Punto.Nombre.Split(" · ")[0] : "Medida"
                };
            }
            if (Paso == 3 && Codigo.Trim().Length == 0)
            {
                var txt = new string((Nombre.ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD)
                    .Where(ch => (char.IsLetterOrDigit(ch) && ch < 128) || ch == ' ')).ToArray()).Trim();
                while (txt.Contains("  ")) txt = txt.Replace("  ", " ");
                txt = txt.Replace(' ', '-');
                Codigo = txt.Length > 18 ? txt[..18].TrimEnd('-') : txt;
            }

            if (Paso < 4) Paso++;
        }

        /// <summary>Arma el sensor con lo escrito en el asistente. Un número
        ///  vacío o mal escrito toma su valor por defecto (en el rango, queda
        ///  sin límite).</summary>
        private Sensor? Armar(out string? error)
        {
            error = null;
            if (Senal == null || Protocolo == null) { error = "Falta elegir qué mide y cómo se conecta."; return null; }
            double Lee(string t, double def) => InvComun.LeerNumero(t, out var d) ? d : def;
            double? LeeOpt(string t) => t.Trim().Length == 0 ? null : InvComun.LeerNumero(t, out var d) ? d : null;

            return new Sensor(
                _editando ?? 0,
                Codigo.Trim().ToUpperInvariant(),
                Nombre.Trim(),
                Senal.Clave,
                Protocolo.Clave,
                Direccion.Trim(),
                Detalle.Trim(),
                (int)Lee(CadaSegTxt, 10),
                Lee(FactorTxt, 1),
                Lee(DesplazamientoTxt, 0),
                Unidad.Trim(),
                Centro is { Id: > 0 } c ? c.Id : null,
                "",
                Punto is { Id: > 0 } p ? p.Id : null,
                "",
                Medidor is { Id: > 0 } me ? me.Id : null,
                "",
                LeeOpt(MinimoTxt),
                LeeOpt(MaximoTxt),
                Lee(ParadaMinTxt, 3),
                ParadaSiQuieto,
                (int)Lee(InspeccionCadaTxt, 30),
                Activo);
        }

        /// <summary>Probar antes de guardar: a los sensores a los que se les
        ///  pregunta se les lee una vez; para los demás se explica cómo llegará
        ///  su dato.</summary>
        [RelayCommand]
        private async Task Probar()
        {
            var s = Armar(out var error);
            if (s == null) { Prueba = error ?? ""; PruebaOk = false; return; }

            if (!SePregunta)
            {
                PruebaOk = true;
                Prueba = Protocolo?.Clave == "HTTP_ENTRADA"
                    ? "Este sensor avisa solo. Configúralo para que mande el dato a " +
                      DireccionEntrada + (LectorSensores.Corriendo
                          ? ""
                          : " (y activa «Este equipo lee los sensores»).")
                    : Protocolo?.Clave == "MQTT"
                        ? "Gescom se suscribe al tópico al guardar. Apenas el sensor publique, su valor aparece en la tarjeta."
                        : "Gescom abre el puerto al guardar y toma el número de cada línea que mande el equipo.";
                return;
            }

            Probando = true;
            Prueba = "Probando…";
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var crudo = await LectorSensores.LeerUnaVez(s, cts.Token);
                var valor = s.Escalar(crudo);
                PruebaOk = true;
                Prueba = ("¡Conectado! El sensor dice " + valor.ToString("#,##0.####", Cl) + " " + s.Unidad).TrimEnd()
                       + (Math.Abs(s.Factor - 1) > 1e-9 || s.Desplazamiento != 0
                          ? " (en crudo " + crudo.ToString("#,##0.####", Cl) + ")."
                          : ".");
            }
            catch (Exception ex)
            {
                PruebaOk = false;
                Prueba = "No se pudo leer: " + LectorSensores.Explicar(ex);
            }
            finally
            {
                Probando = false;
            }
        }

        [RelayCommand]
        private void Guardar()
        {
            var s = Armar(out var error);
            if (s == null) { Error = error ?? ""; return; }
            var (ok, msg) = SensoresService.Guardar(
                _editando, s.Codigo, s.Nombre, s.Senal, s.Protocolo, s.Direccion, s.Detalle,
                s.CadaSeg, s.Factor, s.Desplazamiento, s.Unidad,
                s.CentroId, s.PuntoId, s.MedidorId,
                s.Minimo, s.Maximo, s.ParadaMin, s.ParadaSiQuieto, s.InspeccionCadaMin, s.Activo);
            if (msg != null) { Error = msg; return; }
            ModalAbierto = false;
            Aviso($"Sensor «{s.Nombre}» guardado." +
                  (EsteEquipoLee ? " En unos segundos llega su primer dato." : " Para que lea, activa «Este equipo lee los sensores» en el computador de la planta."), false);
            if (EsteEquipoLee && !LectorSensores.Corriendo) LectorSensores.Arrancar();
            Cargar();
        }

        [RelayCommand]
        private void Eliminar()
        {
            if (_editando is not long id) return;
            SensoresService.Eliminar(id);
            ModalAbierto = false;
            Aviso("Sensor quitado. Lo que ya provocó (paradas, controles, lecturas) se conserva.", false);
            Cargar();
        }

        partial void OnEsteEquipoLeeChanged(bool value)
        {
            try { Prefs.SetTexto("sensores_lector", value ? "1" : "0"); }
            catch (Exception ex) { Bitacora.Escribir("Sensores: lector", ex); }
            if (value) LectorSensores.Arrancar(); else LectorSensores.Detener();
            ActualizarLector();
        }

        partial void OnFiltroResumenChanged(string value) => Cargar();

        partial void OnPasoChanged(int value)
        {
            foreach (var p in new[] { nameof(EsPaso1), nameof(EsPaso2), nameof(EsPaso3), nameof(EsPaso4),
                nameof(PuedeVolver), nameof(EsUltimoPaso), nameof(NoEsUltimoPaso) }) OnPropertyChanged(p);
            Error = "";
        }
        partial void OnSenalChanged(OpcionSensor? value)
        {
            foreach (var o in Senales) o.Elegida = ReferenceEquals(o, value);
            foreach (var p in new[] { nameof(EsMedida), nameof(EsMaquina), nameof(EsContador), nameof(EsEnergia) }) OnPropertyChanged(p);
        }
        partial void OnProtocoloChanged(OpcionSensor? value)
        {
            foreach (var o in Protocolos) o.Elegida = ReferenceEquals(o, value);
            foreach (var p in new[] { nameof(AyudaDireccion), nameof(AyudaDetalle), nameof(PideDireccion), nameof(PideDetalle),
                nameof(EsEntrada), nameof(SePregunta), nameof(DireccionEntrada) }) OnPropertyChanged(p);
            Prueba = "";
        }
        partial void OnCodigoChanged(string value) => OnPropertyChanged(nameof(DireccionEntrada));
    }
}
