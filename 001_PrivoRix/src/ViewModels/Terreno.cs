using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Lo que comparten el pedido de fotos y los retratos: traer la foto del
/// disco, dejarla lista para mandar, abrirla, y mostrarla. Ninguna de las
/// cuatro pantallas de terreno ni la de trabajadores vuelve a hacer esto por
/// su cuenta.
/// <para>Como <see cref="InvComun"/> y <see cref="CompComun"/>: el recorte y
/// la comprensión son los mismos en todas partes — achicar a tope a lo que
/// se mira en pantalla — y justo por eso no se pegan, se llaman.</para>
/// </summary>
public static class TerrenoComun
{
    /// <summary>
    /// La foto tal como va al equipo: el lado mayor a 1600 px cuando es más
    /// grande, y con un tope de 450 KB. Una sola forma para todas las fotos
    /// del encargado, así pesan parejo y no hay una que se mande al cliente
    /// en catorce megas por error. 1600 es de sobra para el PDF: una foto
    /// entra en una hoja y cabe el zoom; el retrato sigue siendo un caso
    /// aparte a 400.
    /// </summary>
    public static byte[]? PrepararFoto(string ruta)
    {
        try
        {
            // 1600 is the cap on the longer side and 460800 is 450 × 1024 bytes, the 450 KB cap. A
            // null from the compressor passes through as null.
            return Imagenes.ComprimirGrande(ruta, 1600, 460800)?.bytes;
        }
        catch { return null; } // mejor guardar la observación sin la foto que perderlo todo
    }

    /// <summary>
    /// Abre la foto con lo que el sistema tenga para verla: vuelca los bytes a
    /// la carpeta temporal y lo manda a la app que asocie los .jpg. Así le
    /// sirve el visor, el navegador o el correo, y no hay que pelear con un
    /// programa propio adentro de una ventana de gestión.
    /// <para>La ruta varía con el número, y no se reusa: son unos pocos kilobytes y un
    /// archivo cerrado es lo único que el visor de Windows se atreve a mostrar — uno recién
    /// vuelto a escribir lo rechaza con "ya está usándolo otro proceso", que a quien revisa
    /// no le dice nada.</para>
    /// </summary>
    public static void VerFoto(byte[]? bytes, string nombre)
    {
        // With nothing to write, no empty temp file is created and no viewer is opened.
        if (bytes is null || bytes.Length == 0) return;
        // A fresh path on each call means the viewer never gets a file that was just rewritten
        // while it may still have it open.
        var destino = Carpetas.RutaLibre(nombre, ".jpg");
        System.IO.File.WriteAllBytes(destino, bytes);
        Plataforma.AbrirEnSistema(destino);
    }

    /// <summary>
    /// La foto guardada como pintable.
    /// </summary>
    public static Bitmap? Imagen(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        // The catch turns a corrupt or unreadable photo into null, so one bad row does not break
        // the list.
        try { using var se = new System.IO.MemoryStream(bytes); return new Bitmap(se); }
        catch { return null; } // una foto corrupta no debería dejar la lista en blanco
    }

    /// <summary>171 · Prepara la del retrato: una miniatura, no la foto en
    /// tamaño completo. Es chica a propósito — se muestra en un círculo y
    /// vuela con cada fila de la lista —, lado mayor 400, 60 KB como mucho,
    /// así con cuarenta retratos todavía no se gasta ni un megabyte
    /// más que unos pocos.</summary>
    public static byte[]? PrepararRetrato(string ruta)
    {
        // 61440 is 60 × 1024 bytes, the 60 KB cap. The longer side is capped at 400 px. Any
        // failure gives null, so the caller keeps working without a portrait.
        try { return Imagenes.ComprimirGrande(ruta, 400, 61440)?.bytes; }
        catch { return null; }
    }

    /// <summary>Las iniciales que se muestran cuando no hay retrato.</summary>
    public static string Iniciales(string? nombre) =>
        string.Concat((nombre ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// Horas legibles: "08.0 h" y, afuera de jornada, "—" — no nos consta, y
    /// un cero pelado se leería como que ni llegó, cuando es lo contrario.
    /// </summary>
    public static string Horas(double h) =>
        h > 0 ? h.ToString("0.0#", InvComun.Cl) + " h" : "—";

    /// <summary>181 · Lo que le queda parejo a una columna de cifras: "3.240.000".</summary>
    public static string Pesos(double v) => "$" + InvComun.N0(v);

    /// <summary>
    /// La miniatura real de un retrato: el mismo dibujo que la ficha del
    /// trabajador y que el encabezado de las planillas, a 160 px de ancho.
    /// </summary>
    public static Bitmap? Miniatura(byte[]? bytes)
    {
        // Null and empty arrays both give null here. Only a non-empty array reaches the decoder.
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            using var se = new System.IO.MemoryStream(bytes);
            // 160 px de lado: al doble del círculo, para que no se vea
            // granulado en las pantallas de alta densidad.
            return Bitmap.DecodeToWidth(se, 160, BitmapInterpolationMode.HighQuality);
        }
        catch { return null; }
    }

    /// <summary>180 · Las cantidades se leen con miles.</summary>
    public static string Cant(double v) => v.ToString("#,##0.##", InvComun.Cl);

    /// <summary>
    /// 197 · Las listas que más se arman son dos — la obra y el trabajador —:
    /// se arman acá para que todas las pantallas digan lo mismo. Empiezan con
    /// la opción vacía, que es 0 y el texto que se pase ("— sin obra —" /
    /// "— sin trabajador —").
    /// </summary>
    public static List<ComboItem> ComboObras(bool soloVigentes, string vacio)
    {
        // The empty option uses id 0, so 0 means "nothing chosen" and a real site id of 0 could
        // not be told apart from it.
        var l = new List<ComboItem> { new(0, vacio) };
        l.AddRange(TerrenoService.Obras(soloVigentes).Select(o => new ComboItem(o.Id, o.Rotulo)));
        return l;
    }

    /// <summary>
    /// Same shape as ComboObras: the empty option first with id 0, then the workers the service
    /// returns.
    /// </summary>
    public static List<ComboItem> ComboTrabajadores(bool soloActivos, string vacio = "")
    {
        var l = new List<ComboItem> { new(0, vacio) };
        l.AddRange(TerrenoService.Trabajadores(soloActivos).Select(t => new ComboItem(t.Id, t.Nombre)));
        return l;
    }
}

/// <summary>
/// EnObraRow — la gente con jornada abierta ahora mismo, con cuánto lleva.
/// </summary>
public class EnObraRow
{
    public required TerrenoService.Jornada J { get; init; }
    public string Trabajador => J.Trabajador;
    public string Cargo => J.Cargo;
    public string Obra => J.Obra;
    public string Llego => J.Entrada.ToString("HH:mm");
    /// <summary>
    /// The clamp keeps an entry time later than the local clock from showing negative hours. Such a
    /// row shows "—" through Horas.
    /// </summary>
    public string Lleva => TerrenoComun.Horas(Math.Max((DateTime.Now - J.Entrada).TotalHours, 0));
}

/// <summary>
/// JornadaRow — la jornada.
/// </summary>
public class JornadaRow
{
    public required TerrenoService.Jornada J { get; init; }
    /// <summary>181 · Sin permiso de costos la columna queda vacía. Las columnas no se
    /// pueden esconder (el roster no da dos plantillas por pantalla).</summary>
    public bool VerCostos { get; init; }
    public DateTime Fecha => J.Entrada.Date;
    public string FechaTxt => J.Entrada.ToString("dd-MM-yyyy");
    public string Trabajador => J.Trabajador;
    public string Cargo => J.Cargo;
    public string Obra => J.Obra;
    public string EntradaTxt => J.Entrada.ToString("HH:mm");
    public string SalidaTxt => J.Salida?.ToString("HH:mm") ?? "—";
    /// <summary>176 · La colación de la jornada.</summary>
    public double Colacion => J.Colacion;
    /// <summary>
    /// Colacion is stored in hours: 0.5 becomes 30 minutes and shows as "30 min". With no break
    /// recorded, a break in progress still says so.
    /// </summary>
    public string ColacionTxt => J.Colacion > 0 ? TimeSpan.FromHours(J.Colacion).TotalMinutes.ToString("0") + " min"
                               : J.EnColacion ? "en colación" : "—";
    public double Horas => J.Horas;
    public string HorasTxt => TerrenoComun.Horas(J.Horas);
    // 132 · Las horas extra tienen su columna, aparte de las horas normales:
    // se pagan aparte. Sin extra se ve "—", no un cero.
    public double HorasExtra => J.HorasExtra;
    public string HorasExtraTxt => J.HorasExtra > 0 ? TerrenoComun.Horas(J.HorasExtra) : "—";
    public double Costo => J.Costo;
    // 131 · $ 0 en todas las filas no es un dato, es ruido. Sin permiso se deja
    // vacío, y el costo de la jornada que sigue abierta es "—".
    public string CostoTxt => !VerCostos ? "" : J.Abierta ? "—" : TerrenoComun.Pesos(J.Costo);

    /// <summary>
    /// An open shift shows "SIN SALIDA" even if it was entered by hand. Only closed shifts can show
    /// "A MANO".
    /// </summary>
    public string Estado => J.Abierta ? "SIN SALIDA" : J.AMano ? "A MANO" : "COMPLETA";
    // 128 · Una jornada anotada a mano tiene su color aparte — ni la de abierta
    // ni la del cierre normal — para que se vea cuáles son.
    public IBrush EstadoFg => J.Abierta ? Paleta.Ambar : J.AMano ? Paleta.Azul : Paleta.Verde;
    /// <summary>
    /// Follows the same order as EstadoFg, so the background always matches the text colour.
    /// </summary>
    public IBrush EstadoBg => J.Abierta ? Paleta.FondoAmbar : J.AMano ? Paleta.FondoAzul : Paleta.FondoVerde;
}

/// <summary>
/// MarcacionRow — el registro crudo: cada marca, con su foto y su distancia.
/// </summary>
public class MarcacionRow
{
    public required TerrenoService.Marcacion M { get; init; }
    /// <summary>183 · La de una anotada es editable, la del que marca por su cuenta no.</summary>
    public bool PuedeEditar { get; init; }

    public DateTime Momento => M.Momento;
    public string MomentoTxt => M.Momento.ToString("dd-MM-yyyy HH:mm");
    public string Trabajador => M.Trabajador;
    public string Obra => M.Obra;
    public string Tipo => TerrenoService.NombreMarcacion(M.Tipo).ToUpperInvariant();
    // 169 · Entrada en verde, salida en azul, lo demás en ámbar.
    public IBrush TipoFg => M.Tipo == "ENTRADA" ? Paleta.Verde : M.Tipo == "SALIDA" ? Paleta.Azul : Paleta.Ambar;
    public IBrush TipoBg => M.Tipo == "ENTRADA" ? Paleta.FondoVerde : M.Tipo == "SALIDA" ? Paleta.FondoAzul : Paleta.FondoAmbar;
    /// <summary>
    /// -1 stands for no distance, so those rows sort before any measured one.
    /// </summary>
    public double Distancia => M.DistanciaM ?? -1;
    public string DistanciaTxt => M.DistanciaM is { } d ? InvComun.N0(d) + " m" : "—";
    /// <summary>
    /// Only "OFICINA" counts as entered by hand. Every other origin is shown as the phone.
    /// </summary>
    public string Origen => M.Origen == "OFICINA" ? "Anotada a mano" : "Teléfono";
    public string Nota => M.Nota;
    /// <summary>157 · Para que se vea cuál marca tiene foto detrás.</summary>
    public bool ConFoto => M.ConFoto;
}

/// <summary>
/// CasilleroRow — el casillero de la torre, con su estado y la foto.
/// </summary>
public class CasilleroRow
{
    public required TerrenoService.Casillero C { get; init; }
    /// <summary>184 · Se pasa decidido, para que la fila no adivine el rol.</summary>
    public bool PuedeEditar { get; init; }
    /// <summary>"Dar visado" = Revisar_Casillero: el mismo que
    /// ya ve la pestaña, para que el botón no se le apague mientras mira.</summary>
    public bool PuedeVisar { get; init; }

    public string Grupo => C.Grupo;
    public string Item => C.Item;
    /// <summary>126 · Sin rótulo dice "—", no vacío: una celda en blanco se lee
    /// como que se quedó cargando.</summary>
    public string Torre => C.Torre.Length > 0 ? C.Torre : "—";
    /// <summary>182 · El orden de Creador_Casillero: torre, piso, grupo.</summary>
    public int Piso => C.Piso;
    /// <summary>Como el resto de la columna: un «—» dice que nadie lo llenó,
    /// no que tenga piso cero.</summary>
    public string PisoTxt => C.Piso > 0 ? C.Piso.ToString() : "—";
    /// <summary>162 · Se precarga al armar la lista, para que al revisar o al
    /// armar la planilla las miniaturas ya estén y no se pidan a la base una
    /// por una. Puede ser null y queda el «—».</summary>
    public Bitmap? Miniatura { get; set; }
    public bool TieneMiniatura => Miniatura is not null;
    /// <summary>176 · Sin lugar hay uno solo en el ítem, y se dice así en vez de
    /// un «—» pelado sin explicar.</summary>
    public string Lugar => C.Lugar.Length > 0 ? C.Lugar : "Una vez";

    /// <summary>
    /// Visado is checked before Hecho, so a signed-off cell reads "VISADO" whatever Hecho holds.
    /// </summary>
    public string Estado => C.Visado ? "VISADO" : C.Hecho ? "TERMINADO" : "PENDIENTE";
    public IBrush EstadoFg => C.Visado ? Paleta.Verde : C.Hecho ? Paleta.Azul : Paleta.Gris;
    public IBrush EstadoBg => C.Visado ? Paleta.FondoVerde : C.Hecho ? Paleta.FondoAzul : Paleta.FondoGris;
    public string FechaTxt => C.Fecha?.ToString("dd-MM-yyyy") ?? "";
    /// <summary>127 · Cuando hay cuadrilla asignada, sale la cuadrilla y quién marcó;
    /// si no, solo el nombre del que tocó el casillero.</summary>
    public string Trabajador => C.Cuadrilla.Length > 0 ? C.Cuadrilla + " · marcó " + C.Trabajador : C.Trabajador;
    public string Observacion => C.Observacion;
    public bool ConFoto => C.ConFoto;

    // Qué se ofrece en la tabla: botones que no sirven se apagan, no se esconden —
    // así se ve qué hay para hacer y qué ya no.
    public bool PuedeMarcar => PuedeEditar && !C.Hecho;
    public bool PuedeDarVisto => PuedeVisar && C.Hecho && !C.Visado;
    /// <summary>
    /// Removing a sign-off depends only on PuedeVisar and Visado, not on Hecho.
    /// </summary>
    public bool PuedeQuitarVisto => PuedeVisar && C.Visado;
    /// <summary>Volver de HECHO a pendiente está disponible para el que corregía, pero no
    /// una vez que ya tiene visado.</summary>
    public bool PuedeDeshacer => PuedeEditar && C.Hecho && !C.Visado;
}

/// <summary>
/// InconvenienteRow — el inconveniente, abierto o resuelto, con su foto.
/// </summary>
public class InconvenienteRow
{
    /// <summary>163 · La miniatura ya lista, igual que en el casillero: se arma
    /// al revisar y no se vuelve a pedir a la base fila a fila.</summary>
    public Bitmap? Miniatura { get; set; }
    public bool TieneMiniatura => Miniatura is not null;

    public required TerrenoService.Inconveniente I { get; init; }
    /// <summary>185 · Resolver y reabrir se pasan decididas acá igual que en el
    /// casillero — no las pregunta de nuevo la fila.</summary>
    public bool PuedeEditar { get; init; }

    public DateTime Fecha => I.Fecha;
    public string FechaTxt => I.Fecha.ToString("dd-MM-yyyy");
    public string Obra => I.Obra;
    // 171 · El lugar y el ítem tienen su columna, no van peleados en la de
    // descripción.
    public string Lugar => I.Lugar.Length > 0 ? I.Lugar : "—";
    public string Item => I.Item.Length > 0 ? I.Item : "—";
    public string Descripcion => I.Descripcion;
    public string Trabajador => I.Trabajador;
    /// <summary>
    /// Abierto alone picks the state. There is no third value, so every issue is either "ABIERTO"
    /// or "RESUELTO".
    /// </summary>
    public string Estado => I.Abierto ? "ABIERTO" : "RESUELTO";
    public IBrush EstadoFg => I.Abierto ? Paleta.Rojo : Paleta.Verde;
    public IBrush EstadoBg => I.Abierto ? Paleta.FondoRojo : Paleta.FondoVerde;
    public string Solucion => I.Solucion;
    public string ResueltoTxt => I.ResueltoEn?.ToString("dd-MM-yyyy") ?? "";
    public bool ConFoto => I.ConFoto;

    /// <summary>143 · Solo lo que se puede tocar: resolver el abierto y reabrir
    /// el resuelto.</summary>
    public bool PuedeResolver => PuedeEditar && I.Abierto;
    /// <summary>
    /// Resolve and reopen are mutually exclusive: for any issue, at most one is enabled, and
    /// neither without PuedeEditar.
    /// </summary>
    public bool PuedeReabrir => PuedeEditar && !I.Abierto;
}
