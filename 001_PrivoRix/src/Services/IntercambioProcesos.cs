/*
 * Turns a production path into a standard BPMN 2.0 file or a draw.io drawing, and reads either
 * kind of file back into an editable draft. A path's ordered steps, each step's machine, times,
 * tasks and quality controls all travel in the file. Export starts from Datos, which loads one
 * path, and both writers serialize through Escribir. Import runs Leer, which picks LeerBpmn or
 * LeerDrawio by root element; both turn the file into Nodo and Arista lists for Ordenar, which
 * walks the arrows, drops shapes a path cannot hold and fills a Borrador with steps, warnings and
 * unused items. Nothing is stored until Aplicar creates the path from the reviewed draft, and step
 * data rides as JSON in an extension block or gescom_* attributes so an exported file comes back
 * whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Intercambio de procesos con los flujogramas que usan las empresas.
/// Sale un camino de Gescom a un .bpmn estándar (BPMN 2.0: draw.io, Bizagi, Camunda…) o a un
/// dibujo draw.io (.drawio), y entra cualquiera de esos archivos como un borrador de camino nuevo
/// que el técnico revisa antes de crearlo.
///
/// Regla: lo que en Gescom NO se modela se AVISA, nunca se pierde en silencio (otros procesos,
/// mensajes entre áreas, esperas con reloj, eventos…).
/// </summary>
public static partial class IntercambioProcesos
{
    /// <summary>
    /// BPMN 2.0 model namespace: every process element is created in it, and Leer treats a file as
    /// BPMN only when its definitions root is in this namespace.
    /// </summary>
    private static readonly XNamespace B = "http://www.omg.org/spec/BPMN/20100524/MODEL";
    /// <summary>
    /// Diagram interchange namespace for BPMNDiagram, BPMNPlane, BPMNShape and BPMNEdge, the
    /// drawing half of the file.
    /// </summary>
    private static readonly XNamespace Bdi = "http://www.omg.org/spec/BPMN/20100524/DI";
    /// <summary>
    /// Holds the Bounds element that gives each shape its x, y, width and height.
    /// </summary>
    private static readonly XNamespace Dc = "http://www.omg.org/spec/DD/20100524/DC";
    /// <summary>
    /// Holds the waypoint elements that trace each edge.
    /// </summary>
    private static readonly XNamespace Di = "http://www.omg.org/spec/DD/20100524/DI";
    /// <summary>
    /// Private extension namespace: the etapa block under extensionElements and the camino
    /// attribute on a draw.io model are written and read in it, so an exported file can be read
    /// back with its full step data.
    /// </summary>
    private static readonly XNamespace G = "https://evrera.cl/gescom/proceso";
    /// <summary>
    /// Same text as G as a plain string, used for the xmlns declaration, the targetNamespace and
    /// LeerBpmn's check of root attribute values.
    /// </summary>
    private const string NsGescom = "https://evrera.cl/gescom/proceso";

    /// <summary>Números con punto decimal, sea cual sea el idioma de la máquina.</summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Up to four decimals and no trailing zeros in invariant form: 2.5 gives "2.5", 3 gives "3"
    /// and 1.23456 gives "1.2346". DatosGescom parses these back with the same culture.
    /// </summary>
    private static string N(double v) => v.ToString("0.####", Inv);

    /// <summary>
    /// Local names that count as an activity on import; each becomes one step, and LeerBpmn picks
    /// the process that holds the most of them.
    /// </summary>
    private static readonly HashSet<string> TareasBpmn = new()
    {
        "task", "userTask", "manualTask", "serviceTask", "scriptTask", "sendTask",
        "receiveTask", "businessRuleTask", "callActivity", "subProcess", "transaction",
        "adHocSubProcess",
    };

    /// <summary>En qué carril (máquina) va cada etapa; las que no tienen máquina van en uno aparte.</summary>
    private static string CarrilDe(EditorProcesoService.Paso p) =>
        p.Centro?.Nombre ?? "Sin máquina asignada";

    /// <summary>
    /// Index of the lane for step k, clamped into range so the end event can ask for step Count -
    /// 1. With no steps it returns 0, which is the single lane ExportarBpmn adds for an empty path.
    /// </summary>
    private static int Carril(int k, ref DatosCamino d, List<string> carriles) =>
        d.Pasos.Count == 0 ? 0
            : carriles.IndexOf(CarrilDe(d.Pasos[Math.Clamp(k, 0, d.Pasos.Count - 1)]));

    /// <summary>
    /// Records a sequence flow to be emitted later, once every node exists; vuelta marks the repeat
    /// loop-back that the diagram routes underneath the shapes.
    /// </summary>
    private static string Flujo(string de, string a,
        ref int nf, List<(string, string, string, string, bool)> flujos,
        string nombre = "", bool vuelta = false)
    {
        // Ids come from the shared counter, so the first flow is Flujo_1, the next Flujo_2, and
        // they stay unique within one export.
        var id = $"Flujo_{++nf}";
        flujos.Add((id, de, a, nombre, vuelta));
        return id;
    }

    /// <summary>Dibuja un flujograma (BPMN 2.0, estándar): draw.io, Bizagi, Camunda lo abren.</summary>
    public static string ExportarBpmn(long perfilId)
    {
        // Throws InvalidOperationException when the path id no longer exists, so nothing is built
        // in that case.
        var d = Datos(perfilId);

        var proceso = new XElement(B + "process",
            new XAttribute("id", "Proceso_1"), new XAttribute("name", d.Nombre),
            new XAttribute("isExecutable", "false"));
        var plano = new XElement(Bdi + "BPMNPlane",
            new XAttribute("id", "Plano_1"), new XAttribute("bpmnElement", "Colaboracion_1"));
        // Same element as plano: every BPMNShape and BPMNEdge below is appended straight into the
        // plane.
        var dibujos = plano;

        // Un carril por máquina: donde hay que mirar, se ve de un vistazo. Si unas etapas no
        // tienen máquina, aparece un carril aparte para ellas (mejor avisar que inventar).
        var carriles = d.Pasos.Select(CarrilDe).Distinct().ToList();
        // Without steps there are no lane names, so one lane is added; otherwise ordenLanes[0]
        // would not exist for the start and end events.
        if (carriles.Count == 0) carriles.Add("Planta");

        const double altoCarril = 150;
        // Lanes stack downward 150 units apart starting at y = 60: lane 0 starts at 60, lane 2 at
        // 360.
        double YCarril(int i) => 60 + i * altoCarril;

        var laneSet = new XElement(B + "laneSet", new XAttribute("id", "Carriles_1"));
        // Lane ids follow the order in which machine names first appear in the steps, so Carril_1
        // is always the first step's machine.
        var ordenLanes = carriles.Select((c, i) => new XElement(B + "lane",
            new XAttribute("id", $"Carril_{i + 1}"), new XAttribute("name", c))).ToList();
        foreach (var l in ordenLanes) laneSet.Add(l);
        proceso.Add(laneSet);

        // Geometry goes through N so coordinates never carry a locale decimal comma.
        static XElement Bounds(double x, double y, double w, double h) =>
            new(Dc + "Bounds", new XAttribute("x", N(x)), new XAttribute("y", N(y)),
                new XAttribute("width", N(w)), new XAttribute("height", N(h)));

        // ---- Nodos (tareas) y flujos ----
        var flujos = new List<(string id, string de, string a, string nombre, bool vuelta)>();
        // Position and size of every shape, keyed by element id. It later feeds the BPMNShape list
        // and the endpoints of each edge, so every node and note has to be entered here.
        var pos = new Dictionary<string, (double x, double y, double w, double h)>();
        // Horizontal cursor: each element takes the current x and then pushes it right, so shapes
        // run left to right in path order across the lanes.
        double x = 160;
        // The start event goes in the lane of the first step.
        var carril = Carril(0, ref d, carriles);

        proceso.Add(new XElement(B + "startEvent",
            new XAttribute("id", "Inicio"), new XAttribute("name", "Orden de producción")));
        ordenLanes[carril].Add(new XElement(B + "flowNodeRef", "Inicio"));
        // Centered vertically in its lane: for lane 0 the top is 60 + 75 - 18 = 117, so the
        // 36-high circle has its middle at 135, the same middle as a task placed at 60 + 35 = 95
        // with height 80.
        pos["Inicio"] = (x, YCarril(carril) + altoCarril / 2 - 18, 36, 36);
        x += 90;

        var previo = "Inicio";
        var nf = 0;
        // Each step becomes task Etapa_k+1 in its machine's lane, followed by a gateway and a note
        // when the step has controls; previo carries the last element so the next flow starts from
        // it.
        for (int k = 0; k < d.Pasos.Count; k++)
        {
            var paso = d.Pasos[k];
            var id = $"Etapa_{k + 1}";
            // Each step can sit in a different lane from the one before, which is what makes the
            // forward edges bend.
            carril = Carril(k, ref d, carriles);

            var tarea = new XElement(B + "task",
                new XAttribute("id", id), new XAttribute("name", paso.Etapa.Nombre));

            // lo que aplica el técnico viaja completo en el XML: nada se pierde al abrir en otra empresa
            var doc = new List<string>();
            // Human-readable copy of the step for tools that ignore extensions; LeerBpmn reads it
            // back as label lines, and turns them into tasks only when the extension block is
            // missing or has no tasks.
            if (paso.Centro is not null)
                doc.Add("Máquina o puesto: " + paso.Centro.Nombre + (paso.Centro.EsExterno ? " (se hace afuera" + (paso.Centro.Proveedor.Length > 0 ? ", " + paso.Centro.Proveedor : "") + ")" : ""));
            if (paso.Etapa.MinEstandar > 0)
                doc.Add("Tiempo: " + N(paso.Etapa.MinEstandar) + " min por unidad" +
                        (paso.Etapa.MinPreparacion > 0 ? "; preparación " + N(paso.Etapa.MinPreparacion) + " min por orden" : ""));
            // Sub-tasks (those with a parent) get a deeper indent than top-level tasks, which
            // keeps the hierarchy visible in the text.
            foreach (var t in paso.Tareas) doc.Add((t.PadreId is null ? "- " : "   - ") + t.Nombre);
            if (doc.Count > 0) tarea.Add(new XElement(B + "documentation", string.Join("\n", doc)));

            // Machine-readable copy of the same step: minutes and preparation in invariant form,
            // and tasks and controls as JSON from TareasJson and ControlesJson, which DatosGescom
            // reads back.
            tarea.Add(new XElement(B + "extensionElements",
                new XElement(G + "etapa",
                    new XAttribute("maquina", paso.Centro?.Nombre ?? ""),
                    new XAttribute("externo", paso.Centro is { EsExterno: true } ? "true" : "false"),
                    new XAttribute("minutos", N(paso.Etapa.MinEstandar)),
                    new XAttribute("preparacion", N(paso.Etapa.MinPreparacion)),
                    new XAttribute("tareas", TareasJson(paso)),
                    new XAttribute("controles", ControlesJson(paso)))));

            proceso.Add(tarea);
            ordenLanes[carril].Add(new XElement(B + "flowNodeRef", id));
            pos[id] = (x, YCarril(carril) + 35, 110, 80);
            // Joins the previous element to this task; after a step with controls, previo is that
            // step's gateway, so the path continues out of the diamond.
            Flujo(previo, id, ref nf, flujos);
            x += 160;
            previo = id;

            if (paso.Controles.Count > 0)       // cada control es un rombo de decisión
            {
                // Gateway, note and association ids reuse the step number k + 1, which is how the
                // association edges are matched again at the end.
                var g = $"Control_{k + 1}";
                proceso.Add(new XElement(B + "exclusiveGateway",
                    new XAttribute("id", g), new XAttribute("name", "¿Pasa el control?")));
                ordenLanes[carril].Add(new XElement(B + "flowNodeRef", g));
                // Centered in the lane like the events: 60 + 75 - 25 = 110 for lane 0, giving a
                // 50-unit diamond whose middle is also at 135.
                pos[g] = (x, YCarril(carril) + altoCarril / 2 - 25, 50, 50);
                Flujo(previo, g, ref nf, flujos);
                // Loop-back flow from the gateway to the task it checks, labeled as the repeat
                // branch and flagged so its edge is drawn below the shapes.
                Flujo(g, id, ref nf, flujos, nombre: "No: se repite", vuelta: true);
                // Para QUÉ sirve el control no cabe en la rayita de «No»: se ve en el
                // dibujo, unido a la decisión con una raya punteada (estándar BPMN)
                var nota = $"Registro_{k + 1}";
                proceso.Add(new XElement(B + "textAnnotation",
                    new XAttribute("id", nota),
                    new XElement(B + "text", "Se registra:\n" +
                        string.Join("\n", paso.Controles.Select(ControlTxt)))));
                // The association links the gateway to its note; LeerBpmn turns associations into
                // "~" edges that attach note lines as controls.
                proceso.Add(new XElement(B + "association",
                    new XAttribute("id", $"Asoc_{k + 1}"),
                    new XAttribute("sourceRef", g), new XAttribute("targetRef", nota)));
                // The note sits above the gateway, shifted 40 left so its 170 width spans the
                // 50-wide diamond: a gateway at 410 gives a note from 370 to 540.
                pos[nota] = (x - 40, YCarril(carril) + 4, 170, 34);
                x += 110;
                previo = g;
            }
        }

        // Lane of the last step; Carril returns 0 for an empty path, so the end event lands in the
        // single added lane.
        var fin = Carril(d.Pasos.Count - 1, ref d, carriles);
        proceso.Add(new XElement(B + "endEvent",
            new XAttribute("id", "Fin"), new XAttribute("name", "Producto terminado")));
        ordenLanes[fin].Add(new XElement(B + "flowNodeRef", "Fin"));
        pos["Fin"] = (x, YCarril(fin) + altoCarril / 2 - 18, 36, 36);
        // When the last step had controls, the final flow leaves its gateway and is labeled as the
        // passing branch.
        Flujo(previo, "Fin", ref nf, flujos, previo.StartsWith("Control_") ? "Sí" : "");
        // Equals x, which already points past the last element; it sets the width of the pool and
        // of the lanes.
        var anchoTotal = x + 80 - 80; // x ya apunta a lo siguiente: el ancho sigue a las etapas

        // Materiales: un objeto de datos suelto bajo los carriles (en Gescom salen de la
        // receta de cada producto).
        proceso.Add(new XElement(B + "dataObject", new XAttribute("id", "DatosMateriales")));
        // The materials text lives only in the name of this reference; LeerBpmn reports a
        // dataObjectReference as an unused item rather than making it a step.
        proceso.Add(new XElement(B + "dataObjectReference",
            new XAttribute("id", "Materiales"),
            new XAttribute("name", "Entran los materiales: " + d.Materiales),
            new XAttribute("dataObjectRef", "DatosMateriales")));
        // Below the last lane: with two lanes YCarril(2) = 360, so it sits at y 384.
        pos["Materiales"] = (240, YCarril(carriles.Count) + 24, 36, 50);

        // cada flujo va al proceso y queda anotado en sus dos extremos
        foreach (var (id, de, a, nombre, _) in flujos)
        {
            // An empty name yields a null attribute, which XElement skips, so unlabeled flows
            // carry no name attribute.
            proceso.Add(new XElement(B + "sequenceFlow",
                new XAttribute("id", id), new XAttribute("sourceRef", de), new XAttribute("targetRef", a),
                nombre.Length > 0 ? new XAttribute("name", nombre) : null));
            // Every flow endpoint was added to the process above, so First finds it; the flow id
            // is stamped on both ends as outgoing and incoming.
            proceso.Elements().First(e => (string?)e.Attribute("id") == de).Add(new XElement(B + "outgoing", id));
            proceso.Elements().First(e => (string?)e.Attribute("id") == a).Add(new XElement(B + "incoming", id));
        }
        // en cada nodo los «incoming» van antes que los «outgoing»
        foreach (var nodo in proceso.Elements()
                     .Where(e => e.Elements(B + "incoming").Any() || e.Elements(B + "outgoing").Any()).ToList())
        {
            // The BPMN schema puts incoming before outgoing inside a flow node, but they were
            // appended in flow order; removing them all and re-adding incoming then outgoing
            // restores that order after documentation and extensionElements.
            var entradas = nodo.Elements(B + "incoming").ToList();
            var salidas = nodo.Elements(B + "outgoing").ToList();
            foreach (var r in entradas.Concat(salidas)) r.Remove();
            foreach (var r in entradas.Concat(salidas)) nodo.Add(r);
        }

        // The diagram wraps the plane built above, and the plane points at the collaboration so
        // the pool and lanes can be drawn.
        var diagrama = new XElement(Bdi + "BPMNDiagram", new XAttribute("id", "Diagrama_1"), plano);
        // One participant referencing the process forms the pool; LeerBpmn takes the path name
        // from this participant first.
        var collaboration = new XElement(B + "collaboration",
            new XAttribute("id", "Colaboracion_1"),
            new XElement(B + "participant",
                new XAttribute("id", "Participante_1"),
                new XAttribute("name", d.Nombre),
                new XAttribute("processRef", "Proceso_1")));

        // The exporter attribute is one of the two marks LeerBpmn uses to set DeGescom.
        var documento = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(B + "definitions",
                new XAttribute(XNamespace.Xmlns + "bpmn", B.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "bpmndi", Bdi.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "di", Di.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "gescom", NsGescom),
                new XAttribute("id", "Definiciones_1"),
                new XAttribute("targetNamespace", NsGescom),
                new XAttribute("exporter", "Gescom"),
                new XAttribute("exporterVersion", Licencia.VersionApp()),
                collaboration,
                proceso,
                diagrama));

        // Adds one BPMNShape per positioned element; gateways get isMarkerVisible so viewers draw
        // the marker inside the exclusive gateway.
        void Shape(string id, double px, double py, double an, double al)
        {
            var s = new XElement(Bdi + "BPMNShape",
                new XAttribute("id", id + "_di"),
                new XAttribute("bpmnElement", id),
                id.StartsWith("Control_") ? new XAttribute("isMarkerVisible", "true") : null,
                Bounds(px, py, an, al));
            dibujos.Add(s);
        }
        XElement W(double px, double py) =>
            new(Di + "waypoint", new XAttribute("x", N(px)), new XAttribute("y", N(py)));

        // Pool covering all lanes: it starts at x 80, is anchoTotal wide and lanes times 150 high.
        dibujos.Add(new XElement(Bdi + "BPMNShape",
            new XAttribute("id", "Participante_1_di"), new XAttribute("bpmnElement", "Participante_1"),
            new XAttribute("isHorizontal", "true"), Bounds(80, 60, anchoTotal, carriles.Count * altoCarril)));
        // Each lane starts 30 to the right of the pool's left edge, leaving room for the pool
        // label, and is 30 narrower so both end together.
        for (int i = 0; i < carriles.Count; i++)
            dibujos.Add(new XElement(Bdi + "BPMNShape",
                new XAttribute("id", $"Carril_{i + 1}_di"), new XAttribute("bpmnElement", $"Carril_{i + 1}"),
                new XAttribute("isHorizontal", "true"), Bounds(110, YCarril(i), anchoTotal - 30, altoCarril)));
        // One shape per pos entry, which covers events, tasks, gateways, notes and the materials
        // reference.
        foreach (var (id, (px, py, pw, ph)) in pos)
            Shape(id, px, py, pw, ph);

        foreach (var (id, de, a, _, vuelta) in flujos)
        {
            // Both ends are looked up in pos, so each flow endpoint needs a recorded position.
            var o = pos[de];
            var destino = pos[a];
            var arista = new XElement(Bdi + "BPMNEdge", new XAttribute("id", id + "_di"),
                new XAttribute("bpmnElement", id));
            if (vuelta)            // el «no» da la vuelta por abajo del proceso
            {
                // Loop-back path: down from the bottom middle of the source, across 22 units below
                // the lower of the two shapes, then up into the bottom of the target. With the
                // gateway at (410,110,50,50) and the task at (250,95,110,80): vuelo = max(160,175)
                // + 22 = 197, points (435,160), (435,197), (305,197), (305,175).
                var vuelo = Math.Max(o.y + o.h, destino.y + destino.h) + 22;
                arista.Add(W(o.x + o.w / 2, o.y + o.h), W(o.x + o.w / 2, vuelo),
                    W(destino.x + destino.w / 2, vuelo), W(destino.x + destino.w / 2, destino.y + destino.h));
            }
            else
            {
                // Forward path from the middle of the source's right edge to the middle of the
                // target's left edge; when the middles differ by more than one unit, two bends at
                // the horizontal midpoint mx make an orthogonal step between lanes.
                var yo = o.y + o.h / 2;
                var yd = destino.y + destino.h / 2;
                var mx = (o.x + o.w + destino.x) / 2;
                arista.Add(W(o.x + o.w, yo));
                // Example: a source at x 250 with width 110 and a target at x 410 give mx = (360 +
                // 410) / 2 = 385; shapes in the same lane share the middle 135, so only the two
                // end points are written.
                if (Math.Abs(yo - yd) > 1) { arista.Add(W(mx, yo)); arista.Add(W(mx, yd)); }
                arista.Add(W(destino.x, yd));
            }
            dibujos.Add(arista);
        }

        // la nota del control va unida a su rombo con una raya punteada (asociación estándar)
        for (int k = 0; k < d.Pasos.Count; k++)
        {
            // Only steps with controls have both a note and a gateway position, so the rest are
            // skipped.
            if (!pos.TryGetValue($"Registro_{k + 1}", out var nota)) continue;
            if (!pos.TryGetValue($"Control_{k + 1}", out var rombo)) continue;
            // Vertical dashed link from the top middle of the diamond up to the bottom of its
            // note, for example from (435,110) to (435,98).
            dibujos.Add(new XElement(Bdi + "BPMNEdge",
                new XAttribute("id", $"Asoc_{k + 1}_di"),
                new XAttribute("bpmnElement", $"Asoc_{k + 1}"),
                new XElement(Di + "waypoint",
                    new XAttribute("x", N(rombo.x + rombo.w / 2)), new XAttribute("y", N(rombo.y))),
                new XElement(Di + "waypoint",
                    new XAttribute("x", N(rombo.x + rombo.w / 2)), new XAttribute("y", N(nota.y + nota.h)))));
        }

        return Escribir(documento);
    }

    /// <summary>Escribe el XML con codificación estándar y sangría (sin encoding=utf-16).</summary>
    private static string Escribir(XDocument doc)
    {
        // Writing to a StringBuilder makes XmlWriter declare utf-16 whatever the Encoding setting
        // says, so the declaration is rewritten to UTF-8 and Exportar saves the text as UTF-8.
        var sb = new StringBuilder();
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = false };
        using (var w = XmlWriter.Create(sb, settings))
            doc.Save(w);
        return sb.ToString().Replace("encoding=\"utf-16\"", "encoding=\"UTF-8\"");
    }

    /// <summary>Dibuja un flujograma draw.io: cuadros y flechas con estilo estándar.</summary>
    public static string ExportarDrawio(long perfilId)
    {
        var d = Datos(perfilId);
        // Cells 0 and 1 are the root cell and default layer that draw.io expects; every shape and
        // edge below uses parent 1.
        var raiz = new XElement("root",
            new XElement("mxCell", new XAttribute("id", "0")),
            new XElement("mxCell", new XAttribute("id", "1"), new XAttribute("parent", "0")));
        // Shared id counter for shapes and edges: the first one created is g2.
        int n = 1;

        static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        // Creates a vertex and returns its id for use as an edge end. Without data the mxCell
        // itself carries id and value; with data, draw.io's object wrapper holds id, label and the
        // gescom_* attributes around an id-less mxCell, the form LeerDrawio unwraps.
        string Cell(string etiqueta, string estilo, double x, double y, double w, double h,
            params (string, string)[] datos)
        {
            var id = $"g{++n}";
            var celda = new XElement("mxCell",
                new XAttribute("style", estilo), new XAttribute("vertex", "1"),
                new XAttribute("parent", "1"),
                new XElement("mxGeometry",
                    new XAttribute("x", N(x)), new XAttribute("y", N(y)),
                    new XAttribute("width", N(w)), new XAttribute("height", N(h)),
                    new XAttribute("as", "geometry")));
            if (datos.Length == 0)
            {
                celda.Add(new XAttribute("id", id), new XAttribute("value", etiqueta));
                raiz.Add(celda);
            }
            else
            {
                var obj = new XElement("object", new XAttribute("label", etiqueta), new XAttribute("id", id));
                foreach (var (k, v) in datos) obj.Add(new XAttribute(k, v));
                obj.Add(celda);
                raiz.Add(obj);
            }
            return id;
        }

        var previo = "";
        // Orthogonal edge with a filled arrowhead; extra appends style keys such as exit and entry
        // points.
        void Flecha(string de, string a, string etiqueta = "", string extra = "")
        {
            raiz.Add(new XElement("mxCell",
                new XAttribute("id", $"g{++n}"), new XAttribute("value", etiqueta),
                new XAttribute("style", "edgeStyle=orthogonalEdgeStyle;rounded=0;html=1;endArrow=block;endFill=1;" + extra),
                new XAttribute("edge", "1"), new XAttribute("parent", "1"),
                new XAttribute("source", de), new XAttribute("target", a),
                new XElement("mxGeometry", new XAttribute("relative", "1"), new XAttribute("as", "geometry"))));
        }

        // Escapes names for the HTML labels (html=1), so a name such as A<B shows literally
        // instead of being read as markup.
        string ES(string s) => WebUtility.HtmlEncode(s);
        double y = 30;
        // y is the vertical cursor; the main shapes all share a center line at x 420 (330 + 90,
        // 260 + 160, 270 + 150, 340 + 80).
        var ini = Cell("Orden de producción",
            "shape=mxgraph.flowchart.terminator;whiteSpace=wrap;html=1;fillColor=#107C10;fontColor=#FFFFFF;strokeColor=none;fontStyle=1;",
            330, y, 180, 40, new[] { ("gescom_tipo", "inicio") });
        y += 70;
        // Materials as a parallelogram; LeerDrawio reads this shape or the materiales role as a
        // pass-through to drop.
        var mat = Cell("<b>Entran los materiales</b><br>" + ES(d.Materiales),
            "shape=parallelogram;perimeter=parallelogramPerimeter;whiteSpace=wrap;html=1;fixedSize=1;fillColor=#F4ECF7;strokeColor=#8E44AD;",
            260, y, 320, 50, new[] { ("gescom_tipo", "materiales") });
        Flecha(ini, mat);
        y += 80;
        previo = mat;
        // Visible step number; LeerDrawio strips a leading "1. " so the numbering does not end up
        // in the step name.
        int num = 1;

        foreach (var paso in d.Pasos)
        {
            // lo que aplica el técnico viaja en el propio dibujo (atributos + texto legible)
            // para que otra empresa lo abra sin perder nada
            bool externo = paso.Centro is { EsExterno: true };
            // Falls back to a fixed orange for the border when the stage has no color.
            var color = string.IsNullOrEmpty(paso.Etapa.Color) ? "#E67E22" : paso.Etapa.Color;

            var texto = new List<string>();
            texto.Add("<b>" + num++ + ". " + ES(paso.Etapa.Nombre) + "</b>");
            // The second line joins only the parts that exist, e.g. "Sierra · 5 min por unidad",
            // or just the machine when there is no standard time.
            var info = string.Join(" · ", new[]
            {
                paso.Centro?.Nombre ?? "",
                paso.Etapa.MinEstandar > 0 ? N(paso.Etapa.MinEstandar) + " min por unidad" : "",
            }.Where(s => s.Length > 0));
            if (info.Length > 0) texto.Add("<font color=\"#5D6D7E\">" + ES(info) + "</font>");
            // At most ten tasks are drawn in the label; the complete list still travels in
            // gescom_tareas.
            foreach (var t in paso.Tareas.Take(10))
                texto.Add((t.PadreId is null ? "• " : "&nbsp;&nbsp;&nbsp;◦ ") + ES(t.Nombre));

            // Height grows 16 per drawn task: three tasks give 50 + 48 = 98, and anything over ten
            // stops at 210.
            var alto = 50 + Math.Min(paso.Tareas.Count, 10) * 16;
            // el borde lleva el color de la etapa; las etapas de servicio externo llevan el
            // cuadro de proceso (rayas dobles a los lados)
            var extBorde = externo ? "shape=process;backgroundOutline=1;size=0.05;" : "rounded=0;";
            // External steps use the process shape with side bars and a wider left padding to
            // clear them; LeerDrawio turns that shape back into an external step when no data is
            // attached.
            var estilo = extBorde +
                "whiteSpace=wrap;html=1;align=left;verticalAlign=top;spacingLeft=" +
                (externo ? 22 : 10) + ";spacingTop=4;strokeColor=" + color + ";strokeWidth=2;fillColor=#FFFFFF;";
            // Structured copy of the step that LeerDrawio reads back through DatosGescom; the
            // visible label is only a summary.
            var id = Cell(string.Join("<br>", texto), estilo,
                270, y, 300, alto,
                ("gescom_tipo", "etapa"),
                ("gescom_nombre", paso.Etapa.Nombre),
                ("gescom_maquina", paso.Centro?.Nombre ?? ""),
                ("gescom_externo", externo ? "true" : "false"),
                ("gescom_minutos", N(paso.Etapa.MinEstandar)),
                ("gescom_preparacion", N(paso.Etapa.MinPreparacion)),
                ("gescom_tareas", TareasJson(paso)),
                ("gescom_controles", ControlesJson(paso)));
            // The arrow out of a control diamond is labeled "Sí": only object wrappers carry
            // gescom_tipo, so the lookup matches only when previo is a diamond's id.
            Flecha(previo, id, previo.Length > 0 && raiz.Descendants().Any(x => (string?)x.Attribute("id") == previo && (string?)x.Attribute("gescom_tipo") == "control") ? "Sí" : "");
            // Leaves a 40-unit gap below the box before the next shape.
            y += alto + 40;
            previo = id;

            if (paso.Controles.Count > 0)
            {
                // Diamond placed right below the step, in the gap left by the step box.
                var rombo = Cell("¿Pasa el control?",
                    "rhombus;whiteSpace=wrap;html=1;fillColor=#FDF2E9;strokeColor=#B25E00;fontStyle=1;",
                    340, y, 160, 80, ("gescom_tipo", "control"));
                Flecha(previo, rombo);
                // The repeat branch leaves and enters on the right side of both shapes, so it
                // loops beside the column instead of crossing the forward arrow.
                Flecha(rombo, previo, "No: se repite", "exitX=1;exitY=0.5;entryX=1;entryY=0.5;fontColor=#D13438;");
                // Note height is 34 plus 16 per control, so two controls give 66.
                var alto2 = 34 + paso.Controles.Count * 16;
                // The note sits left of the diamond, centered on its middle (y + 40): with two
                // controls it starts at y + 40 - 33 = y + 7.
                var nota = Cell("<b>Se registra</b><br>" + string.Join("<br>",
                        paso.Controles.Select(c => "• " + ES(ControlTxt(c)))),
                    "shape=document;whiteSpace=wrap;html=1;boundedLbl=1;align=left;spacingLeft=6;" +
                    "fillColor=#FFFFFF;strokeColor=#B25E00;size=0.15;",
                    80, y + 40 - alto2 / 2, 220, alto2, ("gescom_tipo", "registro"));
                // la nota va unida al rombo del control con una raya punteada sin punta
                // (asociación): remite a él sin enredar el flujo de las etapas
                raiz.Add(new XElement("mxCell",
                    new XAttribute("id", $"g{++n}"),
                    new XAttribute("style", "endArrow=none;dashed=1;html=1;"),
                    new XAttribute("edge", "1"), new XAttribute("parent", "1"),
                    new XAttribute("source", nota), new XAttribute("target", rombo),
                    new XElement("mxGeometry", new XAttribute("relative", "1"),
                        new XAttribute("as", "geometry"))));
                // Skips the 80-high diamond plus a 40 gap.
                y += 120;
                previo = rombo;
            }
        }
        var fin = Cell("Producto terminado",
            "shape=mxgraph.flowchart.terminator;whiteSpace=wrap;html=1;fillColor=#0078D4;fontColor=#FFFFFF;strokeColor=none;fontStyle=1;",
            330, y, 180, 40, ("gescom_tipo", "fin"));
        // Labeled "Sí" when the last step had controls, matching the BPMN export.
        Flecha(previo, fin, previo.Length > 0 && raiz.Descendants().Any(x => (string?)x.Attribute("id") == previo && (string?)x.Attribute("gescom_tipo") == "control") ? "Sí" : "");

        // The camino attribute in the extension namespace marks the file and carries the path name
        // LeerDrawio prefers; host is the other mark it checks.
        var mxfile = new XElement("mxfile",
            new XAttribute("host", "Gescom"), new XAttribute("agent", "Gescom " + Licencia.VersionApp()),
            new XAttribute("type", "device"),
            new XElement("diagram", new XAttribute("id", "gescom-" + perfilId), new XAttribute("name", d.Nombre),
                new XElement("mxGraphModel",
                    new XAttribute("dx", "1200"), new XAttribute("dy", "900"),
                    new XAttribute("grid", "1"), new XAttribute("gridSize", "10"),
                    new XAttribute("guides", "1"), new XAttribute("tooltips", "1"),
                    new XAttribute("connect", "1"), new XAttribute("arrows", "1"),
                    new XAttribute("fold", "1"), new XAttribute("page", "1"), new XAttribute("pageScale", "1"),
                    new XAttribute("pageWidth", "850"), new XAttribute("pageHeight", "1100"),
                    new XAttribute("math", "0"), new XAttribute("shadow", "0"),
                    new XAttribute(G + "camino", d.Nombre),
                    new XAttribute(XNamespace.Xmlns + "gescom", NsGescom),
                    raiz)));
        return Escribir(new XDocument(mxfile));
    }

    /// <summary>Arma el dibujo leído (BPMN o draw.io): el proceso, las etapas en orden, las
    /// decisiones y lo que no se puede usar. No guarda nada: la ventana decide qué camino crear.</summary>
    public static Borrador Leer(string nombreArchivo, string contenido)
    {
        // Blank content fails at once; every import error here surfaces as FormatException with a
        // message the window can show.
        if (string.IsNullOrWhiteSpace(contenido))
            throw new FormatException("El archivo está vacío.");

        XDocument x;
        // A leading byte order mark character is removed before parsing, and an XML error is
        // rethrown as FormatException carrying the parser's message.
        try { x = XDocument.Parse(contenido.TrimStart('\uFEFF'), LoadOptions.None); }
        catch (System.Xml.XmlException e)
        { throw new FormatException("El archivo no es un BPMN ni un draw.io válido (no se pudo leer el XML: " + e.Message + ")."); }

        var raiz = x.Root!;
        Borrador borrador;
        // A BPMN root must be definitions in the BPMN model namespace; draw.io files are accepted
        // with either the mxfile wrapper or a bare mxGraphModel.
        if (raiz.Name.LocalName == "definitions" && raiz.Name.Namespace == B)
            borrador = LeerBpmn(x);
        else if (raiz.Name.LocalName is "mxfile" or "mxGraphModel")
            borrador = LeerDrawio(x);
        else
            throw new FormatException("Este archivo no es BPMN 2.0 ni draw.io. Exporta el proceso desde tu programa como BPMN 2.0 (.bpmn) o ábrelo en draw.io y guárdalo como .drawio.");

        // A name shorter than two characters after trimming is replaced by the file name without
        // extension, e.g. "horno.bpmn" gives "horno".
        if (borrador.Nombre.Trim().Length < 2)
            borrador.Nombre = Path.GetFileNameWithoutExtension(nombreArchivo);
        // Zero steps after ordering means the file had no activity shapes; decisions alone make no
        // step.
        if (borrador.Pasos.Count == 0)
            throw new FormatException("No se encontró ninguna etapa en el archivo: Gescom busca tareas (BPMN) o rectángulos de proceso (draw.io).");

        // nombres únicos: dos etapas con el mismo nombre chocan al crear (no se puede repetir)
        var usados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed and compared case-insensitively, and a repeat gets its occurrence
        // number: "Corte", "corte", "Corte" become "Corte", "corte (2)", "Corte (3)", with one
        // warning per renamed step.
        foreach (var p in borrador.Pasos)
        {
            p.Nombre = p.Nombre.Trim();
            // Names under two characters become "Etapa n", n being the 1-based position in the
            // list.
            if (p.Nombre.Length < 2) p.Nombre = "Etapa " + (borrador.Pasos.IndexOf(p) + 1);
            if (!usados.TryGetValue(p.Nombre, out var veces))
                usados[p.Nombre] = 1;
            else
            {
                usados[p.Nombre] = veces + 1;
                var nuevo = $"{p.Nombre} ({veces + 1})";
                borrador.Avisos.Add($"«{p.Nombre}» aparece {veces + 1} veces: la repetida queda como «{nuevo}».");
                p.Nombre = nuevo;
            }
        }
        return borrador;
    }

    /// <summary>BPMN, el flujograma estándar que saca Gescom y el que usa toda la industria.</summary>
    private static Borrador LeerBpmn(XDocument x)
    {
        var borrador = new Borrador { Formato = "BPMN 2.0" };
        var raiz = x.Root!;
        // The file counts as exported here when the exporter attribute matches or any root
        // attribute, the xmlns declaration included, holds the extension namespace; this flag
        // changes how Ordenar merges tasks and controls.
        borrador.DeGescom = (string?)raiz.Attribute("exporter") == "Gescom"
            || raiz.Attributes().Any(a => a.Value == NsGescom);

        var procesos = raiz.Elements(B + "process").ToList();
        if (procesos.Count == 0) throw new FormatException("El BPMN no trae ningún proceso.");
        // With several processes, the one with the most activity elements is used; on a tie the
        // first in document order wins because the sort is stable.
        var proceso = procesos.OrderByDescending(p =>
            p.Elements().Count(e => TareasBpmn.Contains(e.Name.LocalName))).First();

        var coleccion = raiz.Element(B + "collaboration");
        var participantes = coleccion?.Elements(B + "participant").ToList() ?? new List<XElement>();
        // Name preference: the participant that references the chosen process, then the process
        // name, then empty, which Leer replaces with the file name.
        borrador.Nombre = participantes.FirstOrDefault(p =>
                (string?)p.Attribute("processRef") == (string?)proceso.Attribute("id"))?.Attribute("name")?.Value
            ?? (string?)proceso.Attribute("name")
            ?? "";
        // Every other process is listed as unused, named the same way or by a generic text.
        foreach (var otro in procesos.Where(p => p != proceso))
        {
            var otroNombre = participantes.FirstOrDefault(p =>
                    (string?)p.Attribute("processRef") == (string?)otro.Attribute("id"))?.Attribute("name")?.Value
                ?? (string?)otro.Attribute("name") ?? "otro proceso";
            borrador.NoSeUsan.Add($"El área o participante «{otroNombre}» (otro proceso del archivo)");
        }
        if (raiz.Descendants(B + "messageFlow").Any())
            borrador.NoSeUsan.Add($"{raiz.Descendants(B + "messageFlow").Count()} mensaje(s) entre áreas");

        // Counts each unmodeled kind so one notice per kind is listed at the end.
        var omitidos = new Dictionary<string, int>();
        void Omitir(string que)
        {
            omitidos[que] = omitidos.TryGetValue(que, out var c) ? c + 1 : 1;
        }

        // máquina por etapa (los carriles del dibujo: hay flujogramas de empresa que los usan)
        var carrilDe = new Dictionary<string, string>();
        // Maps each flow node id to its lane name; Descendants visits nested lanes after their
        // parents, so a node listed in an inner lane ends up with the inner lane's name.
        foreach (var lane in proceso.Descendants(B + "lane"))
            foreach (var fn in lane.Elements(B + "flowNodeRef"))
                carrilDe[fn.Value.Trim()] = ((string?)lane.Attribute("name") ?? "").Trim();

        // posiciones del dibujo (BPMNDiagram) para ordenar lo que no esté unido con flechas
        var forma = raiz.Descendants(Bdi + "BPMNShape")
            .Where(s => s.Element(Dc + "Bounds") is not null)
            .ToDictionary(s => (string?)s.Attribute("bpmnElement") ?? "",
                s => ((double?)s.Element(Dc + "Bounds")!.Attribute("x") ?? 0,
                      (double?)s.Element(Dc + "Bounds")!.Attribute("y") ?? 0));

        // ---- nodos del proceso (estándar BPMN 2.0) ----
        var nodos = new Dictionary<string, Nodo>();
        var aristas = new List<Arista>();

        // Only direct children of the chosen process are read, so content inside a subprocess is
        // not opened.
        foreach (var e in proceso.Elements())
        {
            var id = (string?)e.Attribute("id") ?? "";
            var nombre = Limpiar((string?)e.Attribute("name") ?? "");
            var tipo = e.Name.LocalName;
            var nodo = new Nodo
            {
                Id = id,
                Nombre = nombre,
                Carril = carrilDe.TryGetValue(id, out var c) ? c : "",
            };
            // Diagram position, used by Ordenar to choose a start and order shapes not joined by
            // arrows; elements without a diagram entry stay at 0,0.
            if (forma.TryGetValue(id, out var p)) (nodo.X, nodo.Y) = p;

            switch (tipo)
            {
                // Any start event becomes a start candidate; an event definition child (message,
                // timer, signal) is also reported as unused.
                case "startEvent":
                    nodo.Tipo = "INICIO";
                    // el inicio por mensaje, reloj o señal no se modela: se avisa
                    if (e.Elements().Any(z => z.Name.LocalName.EndsWith("EventDefinition")))
                        Omitir("el disparador del inicio (mensaje, reloj o señal)");
                    break;
                case "endEvent":
                    nodo.Tipo = "FIN";
                    break;
                default:
                    // Activities become steps; the extension block, when present, supplies the
                    // full step data, and documentation lines become task or control candidates.
                    if (TareasBpmn.Contains(tipo))
                    {
                        nodo.Tipo = "PROCESO";
                        var gx = e.Element(B + "extensionElements")?.Element(G + "etapa");
                        nodo.Gescom = DatosGescom(gx, nombre);
                        nodo.Lineas = ((string?)e.Element(B + "documentation") ?? "")
                            .Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                        // A subprocess that has activities inside still counts as one step, and a
                        // warning names it.
                        if ((tipo == "subProcess" || tipo == "transaction" || tipo == "adHocSubProcess")
                            && e.Elements().Any(z => TareasBpmn.Contains(z.Name.LocalName)))
                            borrador.Avisos.Add($"«{nombre}» es un subproceso: entra como una sola etapa (sus pasos internos no se abren).");
                    }
                    else if (tipo == "exclusiveGateway" || tipo == "inclusiveGateway" || tipo == "complexGateway")
                        nodo.Tipo = "DECISION";
                    else if (tipo == "parallelGateway" || tipo == "eventBasedGateway")
                    {
                        // Non-decision gateways become pass-throughs that Ordenar removes; a
                        // parallel split (more than one outgoing flow) adds a single warning for
                        // the whole file.
                        nodo.Tipo = "PASO";
                        if (tipo == "parallelGateway"
                            && proceso.Elements(B + "sequenceFlow").Count(f => (string?)f.Attribute("sourceRef") == id) > 1
                            && !borrador.Avisos.Any(a => a.StartsWith("Hay trabajos en paralelo")))
                            borrador.Avisos.Add("Hay trabajos en paralelo: Gescom los puso en fila, uno después del otro (en la planta se pueden hacer a la vez si hay gente).");
                    }
                    else if (tipo == "intermediateCatchEvent" || tipo == "intermediateThrowEvent")
                    {
                        // Intermediate events also pass through, reported either as timer waits or
                        // as message or signal events.
                        nodo.Tipo = "PASO";
                        Omitir(e.Elements().Any(z => z.Name.LocalName == "timerEventDefinition")
                            ? "esperas con reloj (en Gescom, el tiempo va en la etapa)"
                            : "eventos intermedios (mensajes o señales)");
                    }
                    else if (tipo == "textAnnotation")
                    {
                        // Annotations become notes whose lines, stripped of bullets, turn into
                        // controls of the node they are associated with.
                        nodo.Tipo = "DOCUMENTO";
                        nodo.Lineas = ((string?)e.Element(B + "text") ?? "")
                            .Split('\n').Select(s => s.Trim().TrimStart('•', '-', '*').Trim()).Where(s => s.Length > 0).ToList();
                    }
                    else if (tipo == "boundaryEvent")
                    {
                        // Boundary events get no node, so flows from them lose an endpoint and
                        // Ordenar leaves them out.
                        Omitir("eventos en el borde de una tarea (excepciones)");
                        continue;
                    }
                    else if (tipo == "sequenceFlow")
                    {
                        // Flows are kept as edges with their cleaned label, which Ordenar uses to
                        // spot the repeat branch.
                        aristas.Add(new Arista(
                            (string?)e.Attribute("sourceRef") ?? "",
                            (string?)e.Attribute("targetRef") ?? "",
                            Limpiar((string?)e.Attribute("name") ?? "")));
                        continue;
                    }
                    else if (tipo == "association")
                    {
                        // Associations get the name "~" so Ordenar keeps them out of the flow but
                        // can still use them to attach notes.
                        aristas.Add(new Arista((string?)e.Attribute("sourceRef") ?? "",
                            (string?)e.Attribute("targetRef") ?? "", "~"));
                        continue;
                    }
                    else if (tipo == "dataObject" || tipo == "dataObjectReference" || tipo == "dataInput"
                            || tipo == "dataOutput" || tipo == "dataStoreReference")
                    {
                        // Only references are reported; bare dataObject, dataInput and dataOutput
                        // are skipped without a notice.
                        if (tipo == "dataObjectReference" || tipo == "dataStoreReference")
                            Omitir("datos o documentos de entrada (los materiales salen de la receta de cada producto)");
                        continue;
                    }
                    else if (tipo == "laneSet" || tipo == "extensionElements" || tipo == "documentation"
                            || tipo == "ioSpecification" || tipo == "property")
                        continue;
                    else
                    {
                        // Any other element type is reported by its name, and for these the count
                        // is not appended.
                        Omitir("elementos " + tipo);
                        continue;
                    }
                    // Reached by the branches that set a type, so the node is kept.
                    break;
            }
            // Keyed by id, so a second element with the same id replaces the first.
            nodos[id] = nodo;
        }
        // Adds each notice once, with its count when it happened more than once, e.g. three timer
        // waits give one line ending in "(3)".
        foreach (var (que, veces) in omitidos)
            borrador.NoSeUsan.Add(veces > 1 && !que.StartsWith("elementos") ? $"{que} ({veces})" : que);

        Ordenar(borrador, nodos, aristas);
        return borrador;
    }

    /// <summary>Lo que trae un &lt;gescom:etapa&gt; (bloque bajo &lt;bpmn:extensionElements&gt;).</summary>
    private static PasoImp? DatosGescom(XElement? e, string nombre)
    {
        // No extension block gives null, and Ordenar then builds the step from name, lane and
        // documentation.
        if (e is null) return null;
        return DatosGescom(nombre,
            (string?)e.Attribute("maquina"),
            (string?)e.Attribute("externo"),
            (string?)e.Attribute("minutos"),
            (string?)e.Attribute("preparacion"),
            (string?)e.Attribute("tareas"),
            (string?)e.Attribute("controles"));
    }

    /// <summary>Lo que Gescom dejó de una etapa en el dibujo: máquina, si es externa, tiempos y
    /// las tareas y controles en el JSON de <see cref="TareasJson"/> y <see cref="ControlesJson"/>.
    /// Un dato que falta o no se lee queda vacío, sin tumbar la importación.</summary>
    private static PasoImp DatosGescom(string nombre, string? maquina, string? externo, string? minutos,
        string? preparacion, string? tareas, string? controles)
    {
        // Numbers parse in invariant form, matching N on export; a missing or unparsable value
        // becomes null.
        static double? Num(string? s) => double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : null;
        // Fields of the wrong JSON type read as null instead of throwing.
        static string? Txt(JsonElement o, string campo) =>
            o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static double? Dbl(JsonElement o, string campo) =>
            o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        // Externo is true only for the text "true" in any case; anything else, a missing value
        // included, is false.
        var paso = new PasoImp
        {
            Nombre = nombre.Trim(),
            Maquina = (maquina ?? "").Trim(),
            Externo = string.Equals((externo ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase),
            Minutos = Num(minutos),
            Preparacion = Num(preparacion),
        };
        try
        {
            // Tasks come from an array of objects with Nombre and optional Padre, as TareasJson
            // writes them; entries without a name are skipped, and malformed JSON leaves the list
            // empty.
            if (!string.IsNullOrWhiteSpace(tareas))
            {
                using var j = JsonDocument.Parse(tareas);
                foreach (var t in j.RootElement.EnumerateArray())
                    if (Txt(t, "Nombre") is { Length: > 0 } n)
                        paso.Tareas.Add(new TareaImp(n, Txt(t, "Padre")));
            }
        }
        catch (JsonException) { }
        try
        {
            if (!string.IsNullOrWhiteSpace(controles))
            {
                using var j = JsonDocument.Parse(controles);
                // Controls follow ControlesJson; EsMedida is true only for a JSON true literal,
                // and missing limits stay null.
                foreach (var c in j.RootElement.EnumerateArray())
                    if (Txt(c, "Nombre") is { Length: > 0 } n)
                        paso.Controles.Add(new ControlImp(n,
                            c.TryGetProperty("EsMedida", out var m) && m.ValueKind == JsonValueKind.True,
                            Txt(c, "Unidad") ?? "", Dbl(c, "Minimo"), Dbl(c, "Maximo")));
            }
        }
        catch (JsonException) { }
        return paso;
    }

    /// <summary>draw.io: los rectángulos son etapas, los rombos decisiones, las flechas el camino,
    /// los paralelogramos los materiales. También si la página viene comprimida.</summary>
    private static Borrador LeerDrawio(XDocument x)
    {
        var borrador = new Borrador { Formato = "draw.io" };
        // A bare mxGraphModel root is one page; otherwise each diagram element is a page and only
        // the first is read.
        var paginas = x.Root!.Name.LocalName == "mxGraphModel"
            ? new List<XElement> { x.Root }
            : x.Root.Elements("diagram").ToList();
        // An mxfile with no diagram children cannot yield steps and fails here.
        if (paginas.Count == 0) throw new FormatException("El archivo draw.io no trae ninguna página.");
        // Extra pages are named in a warning and ignored.
        if (paginas.Count > 1)
            borrador.Avisos.Add($"El archivo tiene {paginas.Count} páginas: se usó la primera («{(string?)paginas[0].Attribute("name")}»).");

        var pagina = paginas[0];
        // A page holds either a plain mxGraphModel or compressed text, which Descomprimir expands.
        var modelo = pagina.Name.LocalName == "mxGraphModel"
            ? pagina
            : pagina.Element("mxGraphModel") ?? Descomprimir(pagina.Value);
        // Prefers the path name the export writes on the model, then the page name.
        borrador.Nombre = (string?)modelo.Attribute(G + "camino") ?? (string?)pagina.Attribute("name") ?? "";
        // viene de Gescom si lo exportó Gescom (host) o si trae la marca del camino
        borrador.DeGescom = (string?)x.Root.Attribute("host") == "Gescom" || modelo.Attribute(G + "camino") is not null;

        var raiz = modelo.Element("root");
        if (raiz is null) throw new FormatException("El dibujo draw.io está vacío.");

        // cada celda: (id, texto, estilo, vertex?, edge?, padre, source, target, datos, x, y, w, h)
        var celdas = new List<(string Id, string Texto, string Estilo, bool Vertex, bool Edge, string Padre, string Source, string Target, XElement? Dato, double X, double Y, double W, double H)>();
        // Children of root are plain mxCell elements or wrappers that carry id, label and custom
        // attributes around an inner mxCell; wrappers without an inner cell are skipped.
        foreach (var o in raiz.Elements())
        {
            XElement c;
            XElement? dato = null;
            string id, texto;
            if (o.Name.LocalName == "mxCell")
            {
                c = o;
                id = (string?)o.Attribute("id") ?? "";
                texto = (string?)o.Attribute("value") ?? "";
            }
            else
            {
                var interno = o.Element("mxCell");
                if (interno is null) continue;
                c = interno;
                dato = o;   // el <object> lleva los datos (gescom_*) de la celda
                id = (string?)o.Attribute("id") ?? "";
                // A wrapper's label is preferred, falling back to value.
                texto = (string?)o.Attribute("label") ?? (string?)o.Attribute("value") ?? "";
            }
            // Missing geometry reads as zeros; edges normally carry only a relative geometry.
            var geom = c.Element("mxGeometry");
            celdas.Add((id, texto, (string?)c.Attribute("style") ?? "",
                (string?)c.Attribute("vertex") == "1", (string?)c.Attribute("edge") == "1",
                (string?)c.Attribute("parent") ?? "", (string?)c.Attribute("source") ?? "",
                (string?)c.Attribute("target") ?? "", dato,
                (double?)geom?.Attribute("x") ?? 0, (double?)geom?.Attribute("y") ?? 0,
                (double?)geom?.Attribute("width") ?? 0, (double?)geom?.Attribute("height") ?? 0));
        }

        // las máquinas o puestos de la empresa suelen venir como carriles (swimlane):
        // cada etapa queda en el carril que la contiene
        var carriles = celdas.Where(c => c.Vertex && Estilo(c.Estilo).ContainsKey("swimlane"))
            .ToDictionary(c => c.Id, c => Limpiar(c.Texto));
        // Walks up the parent chain from a shape until it meets a swimlane, at most six levels,
        // returning that lane's cleaned text or empty.
        string CarrilDe(string padre)
        {
            var actual = padre;
            for (int capa = 0; capa < 6 && actual.Length > 0; capa++)   // sube del cuadro al carril
            {
                if (carriles.TryGetValue(actual, out var nombreCarril)) return nombreCarril;
                // An unknown parent gives the default tuple, whose null Padre becomes empty and
                // ends the climb.
                actual = celdas.FirstOrDefault(cl => cl.Id == actual).Padre ?? "";
            }
            return "";
        }

        var nodos = new Dictionary<string, Nodo>();
        var aristas = new List<Arista>();
        // Counters for loose text labels and for shapes that are not flowchart symbols, each
        // reported once at the end.
        int etiquetasLibres = 0, noGescom = 0;

        foreach (var cl in celdas)
        {
            // Edges keep source and target ids; a style with endArrow=none is treated as an
            // association ("~"), the form the export uses to join notes to diamonds.
            if (cl.Edge)
            {
                var st = Estilo(cl.Estilo);
                aristas.Add(new Arista(cl.Source, cl.Target,
                    st.TryGetValue("endArrow", out var f) && f == "none" ? "~" : Limpiar(cl.Texto)));
                continue;
            }
            if (!cl.Vertex) continue;
            // Swimlanes only supply machine names and are not turned into nodes.
            if (carriles.ContainsKey(cl.Id)) continue;       // el carril no es un paso más

            var s = Estilo(cl.Estilo);
            var forma = s.TryGetValue("shape", out var sh) ? sh : "";
            var dato = cl.Dato;
            var rol = (string?)dato?.Attribute("gescom_tipo") ?? "";
            // The first cleaned line becomes the name and the rest become candidate tasks or
            // controls.
            var lineas = LimpiarLineas(cl.Texto);
            var nodo = new Nodo
            {
                Id = cl.Id,
                X = cl.X,
                Y = cl.Y,
                Carril = CarrilDe(cl.Padre),
                Nombre = lineas.FirstOrDefault() ?? "",
                Lineas = lineas.Skip(1).ToList(),
            };

            // Checks run in order, so the role attribute from an export wins over shape guesses. A
            // terminal shape with no incoming edge is the start, and one that has an incoming edge
            // is the end.
            if (rol == "inicio" || (rol == "" && EsTerminal(s, forma)
                && !celdas.Any(a => a.Edge && a.Target == cl.Id)))
                nodo.Tipo = "INICIO";
            else if (rol == "fin" || (rol == "" && EsTerminal(s, forma)))
                nodo.Tipo = "FIN";
            else if (rol == "materiales" || forma == "parallelogram" || forma == "mxgraph.flowchart.data"
                || forma.Contains("dataObject"))
                nodo.Tipo = "PASO";
            else if (rol == "control" || s.ContainsKey("rhombus") || forma == "rhombus"
                || forma == "mxgraph.flowchart.decision" || forma.StartsWith("mxgraph.bpmn.gateway"))
                nodo.Tipo = "DECISION";
            else if (rol == "registro" || forma == "document" || forma == "mxgraph.flowchart.document"
                || forma == "note" || forma.Contains("annotation"))
            {
                // Notes become controls of the shape they are linked to; bullets are stripped from
                // each line.
                nodo.Tipo = "DOCUMENTO";
                // el renglón «Se registra» viene de Gescom: es el título de la nota de
                // control, no un control más
                nodo.Lineas = lineas.Skip(lineas.Count > 1
                    && lineas[0].StartsWith("Se registra", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .Select(l => l.TrimStart('•', '-', '*').Trim()).ToList();
            }
            else if (s.ContainsKey("text") && !s.ContainsKey("rounded") && forma == "")
            { etiquetasLibres++; continue; }                   // texto suelto del dibujo
            else if (s.ContainsKey("edgeLabel")) continue;
            else if (rol == "etapa" || forma is "" or "process" or "mxgraph.flowchart.process"
                or "mxgraph.flowchart.predefined_process" or "mxgraph.flowchart.manual_operation"
                || forma.StartsWith("mxgraph.bpmn.task") || forma.StartsWith("mxgraph.bpmn.shape"))
            {
                // Rectangles and process-like shapes become steps; a plain rectangle with no shape
                // key lands here too.
                nodo.Tipo = "PROCESO";
                // Removes the "n. " numbering the export puts before names, e.g. "2. Horneado"
                // gives "Horneado".
                nodo.Nombre = Regex.Replace(nodo.Nombre, @"^\d+\.\s*", "");
                // Only a step with the etapa role and its wrapper carries data; without it, a
                // process or predefined-process shape is read as an external step holding just its
                // name.
                if (rol == "etapa" && dato is not null)
                    nodo.Gescom = DatosGescom((string?)dato.Attribute("gescom_nombre") ?? nodo.Nombre,
                        (string?)dato.Attribute("gescom_maquina"),
                        (string?)dato.Attribute("gescom_externo"),
                        (string?)dato.Attribute("gescom_minutos"),
                        (string?)dato.Attribute("gescom_preparacion"),
                        (string?)dato.Attribute("gescom_tareas"),
                        (string?)dato.Attribute("gescom_controles"));
                else if (forma == "process" || forma == "mxgraph.flowchart.predefined_process")
                    nodo.Gescom = new PasoImp { Nombre = nodo.Nombre, Externo = true };
            }
            else { noGescom++; continue; }                     // imágenes, íconos u otras figuras
            nodos[cl.Id] = nodo;
        }
        if (etiquetasLibres > 0) borrador.NoSeUsan.Add($"{etiquetasLibres} texto(s) sueltos del dibujo (notas)");
        if (noGescom > 0) borrador.NoSeUsan.Add($"{noGescom} figura(s) que no son de un flujograma (imágenes, íconos u otras)");
        // A pass-through node left at this point means the drawing had a materials or data symbol,
        // reported once.
        if (nodos.Values.Any(n => n.Tipo == "PASO"))
            borrador.NoSeUsan.Add("la entrada de materiales (en Gescom sale de la receta de cada producto)");

        Ordenar(borrador, nodos, aristas);
        return borrador;
    }

    /// <summary>
    /// Terminal means a flowchart terminator, start or event shape, an ellipse, or a rounded
    /// rectangle with arcSize of at least 40: rounded=1;arcSize=50 counts, arcSize=10 does not.
    /// </summary>
    private static bool EsTerminal(Dictionary<string, string> st, string forma) =>
        forma is "mxgraph.flowchart.terminator" or "mxgraph.flowchart.start_1"
            or "mxgraph.flowchart.start_2" or "ellipse" or "mxgraph.bpmn.event"
        || st.ContainsKey("ellipse")
        || (st.TryGetValue("rounded", out var r) && r == "1"
            && st.TryGetValue("arcSize", out var a) && double.TryParse(a, NumberStyles.Float, Inv, out var n)
            && n >= 40);

    /// <summary>
    /// Splits a draw.io style into keys and values at the first '=':
    /// "rhombus;whiteSpace=wrap;html=1" gives rhombus with an empty value, whiteSpace=wrap and
    /// html=1. A repeated key keeps its first value.
    /// </summary>
    private static Dictionary<string, string> Estilo(string s) =>
        s.Split(';', StringSplitOptions.RemoveEmptyEntries)
         .Select(p => p.Split('=', 2))
         .GroupBy(p => p[0].Trim())
         .ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1].Trim() : "");

    /// <summary>El dibujo comprimido: Base64, luego DEFLATE y URL-encode (formato estándar de draw.io).</summary>
    private static XElement Descomprimir(string texto)
    {
        // Reverses draw.io's compressed page: Base64 text to bytes, raw DEFLATE to text, then URL
        // decoding to the XML of the mxGraphModel.
        try
        {
            var bruto = Convert.FromBase64String(texto.Trim());
            using var crudo = new MemoryStream(bruto);
            using var z = new System.IO.Compression.DeflateStream(crudo, System.IO.Compression.CompressionMode.Decompress);
            using var lector = new StreamReader(z, Encoding.UTF8);
            var adentro = Uri.UnescapeDataString(lector.ReadToEnd());
            return XElement.Parse(adentro);
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or System.Xml.XmlException)
        {
            // Bad Base64, bad deflate data or bad XML all end in one FormatException that tells
            // how to save the drawing uncompressed.
            throw new FormatException("No se pudo abrir la página del draw.io (viene comprimida de una forma desconocida). En draw.io usa Archivo → Propiedades → desmarca «Comprimido» y guarda de nuevo.");
        }
    }

    /// <summary>Quita el formato de una etiqueta y la pone en una sola línea.</summary>
    private static string Limpiar(string s) => string.Join(" ", LimpiarLineas(s));

    /// <summary>Renglones reales de una etiqueta de draw.io (sin formato, sin renglón vacío).</summary>
    private static List<string> LimpiarLineas(string s)
    {
        // Line breaks in HTML labels (br, closing div, p, li) become newlines, then the remaining
        // tags are removed and entities decoded.
        if (string.IsNullOrEmpty(s)) return new List<string>();
        s = Regex.Replace(s, @"<\s*(br|/div|/p|/li)\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<[^>]+>", "");
        // Non-breaking spaces become spaces, so the export's indented "&nbsp;&nbsp;&nbsp;◦ sub"
        // collapses to "◦ sub" after trimming; Ordenar relies on that marker for sub-tasks.
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        // Whitespace runs collapse to one space and empty lines are dropped: "<b>1.
        // Corte</b><br>Sierra" gives "1. Corte" and "Sierra".
        return s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim())
                .Where(l => l.Length > 0).ToList();
    }

    /// <summary>Pone los pasos en el orden del proceso (desde el inicio).</summary>
    private static void Ordenar(Borrador b, Dictionary<string, Nodo> nodos, List<Arista> todas)
    {
        // las asociaciones (notas) no son flujo
        var flujo = todas.Where(a => a.Nombre != "~" && nodos.ContainsKey(a.De) && nodos.ContainsKey(a.A)).ToList();

        // a dónde sale cada decisión (para contar en cuántos caminos reparte el trabajo)
        var rotulos = flujo.Where(a => nodos[a.De].Tipo == "DECISION")
            .GroupBy(a => a.De)
            .ToDictionary(g => g.Key, g => g.Select(a => a.A).Distinct().ToList());

        // los pasos que Gescom no usa (materiales, esperas, paralelos) se saltan: lo que
        // entraba a ellos sigue directo a lo que salía
        foreach (var paso in nodos.Values.Where(n => n.Tipo == "PASO").ToList())
        {
            // Each predecessor is joined to each successor, keeping the outgoing label or else the
            // incoming one: Inicio → Materiales → Corte becomes Inicio → Corte.
            var entra = flujo.Where(a => a.A == paso.Id).ToList();
            var sale = flujo.Where(a => a.De == paso.Id).ToList();
            flujo.RemoveAll(a => a.A == paso.Id || a.De == paso.Id);
            foreach (var subir in entra)
                foreach (var bajar in sale)
                {
                    if (subir.De == bajar.A) continue;                     // sin lazo sobre sí mismo
                    var nombre = bajar.Nombre.Length > 0 ? bajar.Nombre : subir.Nombre;
                    flujo.Add(new Arista(subir.De, bajar.A, nombre));
                }
            // The pass-through is removed from the nodes, so the walk below never meets it.
            nodos.Remove(paso.Id);
        }
        // las notas («se registra») pasan como controles al nodo al que están unidas
        foreach (var doc in nodos.Values.Where(n => n.Tipo == "DOCUMENTO").ToList())
        {
            // Looks at all edges, associations included, and takes the first other node linked to
            // the note; its lines go to the front of that node's lines with an "@control " prefix.
            var salida = todas.Where(a => a.De == doc.Id || a.A == doc.Id).Select(a => a.De == doc.Id ? a.A : a.De)
                .FirstOrDefault(id => nodos.ContainsKey(id) && id != doc.Id);
            if (salida is not null)
                nodos[salida].Lineas.InsertRange(0, doc.Lineas.Select(l => "@control " + l));
            // The note's own flow edges are removed so it cannot appear in the walk.
            flujo.RemoveAll(a => a.De == doc.Id || a.A == doc.Id);
            nodos.Remove(doc.Id);
        }

        // Outgoing edges per node for the walk below; nodes with none have no entry.
        var salidaDe = flujo.GroupBy(a => a.De).ToDictionary(g => g.Key, g => g.ToList());
        // Start is the INICIO nearest the top-left by x + y, else the top-most, left-most node
        // with no incoming flow, else the top-most, left-most node of all.
        var inicio = nodos.Values.Where(n => n.Tipo == "INICIO").OrderBy(n => n.X + n.Y).FirstOrDefault()
            ?? nodos.Values.OrderBy(n => n.Y).ThenBy(n => n.X)
                 .FirstOrDefault(n => !flujo.Any(a => a.A == n.Id))
            ?? nodos.Values.OrderBy(n => n.Y).ThenBy(n => n.X).First();

        // recorrido por las flechas; si el dibujo vuelve a un paso ya puesto, esa flecha es
        // una vuelta (la repetición de un control) y no se sigue
        var orden = new List<Nodo>();
        var estado = new Dictionary<string, int>();           // 1 = en recorrido, 2 = terminado
        var vueltas = new List<Arista>();

        // Depth-first walk that appends each node after its successors; reversing the list at the
        // end gives process order. An edge into a node still in progress (state 1) goes back up
        // the current path and is stored as a loop, while an edge into a finished node is ignored.
        void Recorrer(Nodo n)
        {
            estado[n.Id] = 1;
            // Branches are sorted with repeat-like labels (EsNo) last, then by target position,
            // then by original order.
            var salen = (salidaDe.TryGetValue(n.Id, out var s) ? s : new List<Arista>())
                .Select((a, i) => (a, i)).OrderBy(x => EsNo(x.a.Nombre) ? 1 : 0)
                .ThenBy(x => nodos[x.a.A].Y).ThenBy(x => nodos[x.a.A].X).ThenBy(x => x.i)
                .Select(x => x.a);
            // Walking the sorted list backwards visits the main branch last, so its nodes sit
            // right after the decision once the list is reversed.
            foreach (var a in salen.Reverse())                 // al revés: el principal (sí/ok) queda primero
            {
                // Example: Corte → Control, Control "Sí" → Pulido, Control "No" → Corte. At
                // Control the "No" edge meets Corte in progress and becomes a loop; Pulido is
                // walked; post-order Fin, Pulido, Control, Corte, Inicio reverses to Inicio,
                // Corte, Control, Pulido, Fin.
                if (!estado.TryGetValue(a.A, out var e)) Recorrer(nodos[a.A]);
                else if (e == 1) vueltas.Add(a);               // vuelta: la repetición del control
            }
            estado[n.Id] = 2;
            orden.Add(n);
        }
        Recorrer(inicio);
        // Nodes the walk did not reach are walked in position order, and each unreached step gets
        // a warning.
        foreach (var n in nodos.Values.Where(n => !estado.ContainsKey(n.Id))
                     .OrderBy(n => n.Y).ThenBy(n => n.X).ToList())
        {
            if (estado.ContainsKey(n.Id)) continue;           // ya lo alcanzó el recorrido de otro suelto
            if (n.Tipo == "PROCESO") b.Avisos.Add($"«{n.Nombre}» no está unida al resto con flechas: quedó al final del camino.");
            Recorrer(n);
        }
        orden.Reverse();

        // anterior is the last step built, the one a following decision attaches its controls to;
        // previoPaso is its node, used to tell whether a loop returns further back.
        PasoImp? anterior = null;
        Nodo? previoPaso = null;
        foreach (var n in orden)
        {
            switch (n.Tipo)
            {
                case "PROCESO":
                    var paso = n.Gescom ?? new PasoImp();
                    // The name in the extension data wins over the shape label.
                    paso.Nombre = n.Gescom?.Nombre is { Length: > 0 } gx ? gx : n.Nombre;
                    // The lane supplies the machine when the data has none, except the export's
                    // own lane for steps without a machine.
                    if (paso.Maquina.Length == 0 && n.Carril.Length > 0 && !n.Carril.Equals("Sin máquina asignada", StringComparison.OrdinalIgnoreCase))
                        paso.Maquina = n.Carril;
                    // Tasks come from label lines when there is no extension data, or when it has
                    // no tasks and the file was not exported here.
                    if (n.Gescom is null || (n.Gescom.Tareas.Count == 0 && !b.DeGescom))
                        foreach (var l in n.Lineas.Where(l => !l.StartsWith("@control ")))
                        {
                            // los renglones de máquina y tiempo que escribe Gescom no son tareas;
                            // con muchos renglones solo cuentan los de lista (viñeta o número)
                            var viene = Regex.IsMatch(l, @"^(\s*[-•*◦]|\s*\d+[.)])\s*");
                            var texto = Regex.Replace(l, @"^(\s*[-•*◦]|\s*\d+[.)])\s*", "").Trim();
                            // Lines the export writes for machine and time are not tasks, nor is
                            // text under two characters; with more than eight lines only bulleted
                            // or numbered ones count.
                            if (l.StartsWith("Máquina o puesto:") || l.StartsWith("Tiempo:") || texto.Length < 2) continue;
                            if (!viene && n.Lineas.Count > 8) continue;     // descripción suelta, no lista
                            // A line starting with spaces or with ◦ is a sub-task of the last
                            // top-level task: "• Cortar" then "◦ Medir" give Cortar and Medir
                            // under Cortar.
                            paso.Tareas.Add(new TareaImp(texto,
                                l.StartsWith("   ") || l.StartsWith("◦")
                                    ? paso.Tareas.LastOrDefault(x => x.Padre is null)?.Nombre : null));
                        }
                    // Note lines become controls through LeerControl, where l[9..] drops the
                    // nine-character "@control " prefix, and only when the step has no controls
                    // yet or no extension data.
                    foreach (var l in n.Lineas.Where(l => l.StartsWith("@control ")))
                        if (paso.Controles.Count == 0 || n.Gescom is null)
                            paso.Controles.Add(LeerControl(l[9..]));
                    b.Pasos.Add(paso);
                    anterior = paso;
                    previoPaso = n;
                    break;
                case "DECISION":
                    // vuelta is the loop edge out of this decision, if any; ramas counts distinct
                    // targets that are not loops, so a yes/no diamond whose no-branch returns
                    // gives 1.
                    var vuelta = vueltas.FirstOrDefault(v => v.De == n.Id);
                    var ramas = rotulos.TryGetValue(n.Id, out var destinos)
                        ? destinos.Count(t => !vueltas.Any(v => v.De == n.Id && v.A == t)) : 0;
                    // A decision with no step before it has nothing to control, so it only
                    // produces a warning.
                    if (anterior is null)
                    { b.Avisos.Add($"La decisión «{n.Nombre}» está antes de cualquier etapa: no se usó."); break; }
                    // A decision is a control of the previous step when it has a loop, attached
                    // notes or a question-like name; it adds controls only when that step has none
                    // or the file was not exported here.
                    if (vuelta is not null
                        || (n.Lineas.Any(l => l.StartsWith("@control ")) || EsPregunta(n.Nombre)))
                    {
                        // la repetición vuelve al paso evaluado («No»); en Gescom el control
                        // repite siempre la etapa justo de antes
                        if (anterior.Controles.Count == 0 || !b.DeGescom)
                        {
                            // Note lines come first, skipping names the step already has
                            // (case-insensitive).
                            var controles = n.Lineas.Where(l => l.StartsWith("@control "))
                                .Select(l => LeerControl(l[9..])).ToList();
                            // Without note lines the diamond text becomes a yes/no control with ¿
                            // and ? trimmed, e.g. "¿Color parejo?" gives "Color parejo"; a generic
                            // text gives "Revisión de" plus the step name in lower case instead.
                            if (controles.Count > 0)
                            {
                                if (!b.DeGescom || anterior.Controles.Count == 0)
                                    anterior.Controles.AddRange(controles.Where(c =>
                                        !anterior.Controles.Any(o => o.Nombre.Equals(c.Nombre, StringComparison.OrdinalIgnoreCase))));
                            }
                            else if (!EsGenerica(n.Nombre))
                                anterior.Controles.Add(new ControlImp(n.Nombre.Trim('¿', '?', ' '), false, "", null, null));
                            else
                                anterior.Controles.Add(new ControlImp("Revisión de " + anterior.Nombre.ToLowerInvariant(), false, "", null, null));
                        }
                        // Warns when the repeat branch returns to a step other than the one just
                        // before the decision.
                        if (vuelta is not null && nodos.TryGetValue(vuelta.A, out var atras) && !ReferenceEquals(atras, previoPaso) && atras.Tipo == "PROCESO")
                            b.Avisos.Add($"El «No» de «{n.Nombre}» vuelve a «{atras.Nombre}», más atrás: en Gescom el control repite la etapa anterior («{anterior.Nombre}»).");
                    }
                    // More than one non-loop branch means real alternative paths, which are laid
                    // out in a row and warned about.
                    if (ramas > 1)
                        b.Avisos.Add($"La decisión «{n.Nombre}» reparte el trabajo en {ramas} caminos: Gescom hace una sola línea, así que se pusieron en fila. Si son productos distintos, crea un camino para cada uno.");
                    break;
            }
        }

        // un control «de medida» sin mínimo ni máximo pasa a «se mira» (sí/no)
        foreach (var p in b.Pasos)
            foreach (var c in p.Controles.Where(c => c.EsMedida && c.Minimo is null && c.Maximo is null).ToList())
            {
                // A measure control without minimum or maximum becomes yes/no through a record
                // copy put back at the same index, with a warning asking for the range.
                p.Controles[p.Controles.IndexOf(c)] = c with { EsMedida = false };
                b.Avisos.Add($"El control «{c.Nombre}» no trae rango: entra como «se mira» (sí/no); ponle su mínimo y máximo si se mide.");
            }
    }

    /// <summary>
    /// Repeat branch labels: text starting with no, rechaz, falla or reproces, case-insensitive,
    /// e.g. "No: se repite".
    /// </summary>
    private static bool EsNo(string s) => Regex.IsMatch(s, @"^\s*(no|rechaz|falla|reproces)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Question-like: any '?' or one of the listed words standing alone.
    /// </summary>
    private static bool EsPregunta(string s) => s.Contains('?') ||
        Regex.IsMatch(s, @"\b(control|inspecci|revis|cumple|ok|aprueba|calidad|pasa)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Generic: the whole text without ¿, ? and spaces is one of the listed phrases, or it is under
    /// three characters.
    /// </summary>
    private static bool EsGenerica(string s) =>
        Regex.IsMatch(s.Trim('¿', '?', ' '), @"^(pasa el control|ok|cumple|aprueba|está bien|esta bien|conforme|calidad)$", RegexOptions.IgnoreCase)
        || s.Trim().Length < 3;

    /// <summary>Control del dibujo: «texto (mín a máx unidad)» o «texto (sí / no)».</summary>
    private static ControlImp LeerControl(string texto)
    {
        // Drops bullets so note lines and "@control" lines read the same way.
        texto = texto.Trim().TrimStart('•', '-', '*').Trim();
        static double? Num(string s)
        {
            s = s.Trim();
            // Empty or a dash means no limit. Numbers are read first in local style, with dots as
            // thousands and comma as decimal, so "1.234,5" gives 1234.5 and "7,5" gives 7.5; plain
            // invariant parsing is the fallback.
            return s is "—" or "-" or "" ? null
                : double.TryParse(s.Replace(".", "").Replace(',', '.'), NumberStyles.Float, Inv, out var d)
                    ? d
                    : double.TryParse(s, NumberStyles.Float, Inv, out var d2) ? d2 : null;
        }

        // Pattern "name (low a high unit)": "Temperatura (60 a 80 °C)" gives name Temperatura,
        // limits 60 and 80 and unit °C; a dash leaves one side open, as in "(— a 80 g)".
        var m = Regex.Match(texto, @"^(?<n>.+?)\s*\((?<a>[—\-\d.,]+)\s*a\s*(?<b>[—\-\d.,]+)\s*(?<u>[^)]*)\)\s*$");
        if (m.Success)
        {
            var a = Num(m.Groups["a"].Value);
            var b = Num(m.Groups["b"].Value);
            // It counts as a measure when at least one limit was read.
            return new ControlImp(m.Groups["n"].Value.Trim(), a is not null || b is not null, m.Groups["u"].Value.Trim(), a, b);
        }
        // Anything else is a yes/no control, with a trailing "(sí/no)" or "(si / no)" cut from the
        // name.
        return new ControlImp(Regex.Replace(texto, @"\s*\((sí\s*/\s*no|si\s*/\s*no)\)\s*$", "", RegexOptions.IgnoreCase).Trim(), false, "", null, null);
    }

    /// <summary>Para pintar el flujo en la ventana y marcar qué etapas y máquinas existen ya.</summary>
    public static List<VistaPaso> Vista(Borrador b)
    {
        // Stage and machine names already in the catalogs, compared case-insensitively, let the
        // window mark each step as existing or new.
        var etapas = FabricaService.Etapas(false).Select(e => e.Nombre)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var centros = IndustriaService.Centros(false).Select(c => c.Nombre)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Numbers are 1-based; a step with no machine is never marked as having an existing
        // machine.
        return b.Pasos.Select((p, i) => new VistaPaso(i + 1, p,
            etapas.Contains(p.Nombre),
            p.Maquina.Length > 0 && centros.Contains(p.Maquina))).ToList();
    }

    /// <summary>Crea el camino nuevo con el flujo que dejó la importación.</summary>
    public static (long PerfilId, string? Error, List<string> Avisos) Aplicar(Borrador b, string nombreCamino)
    {
        var avisos = new List<string>();
        nombreCamino = (nombreCamino ?? "").Trim();
        // Validation returns an error without changes for a name under two characters, a name
        // another path already uses (case-insensitive) or a draft with no steps.
        if (nombreCamino.Length < 2)
            return (0, "Ponle un nombre al camino.", avisos);
        if (PerfilesFabricaService.Perfiles(false).Any(p => p.Nombre.Equals(nombreCamino, StringComparison.OrdinalIgnoreCase)))
            return (0, $"Ya hay un camino llamado «{nombreCamino}»: cámbiale el nombre al importado.", avisos);
        if (b.Pasos.Count == 0)
            return (0, "El archivo no trae etapas.", avisos);

        // Steps whose name is in the stage catalog reuse that stage by id; the others are created
        // by name.
        var catalogo = FabricaService.Etapas(false).ToDictionary(e => e.Nombre, e => e, StringComparer.OrdinalIgnoreCase);

        var (perfilId, error) = EditorProcesoService.CrearCamino(nombreCamino,
            catalogo.TryGetValue(b.Pasos[0].Nombre, out var e0) ? e0.Id : null, b.Pasos[0].Nombre);
        if (error is not null) return (0, error, avisos);
        // Remaining steps are inserted at positions 1, 2 and so on; on the first failure the path
        // stays created up to the step before, and its id is returned along with the error.
        for (int i = 1; i < b.Pasos.Count; i++)
        {
            var (_, err) = EditorProcesoService.InsertarEtapa(perfilId, i,
                catalogo.TryGetValue(b.Pasos[i].Nombre, out var ei) ? ei.Id : null, b.Pasos[i].Nombre);
            if (err is not null) return (perfilId, $"Se creó el camino hasta «{b.Pasos[i - 1].Nombre}», pero «{b.Pasos[i].Nombre}» no se pudo agregar: {err}", avisos);
        }

        // Path steps are read back and paired with draft steps by position to get each stage id.
        var pasos = EditorProcesoService.Pasos(perfilId);
        var centros = IndustriaService.Centros(false);
        for (int i = 0; i < b.Pasos.Count && i < pasos.Count; i++)
        {
            var p = b.Pasos[i];
            var idEtapa = pasos[i].Etapa.Id;
            // Existing stages are left untouched because other paths share them; only new stages
            // get machine, time, tasks and controls.
            if (catalogo.ContainsKey(p.Nombre))
            {
                avisos.Add($"«{p.Nombre}» ya existía: se usó tal como está (sus datos no se cambian porque otros caminos la usan).");
                continue;
            }

            if (p.Maquina.Length > 0 || p.Externo)
            {
                // An external step with no machine gets a center named after the step plus
                // "(servicio externo)".
                var nombreM = p.Maquina.Length > 0 ? p.Maquina : p.Nombre + " (servicio externo)";
                var m = centros.FirstOrDefault(c => c.Nombre.Equals(nombreM, StringComparison.OrdinalIgnoreCase));
                // A known center is assigned by id; an unknown one is created with the EXTERNO or
                // MAQUINA kind.
                var (_, errM) = m is null
                    ? EditorProcesoService.AsignarMaquina(idEtapa, null, nombreM, p.Externo ? "EXTERNO" : "MAQUINA")
                    : EditorProcesoService.AsignarMaquina(idEtapa, m.Id, "", "MAQUINA");
                if (errM is not null) avisos.Add($"«{p.Nombre}»: no se pudo asignar «{nombreM}» ({errM}).");
                else if (m is null)
                {
                    avisos.Add("Máquina o puesto nuevo: «" + nombreM + "»" + (p.Externo ? " (servicio externo: falta indicar el proveedor)" : " (8 h × 5 días; ajústalo en Máquinas y puestos)") + ".");
                    // Reloads the centers so a later step naming the same new machine finds it
                    // instead of creating it again.
                    centros = IndustriaService.Centros(false);  // la nueva ya entra en la lista
                }
            }
            // Time is saved only when at least one value is positive; a missing value is sent as
            // 0.
            if ((p.Minutos is > 0) || (p.Preparacion is > 0))
                EditorProcesoService.GuardarTiempo(idEtapa, p.Minutos ?? 0, p.Preparacion ?? 0);

            // Top-level tasks go first and their ids are kept by name; sub-tasks then look up
            // their parent's id by name, and one whose parent failed or is unknown is sent with a
            // null parent.
            var tareasPorNombre = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in p.Tareas.Where(t => t.Padre is null))
            {
                var (id, err) = EditorProcesoService.AgregarTarea(idEtapa, t.Nombre, 0, null);
                if (err is null) tareasPorNombre[t.Nombre] = id;
            }
            foreach (var t in p.Tareas.Where(t => t.Padre is not null))
                EditorProcesoService.AgregarTarea(idEtapa, t.Nombre, 0,
                    t.Padre is not null && tareasPorNombre.TryGetValue(t.Padre, out var padre) ? padre : null);

            foreach (var c in p.Controles)
            {
                // A control is stored as a measure only when marked so and given a limit,
                // otherwise its limits are dropped; names under three characters get "Revisión "
                // in front.
                var bien = c.EsMedida && (c.Minimo is not null || c.Maximo is not null);
                var nombre = c.Nombre.Length >= 3 ? c.Nombre : "Revisión " + c.Nombre;
                var err = EditorProcesoService.AgregarControl(idEtapa, nombre, bien,
                    c.Unidad, bien ? c.Minimo : null, bien ? c.Maximo : null);
                if (err is not null) avisos.Add($"El control «{nombre}» de «{p.Nombre}» no se pudo crear: {err}");
            }
        }

        // The summary line goes ahead of the per-step notices.
        avisos.Insert(0, $"Camino «{nombreCamino}» creado con {b.Pasos.Count} etapa(s) desde un archivo {b.Formato}.");
        // Records the import in the plant log with the path name and step count.
        BitacoraPlanta.Anotar("Importó un camino", "Proceso", nombreCamino, $"{b.Pasos.Count} etapa(s) desde {b.Formato}");
        return (perfilId, null, avisos);
    }

    /// <summary>Las tareas a JSON estable (nombre + nombre del padre).</summary>
    private static string TareasJson(EditorProcesoService.Paso p) =>
        JsonSerializer.Serialize(p.Tareas.Select(t => new
        {
            t.Nombre,
            Padre = t.PadreId is null ? null
                : p.Tareas.FirstOrDefault(x => x.Id == t.PadreId)?.Nombre,
        }));

    /// <summary>Los controles a JSON estable (para ida y vuelta sin perder nada).</summary>
    private static string ControlesJson(EditorProcesoService.Paso p) =>
        JsonSerializer.Serialize(p.Controles.Select(c =>
            new { c.Nombre, c.EsMedida, c.Unidad, c.Minimo, c.Maximo }));

    /// <summary>Una línea por control para la nota del dibujo.</summary>
    private static string ControlTxt(CalidadService.Punto c) =>
        c.Nombre + (c.EsMedida ? " (" + c.RangoTxt + ")" : " (sí/no)");

    /// <summary>Cuenta y arma lo que viaja en UN camino, listo para los formatos de intercambio.</summary>
    private static DatosCamino Datos(long perfilId)
    {
        // Loads one path for export; a missing id throws InvalidOperationException.
        var perfil = PerfilesFabricaService.Perfiles(false).FirstOrDefault(p => p.Id == perfilId)
            ?? throw new InvalidOperationException("Ese camino ya no existe.");
        string materiales;
        // A connection is opened just to read the materials text and is closed before the steps
        // are loaded.
        using (var cn = Db.Open())
            materiales = EditorProcesoService.Materiales(cn, perfilId);
        return new DatosCamino(
            perfil.Nombre,
            EditorProcesoService.Pasos(perfilId),
            materiales);
    }

    /// <summary>
    /// Name, ordered steps and materials text of one path, as both exporters consume them.
    /// </summary>
    private sealed record DatosCamino(string Nombre, List<EditorProcesoService.Paso> Pasos, string Materiales);

    /// <summary>Los dos formatos con que el técnico puede llevarse un camino.</summary>
    public const string Bpmn = "BPMN", Drawio = "DRAWIO";

    /// <summary>Un camino a archivo: <c>.bpmn</c> (BPMN 2.0) o <c>.drawio</c> (draw.io), en la carpeta indicada. Devuelve la ruta.</summary>
    public static string Exportar(long perfilId, string formato, string carpeta)
    {
        // Datos here supplies the name for the file; any format value other than DRAWIO gives
        // BPMN.
        var d = Datos(perfilId);
        var (contenido, extension) = formato == Drawio
            ? (ExportarDrawio(perfilId), ".drawio")
            : (ExportarBpmn(perfilId), ".bpmn");
        Directory.CreateDirectory(carpeta);
        // Invalid file name characters become underscores: "Pan/Queso" gives "Proceso Pan_Queso".
        var nombre = string.Join("_", ("Proceso " + d.Nombre).Split(Path.GetInvalidFileNameChars())).Trim();
        var ruta = Carpetas.RutaLibreEn(carpeta, nombre + extension);
        // Written as UTF-8 without a byte order mark, matching the declaration Escribir leaves.
        File.WriteAllText(ruta, contenido, new UTF8Encoding(false));
        return ruta;
    }

    // ================  Importar un BPMN o un draw.io  ================
    // Toma el archivo y arma un «Borrador» con las etapas en orden y todo lo que no tuvo
    // dónde entrar. La ventana se lo muestra al técnico y el camino se crea al confirmar (Aplicar).

    public sealed class Borrador
    {
        /// <summary>
        /// Name offered for the new path; Leer fills it from the file or falls back to the file
        /// name.
        /// </summary>
        public string Nombre { get; set; } = "";
        /// <summary>
        /// "BPMN 2.0" or "draw.io", used in Aplicar's summary and log entry.
        /// </summary>
        public string Formato { get; set; } = "";
        /// <summary>El archivo lo hizo Gescom (atributo exporter, espacio de nombres propio o marca del camino en draw.io).</summary>
        public bool DeGescom { get; set; }
        /// <summary>
        /// Steps in process order as Ordenar built them, with names made unique by Leer.
        /// </summary>
        public List<PasoImp> Pasos { get; } = new();
        /// <summary>Lo que el dibujo trae y Gescom no modela. Se avisa en vez de perderse en silencio.</summary>
        public List<string> NoSeUsan { get; } = new();
        /// <summary>
        /// Notices about what reading changed, such as renamed, reordered, merged or flattened
        /// steps.
        /// </summary>
        public List<string> Avisos { get; } = new();
    }

    public sealed class PasoImp
    {
        public string Nombre { get; set; } = "";
        /// <summary>
        /// Empty when no machine is known; Aplicar assigns a machine only when this is set or the
        /// step is external.
        /// </summary>
        public string Maquina { get; set; } = "";
        /// <summary>Etapa de servicio externo (la planta no la hace).</summary>
        public bool Externo { get; set; }
        /// <summary>
        /// Minutes per unit; null when the file does not say.
        /// </summary>
        public double? Minutos { get; set; }
        /// <summary>
        /// Minutes per order for setup; null when the file does not say.
        /// </summary>
        public double? Preparacion { get; set; }
        public List<TareaImp> Tareas { get; } = new();
        public List<ControlImp> Controles { get; } = new();
    }

    /// <param name="Unidad">«°C», «g», «ph»… (vacío si es «bien/mal»).</param>
    /// <param name="EsMedida">false = se mira (sí/no).</param>
    public sealed record ControlImp(string Nombre, bool EsMedida, string Unidad, double? Minimo, double? Maximo);

    /// <summary>
    /// Padre holds the parent task's name, not an id; Aplicar resolves it after creating the
    /// top-level tasks.
    /// </summary>
    public sealed record TareaImp(string Nombre, string? Padre = null);

    /// <summary>Una etapa para pintar en la ventana: número, datos y si la etapa y la máquina ya existen.</summary>
    public sealed record VistaPaso(int Numero, PasoImp Paso, bool EtapaExiste, bool MaquinaExiste);

    /// <summary>
    /// Import node whose Tipo is INICIO, FIN, PROCESO, DECISION, DOCUMENTO or PASO; PASO and
    /// DOCUMENTO nodes are folded away in Ordenar.
    /// </summary>
    private sealed class Nodo
    {
        public string Id = "", Tipo = "", Nombre = "", Carril = "";
        public double X, Y;
        /// <summary>
        /// Step data from the file's own extension, when present.
        /// </summary>
        public PasoImp? Gescom;
        public List<string> Lineas = new();
    }
    /// <summary>
    /// Directed edge between node ids; a Nombre of "~" marks an association rather than flow.
    /// </summary>
    private sealed record Arista(string De, string A, string Nombre);
}
