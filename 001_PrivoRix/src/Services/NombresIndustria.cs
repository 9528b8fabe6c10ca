/*
 * Gives each screen of the program a friendly name, an area of the plant and a help text, all
 * looked up by the screen's technical title. The six Area records describe the areas by key. The
 * Mapa dictionary ties each title to a Nombre, and De, Amable, AreaDe and PantallasDe all read it.
 * The Ayudas dictionary is separate and is reached only through AyudaDe, so a screen can have a
 * name without help or the reverse. Both dictionaries compare keys ordinally, so a title must
 * match exactly, with accents, case and spaces as written. Unknown input never throws:
 * AreaPorClave returns the Producir area (Areas[1]), AreaDe returns Producir, and De and AyudaDe
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Nombres y descripciones de cada pantalla, escritos en el lenguaje de la persona que
/// trabaja en la fábrica. El nombre técnico de la pantalla se guarda al lado del nombre amable.
///
/// Cada pantalla pertenece a un área de la fábrica y trae un resumen, para qué sirve y ejemplos
/// de distintos rubros.
/// </summary>
public static class NombresIndustria
{
    /// <summary>Un área de la fábrica: sirve de título y de filtro, con su ícono, su color y su frase.</summary>
    public sealed record Area(string Clave, string Titulo, string Icono, string Color, string Frase);

    /// <summary>Lo que se le llama cada pantalla a la persona: la palabra corta, el nombre técnico y su área.</summary>
    public sealed record Nombre(string Amable, string Tecnico, string Area);

    /// <summary>Qué es cada pantalla, para qué sirve y ejemplos con el lenguaje de su rubro.</summary>
    public sealed record Ayuda(string Que, string ParaQue, string[] Ejemplos);

    /// <summary>
    /// Las seis áreas de la fábrica, en el orden natural de un día de trabajo, con su ícono y su
    /// color con los que cada pantalla hace juego.
    /// </summary>
    public static readonly Area[] Areas =
    [
        new("Planificar", "Planificar", "IconCalendario", "#2E86C1",
            "Qué fabricar, cuándo y con qué materiales"),
        new("Producir", "Producir", "IconProduccion", "#E67E22",
            "Lo que se está haciendo ahora en la planta"),
        new("Calidad", "Calidad", "IconEscudoOk", "#27AE60",
            "Que salga bien a la primera"),
        new("Mantener", "Mantener", "IconOpciones", "#8E44AD",
            "Máquinas, moldes y energía a punto"),
        new("Personas", "Personas", "IconPersonasLista", "#16A085",
            "Quién sabe hacer qué y cómo le va al equipo"),
        new("Mejorar", "Mejorar", "IconTendencia", "#C9A100",
            "Hacerlo cada día más rápido y más barato"),
    ];

    // Las palabras que se repiten en muchas pantallas se nombran una sola vez, para que en todas
    // suenen igual y para que, si alguien prefiere otra manera de decir una cosa, el cambio rija
    // de punta a punta.
    public const string Planificar = "Planificar";
    /// <summary>
    /// Producir is both the key of Areas[1] and the fallback that AreaDe returns for a title it
    /// cannot place. For example, "Planta" is matched directly, and "Tu planta hoy" is in Mapa with
    /// an empty area, which fails the Length &gt; 0 test and so also yields Producir. PantallasDe
    /// compares Nombre.Area with == against the key it receives. If this value stops matching the
    /// Clave "Producir" written in Areas, then PantallasDe(area.Clave) no longer finds the
    /// production screens, and AreaPorClave(Producir) silently falls back to Areas[1].
    /// </summary>
    public const string Producir = "Producir";
    /// <summary>
    /// Calidad is the area label of the quality screens. The same text is also the literal key of
    /// the inspection screen in Mapa and in Ayudas, and there it is written as a string, not as
    /// this constant. Changing the constant moves the area label, but callers must still pass
    /// "Calidad" to reach that screen's name and help. The Clave in Areas must also be changed with
    /// it, or the filter by area no longer matches.
    /// </summary>
    public const string Calidad = "Calidad";
    /// <summary>
    /// Mantener labels maintenance, tooling, OEE, energy and sensor screens. It must equal the
    /// Clave of the fourth Area record, because PantallasDe and AreaPorClave compare these strings
    /// ordinally. A mismatch makes AreaPorClave fall back to the Producir area instead of failing.
    /// </summary>
    public const string Mantener = "Mantener";
    /// <summary>
    /// Personas is the area returned for the "Rendimiento por operario" title by the explicit arm
    /// in AreaDe. That title is not in Mapa, so PantallasDe(Personas) does not list it, even though
    /// AreaDe places it in this area. The text must equal the fifth Area record's Clave for lookups
    /// by key to find this area.
    /// </summary>
    public const string Personas = "Personas";
    /// <summary>
    /// Mejorar is what AreaDe returns for "Costo real". That title shares a switch arm with
    /// "Rendimiento por operario", and the ordinal Equals check picks Mejorar only for "Costo
    /// real", so the other title gets Personas. Like "Rendimiento por operario", "Costo real" is
    /// absent from Mapa, so PantallasDe(Mejorar) never includes it.
    /// </summary>
    public const string Mejorar = "Mejorar";
    /// <summary>
    /// Practicar is an area label with no matching record in Areas, and it is used only by the
    /// practice-plant entry. AreaPorClave(Practicar) finds no Clave equal to it and returns
    /// Areas[1], the Producir area. PantallasDe(Practicar) still returns that one title, because it
    /// filters Mapa and not Areas.
    /// </summary>
    public const string Practicar = "Practicar";
    /// <summary>
    /// TuPlantaHoy is used as a dictionary key in Mapa, and the same text is written again as that
    /// entry's friendly name. Its area is the empty string, so AreaDe places it under Producir, and
    /// PantallasDe for any of the six area keys leaves it out. It has no entry in Ayudas, so
    /// AyudaDe returns null for it. Because consts are copied into the code that uses them, callers
    /// compiled elsewhere see a new value only after they are rebuilt.
    /// </summary>
    public const string TuPlantaHoy = "Tu planta hoy";
    /// <summary>
    /// MiProceso is the key of the statistical-control screen in both Mapa and Ayudas, and it is
    /// also that screen's friendly name. Changing this text renames the screen and its lookup key
    /// at the same time, so callers must then pass the new title to De, AreaDe and AyudaDe. The old
    /// title would return null, and AreaDe would fall back to Producir for it.
    /// </summary>
    public const string MiProceso = "¿Mi proceso va bien?";

    /// <summary>Área por su clave ("Planificar", "Producir"…); si no la conoce, Producción.</summary>
    public static Area AreaPorClave(string clave) =>
        Areas.FirstOrDefault(a => a.Clave == clave) ?? Areas[1];

    /// <summary>La ayuda de una pantalla por su título técnico; null si no tiene.</summary>
    public static Ayuda? AyudaDe(string titulo) => Ayudas.TryGetValue(titulo, out var a) ? a : null;

    /// <summary>El nombre de una pantalla por su título técnico; null si no está en el mapa.</summary>
    public static Nombre? De(string titulo) => Mapa.TryGetValue(titulo, out var n) ? n : null;

    /// <summary>El nombre amable de una pantalla, o el título tal cual si aún no tiene uno.</summary>
    public static string Amable(string titulo) => De(titulo)?.Amable ?? titulo;

    /// <summary>En qué área está cada pantalla, por su título técnico; si no se sabe, Producción.</summary>
    public static string AreaDe(string titulo) =>
        titulo switch
        {
            "Planta" => Producir,
            "Costo real" or "Rendimiento por operario" => "Costo real".Equals(titulo, StringComparison.Ordinal) ? Mejorar : Personas,
            _ => De(titulo)?.Area is { Length: > 0 } a ? a : Producir,
        };

    /// <summary>Las pantallas de una misma área, con su título técnico: para el botón que las lleva todas juntas.</summary>
    public static IEnumerable<String> PantallasDe(string area) =>
        Mapa.Where(kv => kv.Value.Area == area).Select(kv => kv.Key);

    /// <summary>Cada pantalla, por el título técnico que hoy tiene en el programa.</summary>
    private static readonly Dictionary<string, Nombre> Mapa = new(StringComparer.Ordinal)
    {
        // ─── Área 1 · Planificar
        [TuPlantaHoy] = new("Tu planta hoy", "Resumen de la planta", ""),
        ["Programación de la planta"] = new("Plan de la semana", "Programación de la planta", Planificar),
        ["Plan maestro (MRP II)"] = new("Qué fabricar cada semana", "Plan maestro · MRP II", Planificar),
        ["Ventas y operaciones (S&OP)"] = new("Acuerdo de ventas y fábrica", "Ventas y operaciones · S&OP", Planificar),
        ["Simulación (qué pasa si)"] = new("¿Y si…?", "Simulación", Planificar),
        ["Planificación de materiales"] = new("Materiales que faltan", "Planificación de materiales · MRP", Planificar),
        ["Órdenes de compra"] = new("Pedidos a proveedores", "Órdenes de compra", Planificar),
        ["Kanban de reposición"] = new("Reponer con tarjetas", "Kanban de reposición", Planificar),
        ["Subcontratación"] = new("Trabajos afuera", "Subcontratación", Planificar),

        // ─── Área 2 · Producción
        ["Tablero de la planta"] = new("La planta en vivo", "Tablero de la planta", Producir),
        ["Terminal de planta"] = new("Marcar el avance", "Terminal de planta", Producir),
        ["Pantalla de planta (andon)"] = new("Pantalla para la planta", "Andon", Producir),
        ["Tablet de planta"] = new("Dispositivos de la planta", "Tablets y teléfonos por la red · Android, iPad, iPhone", Producir),
        ["Perfiles y rutas"] = new("Cómo se hace cada producto", "Perfiles y rutas", Producir),
        ["Tareas e instrucciones"] = new("Paso a paso de cada tarea", "Tareas e instrucciones de trabajo", Producir),
        ["Centros de trabajo"] = new("Máquinas y puestos", "Centros de trabajo", Producir),
        ["Balanceo de línea"] = new("Repartir el trabajo", "Balanceo de línea", Producir),
        ["Cambios de ingeniería y documentos"] = new("Cambios y documentos", "Cambios de ingeniería · ECO", Producir),
        ["Diagramas del proceso"] = new("Dibujo del proceso", "Diagramas del proceso", Producir),
        ["Productos a medida"] = new("Productos a medida", "Variantes · configurador · BOM paramétrica", Producir),
        ["Lotes y trazabilidad"] = new("¿De dónde viene cada lote?", "Lotes y trazabilidad", Producir),
        ["Números de serie y garantías"] = new("Números de serie y garantías", "Serialización · garantías", Producir),

        // ─── Área 3 · Calidad
        ["Calidad"] = new("Controles de calidad", "Inspección y no conformidades", Calidad),
        [MiProceso] = new("¿Mi proceso va bien?", "Control estadístico · SPC", Calidad),
        ["Reclamos de clientes (8D)"] = new("Reclamos: resolverlos de raíz", "Reclamos de clientes · 8D", Calidad),
        ["Inocuidad (HACCP y BPM)"] = new("Alimentos seguros", "Inocuidad · HACCP y BPM", Calidad),
        ["Rotulado de alimentos"] = new("Etiqueta nutricional y sellos", "Rotulado · Ley 20.606", Calidad),
        ["Auditorías internas"] = new("Revisiones internas", "Auditorías internas", Calidad),
        ["Calidad de proveedores"] = new("¿Cumplen mis proveedores?", "Calidad de proveedores", Calidad),
        ["Costo de la calidad"] = new("¿Cuánto me cuestan los errores?", "Costo de la calidad", Calidad),
        ["Calidad para clientes exigentes"] = new("Calidad para clientes exigentes", "Plan de control · MSA · PPAP · firma electrónica", Calidad),

        // ─── Área 4 · Mantenimiento y energía
        ["Mantenimiento"] = new("Cuidar las máquinas", "Mantenimiento", Mantener),
        ["Herramentales y moldes"] = new("Moldes y matrices", "Herramentales", Mantener),
        ["Paradas y OEE"] = new("¿Cuánto rinden las máquinas?", "Paradas y OEE", Mantener),
        ["Energía y seguridad"] = new("Energía y seguridad", "Consumo de energía e incidentes", Mantener),
        ["Sensores y máquinas conectadas"] = new("Máquinas conectadas", "Sensores · IoT · MQTT · Modbus", Mantener),
        ["Sensores en vivo"] = new("Sensores en vivo", "Panel de sensores · tablero en vivo", Mantener),

        // ─── Área 5 · Personas y turnos
        ["Atrasos del turno"] = new("¿Quién va atrasado?", "Atrasos del turno · supervisor", Personas),
        ["Jornada de cada persona"] = new("¿Qué hizo cada persona?", "Jornada de cada trabajador", Personas),
        ["Habilidades y turnos"] = new("Quién sabe hacer qué", "Habilidades y turnos", Personas),
        ["Productividad y cumplimiento"] = new("¿Cómo le va al equipo?", "Productividad y cumplimiento", Personas),
        ["Pago a trato"] = new("Pago por pieza", "Pago a trato · destajo", Personas),

        // ─── Área 6 · Mejorar y contabilidad
        ["Mejora continua (SMED y 5S)"] = new("Mejorar cada día", "Mejora continua · SMED y 5S", Mejorar),
        ["Costo estándar vs real"] = new("¿Cuesta lo que debería?", "Costo estándar vs real", Mejorar),
        ["Costos indirectos"] = new("Gastos de la fábrica", "Costos indirectos", Mejorar),
        ["Costos a la contabilidad"] = new("Asientos para el contador", "Costos de producción a la contabilidad", Mejorar),
        ["Aprobaciones y bitácora"] = new("Aprobaciones y bitácora", "Firmas y registro inalterable", Mejorar),
        ["Análisis de fábrica"] = new("Análisis de la fábrica", "Análisis de fábrica", Mejorar),

        // ─── Práctica
        ["Planta de práctica"] = new("Planta de práctica", "Simulador con 15 industrias", Practicar),
    };

    /// <summary>
    /// Por qué sirve cada pantalla y un ejemplo con el lenguaje de su rubro.
    /// </summary>
    private static readonly Dictionary<string, Ayuda> Ayudas = new(StringComparer.Ordinal)
    {
        ["Programación de la planta"] = new(
            Que: "El plan de la semana máquina por máquina: qué orden se hace en cada una y a qué hora, respetando las horas que cada máquina tiene de verdad.",
            ParaQue: "Para saber antes de empezar si vas a cumplir las fechas prometidas, cuál máquina está saturada y qué orden conviene adelantar o mover.",
            Ejemplos: [
                "Panadería|El horno ya tiene 14 horas comprometidas el jueves: el pedido grande del casino conviene hornearlo el miércoles.",
                "Mueblería|La canteadora atrasa 3 pedidos: ves cuáles y en cuánto.",
            ]),
        ["Plan maestro (MRP II)"] = new(
            Que: "Cuánto fabricar de cada producto semana a semana, juntando lo que ya te pidieron con lo que esperas vender (el pronóstico) y el stock que tienes.",
            ParaQue: "Para no fabricar de más ni quedarte corto, y para ver con semanas de anticipación si la planta alcanza a hacerlo todo.",
            Ejemplos: [
                "Cervecería|Con el verano se venden más IPA: el plan sube la producción de noviembre y avisa que los fermentadores no alcanzan.",
                "Alimento animal|Lo pedido más el pronóstico dicen 40 toneladas por semana: el plan reparte la producción.",
            ]),
        ["Ventas y operaciones (S&OP)"] = new(
            Que: "Una reunión mensual guiada: ventas dice cuánto cree vender, la fábrica dice cuánto puede hacer y juntos acuerdan un solo plan.",
            ParaQue: "Para que ventas no prometa lo que la planta no puede hacer, y para decidir a tiempo si hace falta un turno extra, comprar insumos o subir stock.",
            Ejemplos: [
                "Chocolatería|Para Navidad ventas espera el doble: se acuerda adelantar bombones en noviembre.",
                "Plásticos|La fábrica no alcanza con los baldes: se decide un segundo turno en la inyectora.",
            ]),
        ["Simulación (qué pasa si)"] = new(
            Que: "Un «¿y si…?» sin riesgo: cambias algo (más pedidos, una máquina menos, otro turno) y ves qué pasaría con las fechas y la carga, sin tocar nada real.",
            ParaQue: "Para decidir con números antes de comprometerte: aceptar un pedido grande, comprar una máquina o sumar un turno.",
            Ejemplos: [
                "Quesería|¿Y si un supermercado pide 30 % más? Ves que la tina de cuajado se satura el martes.",
                "Metalmecánica|¿Y si se echa a perder la soldadora una semana? Ves qué pedidos se atrasan.",
            ]),
        ["Planificación de materiales"] = new(
            Que: "La lista de los insumos que vas a necesitar para lo que hay que fabricar, contra lo que tienes y lo que ya viene en camino: lo que falta y cuándo pedirlo.",
            ParaQue: "Para no parar la planta por falta de un insumo y no llenar la bodega de cosas que no se van a usar.",
            Ejemplos: [
                "Conservas|Faltan 300 frascos para la mermelada de la próxima semana: hay que pedirlos hoy porque el proveedor demora 5 días.",
                "Cecinas|Te avisa que la tripa alcanza solo hasta el jueves.",
            ]),
        ["Órdenes de compra"] = new(
            Que: "Los pedidos que haces a tus proveedores: qué pediste, a quién, cuánto, para cuándo, y qué ya llegó.",
            ParaQue: "Para saber qué viene en camino, recibir lo que llega sin papeles y que la planificación cuente con eso.",
            Ejemplos: [
                "Panadería|Pediste 40 sacos de harina para el lunes: llegaron 30, quedan 10 pendientes.",
                "Textil|Ves todas las telas pedidas y cuáles vienen atrasadas.",
            ]),
        ["Kanban de reposición"] = new(
            Que: "Tarjetas para reponer sin pensar: cuando un contenedor se vacía, su tarjeta avisa que hay que reponerlo (comprarlo o fabricarlo), siempre la misma cantidad.",
            ParaQue: "Para los insumos de uso diario: nunca se acaban y no hace falta contar la bodega a cada rato.",
            Ejemplos: [
                "Ventanas|Cuando se vacía la caja de tornillos, su tarjeta pasa a «por pedir».",
                "Limpieza|Cada bidón de esencia vacío dispara la compra de uno nuevo.",
            ]),
        ["Subcontratación"] = new(
            Que: "Los trabajos que hace un proveedor afuera (galvanizado, bordado, ahumado…): qué se mandó, cuándo vuelve y si volvió bien.",
            ParaQue: "Para que las órdenes no se pierdan donde el proveedor y para reclamar a tiempo cuando se atrasa.",
            Ejemplos: [
                "Metalmecánica|Mandaste 3 portones a galvanizar: uno debía volver ayer y está marcado en rojo.",
                "Textil|Los uniformes están en el bordado: vuelven el viernes.",
            ]),
        ["Tablero de la planta"] = new(
            Que: "La planta entera en una pantalla: cuántas órdenes se están haciendo, cuáles van atrasadas, quién está trabajando, cuánto rinden las máquinas y qué está mal.",
            ParaQue: "Para saber en un minuto si hoy hay que apagar algún incendio, sin recorrer la planta ni preguntar a nadie. Se pone al día solo.",
            Ejemplos: [
                "Panadería|Ves que el horno lleva 50 minutos detenido y que 3 pedidos del casino van a salir tarde.",
                "Metalmecánica|Ves que la soldadora es la máquina más cargada de la semana: ahí está el cuello de botella.",
            ]),
        ["Terminal de planta"] = new(
            Que: "La pantalla que usa el operario en la planta (idealmente un tablet o un computador táctil): toca su nombre, elige la orden y marca cuándo empieza y termina cada etapa.",
            ParaQue: "Para saber de verdad cuánto demora cada cosa y dónde está cada orden, sin papeles ni planillas. Con eso se calculan los costos reales y la productividad.",
            Ejemplos: [
                "Cervecería|El maestro cervecero marca «Empezar maceración» y al terminar, «Listo»: queda el tiempo exacto.",
                "Mueblería|El que cantea escanea la hoja de la orden y marca su avance desde la máquina.",
            ]),
        ["Pantalla de planta (andon)"] = new(
            Que: "Una pantalla grande para colgar en la planta: muestra en colores las órdenes del día, lo atrasado y las máquinas detenidas, para que todos lo vean de lejos.",
            ParaQue: "Para que el equipo vea el ritmo del día sin preguntar: si algo se pone rojo, todos saben que hay que ayudar.",
            Ejemplos: [
                "Quesería|En la sala de producción se ve cuántas tinas van y cuántas faltan para cumplir el día.",
                "Imprenta|Si la offset se detiene, la pantalla se pone roja y el jefe de turno lo ve al tiro.",
            ]),
        ["Tablet de planta"] = new(
            Que: "Las tablets de la planta (Android o iPad) con la misma terminal de «Marcar el avance», abierta en su navegador por la red del local: sin instalar nada.",
            ParaQue: "Para que cada puesto tenga su tablet barata colgada al lado de la máquina: el operario marca ahí mismo, sin caminar al computador. Se enlazan escaneando un código.",
            Ejemplos: [
                "Mueblería|La tablet de la canteadora muestra solo las órdenes de canteado; el operario toca su nombre y «Empezar».",
                "Panadería|La tablet del horno anota la temperatura del control y avisa si el horno se detuvo.",
            ]),
        ["Perfiles y rutas"] = new(
            Que: "El camino que sigue cada tipo de producto dentro de la planta: sus etapas en orden (por ejemplo cortar → soldar → pintar → armar).",
            ParaQue: "Para que cada orden pase solo por las etapas que le tocan y para que el sistema sepa qué viene después. Se arma una vez y sirve para todos los productos parecidos.",
            Ejemplos: [
                "Panadería|Pan del día: pesaje y amasado → fermentación → horneado → envasado.",
                "Ventanas|Corte de perfiles → armado → vidriado → control → despacho a obra.",
            ]),
        ["Tareas e instrucciones"] = new(
            Que: "Lo que se hace dentro de cada etapa, paso a paso: tareas y subtareas, cada una con su instrucción, una foto y el tiempo estimado.",
            ParaQue: "Para que cualquiera haga el trabajo igual y bien, aunque sea nuevo. En la planta aparece como una lista para ir marcando.",
            Ejemplos: [
                "Cecinas|Embutido: revisar la tripa → llenar → amarrar cada 15 cm → colgar en el carro.",
                "Metalmecánica|Corte: revisar plano y medidas → marcar → cortar → quitar rebabas.",
            ]),
        ["Centros de trabajo"] = new(
            Que: "Las máquinas, los puestos de trabajo y los servicios de afuera donde se hace cada etapa, con sus horas disponibles y lo que cuesta cada hora.",
            ParaQue: "Para que la planificación sepa cuánto puede hacer cada máquina por semana, para calcular el costo real de cada producto y para medir cuánto rinde cada máquina.",
            Ejemplos: [
                "Panadería|Horno rotativo: 16 horas al día, 6 días, $1.200 por hora.",
                "Textil|Bordadora de afuera: servicio externo que demora 2 días.",
            ]),
        ["Balanceo de línea"] = new(
            Que: "Cómo repartir el trabajo de un producto entre varios puestos para que salga una unidad a cada rato (el «ritmo» o takt), sin que nadie espere ni se atrase.",
            ParaQue: "Para saber cuántas personas o puestos necesitas para producir lo que te piden al día, y dónde está el puesto que frena a todos.",
            Ejemplos: [
                "Metalmecánica|Para sacar 5 portones al día en 8 horas, sale uno cada 1 h 36 min: el puesto de soldadura no puede demorar más que eso.",
                "Alimentos|Si te piden 400 frascos al día, ves si la etiquetadora alcanza o si hace falta una segunda persona.",
            ]),
        ["Cambios de ingeniería y documentos"] = new(
            Que: "El registro de cada cambio a un producto, su receta o su plano (quién lo pidió, por qué, a qué afecta y cuándo rige) y los documentos con sus versiones.",
            ParaQue: "Para que nadie fabrique con la receta o el plano viejo, y para saber siempre qué cambió y por qué. Muy útil cuando un cliente o una auditoría lo pregunta.",
            Ejemplos: [
                "Conservas|Cambias el azúcar de la mermelada de 45 % a 40 %: queda aprobado, con fecha y quién lo autorizó.",
                "Plásticos|Un molde nuevo cambia el peso de la tapa: el plano versión 3 reemplaza a la 2.",
            ]),
        ["Diagramas del proceso"] = new(
            Que: "Dibujos que se arman solos con lo que ya configuraste: el flujo de cada producto con sus controles de calidad, el árbol de su receta y la cadena de valor.",
            ParaQue: "Para explicar el proceso a alguien nuevo, a un cliente o en una auditoría, y para ver de un vistazo dónde se pierde tiempo.",
            Ejemplos: [
                "Alimento animal|Molienda → mezcla → peletizado → control de durabilidad → enfriado → ensacado.",
                "Chocolatería|El árbol del bombón muestra el chocolate, el relleno y la caja que lleva.",
            ]),
        ["Productos a medida"] = new(
            Que: "Un modelo (un portón, una ventana, un mueble) con sus medidas y opciones, y su receta escrita con fórmulas: escribes las medidas que pide el cliente y Gescom calcula cuánto material lleva, cuánto cuesta y cuánto cobrar, y crea ese producto con su receta y su camino.",
            ParaQue: "Para cotizar y fabricar a medida sin rehacer la receta cada vez ni equivocarse en las cuentas: un portón de 3 × 2 calcula solo sus perfiles, su plancha y su pintura.",
            Ejemplos: [
                "Metalmecánica|Portón de 3 × 2 negro: 16 m de perfil, 6 m² de plancha y 0,7 litros de pintura negra, $185.000 de costo.",
                "Mueblería|Closet de 1,8 m de ancho con 3 puertas: los cajones y las bisagras salen de su ancho.",
            ]),
        ["Lotes y trazabilidad"] = new(
            Que: "Cada lote que entra (insumos) y que sale (productos), unidos entre sí: de qué lote de harina salió cada pan y a qué cliente llegó.",
            ParaQue: "Para que, si hay un problema, sepas en segundos qué productos y qué clientes están afectados y retirar solo eso. También avisa lo que vence pronto.",
            Ejemplos: [
                "Quesería|Un lote de leche salió con problemas: ves los 3 lotes de queso que la usaron y los 5 clientes que los recibieron.",
                "Salmón|Controlas los vencimientos de cada lote de filete congelado.",
            ]),
        ["Números de serie y garantías"] = new(
            Que: "Un número para cada unidad que fabricas, con su etiqueta de código de barras: de qué orden y de qué lote salió, a quién se vendió, hasta cuándo tiene garantía y su historia de reclamos y reparaciones.",
            ParaQue: "Para atender un reclamo en segundos: escaneas la etiqueta y sabes si está en garantía, cuándo se hizo y con qué materiales.",
            Ejemplos: [
                "Bombas de agua|Llega una bomba que no enciende: su número dice que se vendió hace 8 meses y tiene 12 de garantía: se repara sin costo.",
                "Portones|Cada motor lleva su número: si un lote de motores sale malo, se sabe a qué clientes llamar.",
            ]),
        ["Calidad"] = new(
            Que: "Los controles que se hacen en cada etapa (medir, revisar, aprobar), lo que salió mal (no conformidades) con su causa y su arreglo, y los instrumentos con su calibración.",
            ParaQue: "Para que lo que sale de la planta salga bien a la primera, para detectar lo malo antes de que llegue al cliente y para no repetir los mismos errores.",
            Ejemplos: [
                "Panadería|En el horneado se mide la temperatura interna del pan: si no llega a 92 °C, la orden no avanza.",
                "Metalmecánica|Se mide el largo de cada larguero: si se pasa de 3.952 mm, queda una no conformidad con su causa.",
            ]),
        [MiProceso] = new(
            Que: "Gráficos que muestran si tu proceso se está corriendo aunque las piezas todavía salgan buenas: cada medida queda en la carta y el sistema avisa cuando aparece un patrón raro.",
            ParaQue: "Para corregir a tiempo, ANTES de fabricar piezas malas: una máquina que se va desajustando, un insumo que cambió o una persona que hace algo distinto.",
            Ejemplos: [
                "Panadería|9 hornadas seguidas por debajo del promedio: el horno se está enfriando, conviene revisarlo hoy.",
                "Plásticos|El peso de la tapa sube de a poco: el molde se está gastando.",
            ]),
        ["Reclamos de clientes (8D)"] = new(
            Que: "Un camino de 8 pasos para resolver un reclamo de verdad: contener el problema, encontrar la causa de fondo, corregirla y comprobar que no vuelve a pasar.",
            ParaQue: "Para que el cliente vea que lo tomaste en serio y para que el mismo reclamo no se repita el próximo mes.",
            Ejemplos: [
                "Quesería|Un supermercado reclama queso con hongos: se retiran los lotes, se encuentra que la cámara subió de temperatura y se instala una alarma.",
                "Ventanas|Una obra reclama filtraciones: el burlete estaba mal cortado; se cambia la instrucción.",
            ]),
        ["Inocuidad (HACCP y BPM)"] = new(
            Que: "Los puntos críticos donde un alimento se puede volver peligroso (la cocción, el frío, el metal…), con sus límites, cómo se vigilan y qué hacer si se salen; y las buenas prácticas del día a día.",
            ParaQue: "Para que ningún alimento enferme a nadie, para tener todo listo cuando venga la autoridad sanitaria o un cliente grande a auditar.",
            Ejemplos: [
                "Cecinas|La cocción del jamón debe llegar a 70 °C en el centro: si una medida da menos, el lote queda retenido hasta decidir.",
                "Conservas|El pasteurizado de cada cochada queda registrado con su temperatura y su tiempo.",
            ]),
        ["Auditorías internas"] = new(
            Que: "Revisiones que hace la propia empresa con una lista de chequeo (calidad, BPM, 5S, seguridad, HACCP): qué se cumple, qué no, y el plan para arreglarlo.",
            ParaQue: "Para encontrar los problemas tú, antes de que los encuentre un cliente o una certificación, y para ir mejorando de a poco.",
            Ejemplos: [
                "Panadería|La revisión de BPM encuentra que falta el registro de limpieza del horno: queda una tarea con responsable y fecha.",
                "Metalmecánica|La revisión 5S muestra el pañol desordenado: se agenda una jornada para ordenarlo.",
            ]),
        ["Calidad de proveedores"] = new(
            Que: "Cómo cumple cada proveedor: si llega a tiempo, si llega completo y si lo que entrega sale bueno en el control de recepción.",
            ParaQue: "Para saber a quién comprarle, a quién exigirle y a quién cambiar, con números y no con impresiones.",
            Ejemplos: [
                "Panadería|El molino llega tarde 1 de cada 3 veces: conviene tener un segundo proveedor.",
                "Textil|Las telas de un proveedor salen con fallas el 8 % de las veces: se le pide un plan.",
            ]),
        ["Rotulado de alimentos"] = new(
            Que: "La tabla nutricional de cada producto calculada desde su receta (con la información de cada ingrediente por 100 g) y los sellos «ALTO EN» de la Ley 20.606 que le corresponden, con su etiqueta en PDF.",
            ParaQue: "Para saber antes de imprimir el envase si tu producto lleva sellos, y probar cambios en la receta (menos azúcar, menos sal) para sacárselos.",
            Ejemplos: [
                "Panadería|La marraqueta da 450 mg de sodio por 100 g: lleva «ALTO EN SODIO»; con 10 % menos de sal queda bajo el límite.",
                "Pastelería|El queque lleva azúcar añadida y 32 g de azúcares por 100 g: «ALTO EN AZÚCARES» y «ALTO EN CALORÍAS».",
            ]),
        ["Calidad para clientes exigentes"] = new(
            Que: "Lo que piden los clientes grandes (automotriz, minería, supermercados) y las normas: el plan de control de cada proceso, si tus instrumentos miden bien (MSA) y la aprobación de piezas (PPAP) con su certificado firmado electrónicamente.",
            ParaQue: "Para venderle a quien exige papeles: el plan de control sale solo de lo que ya tienes en Gescom, y cada firma queda con nombre, hora y sello.",
            Ejemplos: [
                "Metalmecánica|El cliente minero pide el PPAP del soporte: 9 de los 18 elementos ya vienen marcados desde Gescom.",
                "Plásticos|El estudio del pie de metro da 8 % de GRR: el instrumento sirve para controlar el espesor.",
            ]),
        ["Costo de la calidad"] = new(
            Que: "Lo que se pierde por hacer las cosas mal (mermas, reprocesos, devoluciones, reclamos) comparado con lo que se gasta en prevenir y en revisar.",
            ParaQue: "Para ver en pesos cuánto te cuestan los errores y darte cuenta de que prevenir casi siempre sale más barato que arreglar.",
            Ejemplos: [
                "Chocolatería|Los bombones quebrados costaron $180.000 este mes; un molde nuevo cuesta $90.000.",
                "Imprenta|Reimprimir trabajos mal hechos es el 2 % de lo vendido: se decide revisar cada prueba antes de imprimir.",
            ]),
        ["Mantenimiento"] = new(
            Que: "El calendario de cuidados de cada máquina (lubricar, limpiar, cambiar piezas) cada cierto tiempo u horas de uso, con lo que ya se hizo y lo que está vencido.",
            ParaQue: "Para que las máquinas no se echen a perder en el peor momento: cuidarlas a tiempo sale mucho más barato que una parada de emergencia.",
            Ejemplos: [
                "Panadería|La amasadora pide cambio de correa cada 500 horas: el sistema avisa cuando le quedan 20.",
                "Plásticos|La inyectora tiene su lubricación semanal y su revisión eléctrica cada 3 meses.",
            ]),
        ["Herramentales y moldes"] = new(
            Que: "Los moldes, matrices y herramientas que se gastan con el uso: cuántos ciclos llevan, cuándo toca su mantención y cuánta vida útil les queda.",
            ParaQue: "Para no fabricar con un molde gastado (piezas malas) y para pedir el repuesto antes de que se rompa.",
            Ejemplos: [
                "Plásticos|El molde de cajones lleva 268.000 de sus 300.000 inyecciones: hay que cotizar uno nuevo.",
                "Chocolatería|El molde de bombones avisa su limpieza profunda cada 2.000 usos.",
            ]),
        ["Paradas y OEE"] = new(
            Que: "Cuánto rinde de verdad cada máquina: cuánto tiempo estuvo funcionando, a qué velocidad y cuántas piezas salieron buenas (el OEE), y por qué se detuvo.",
            ParaQue: "Para saber dónde se pierde la capacidad de la planta y atacar primero las paradas que más cuestan.",
            Ejemplos: [
                "Imprenta|La offset rinde 43 %: la mayor pérdida son los cambios de plancha entre trabajos.",
                "Quesería|La tina se detiene seguido por falta de leche: el problema no es la máquina sino la recepción.",
            ]),
        ["Energía y seguridad"] = new(
            Que: "El consumo de luz, gas y agua de la planta, y los incidentes y accidentes de trabajo con su investigación y sus acciones.",
            ParaQue: "Para bajar la cuenta de energía con datos, y para cuidar a las personas: cada casi-accidente que se anota evita uno de verdad.",
            Ejemplos: [
                "Panadería|El horno gasta 30 % más de gas en invierno: se aísla la puerta.",
                "Metalmecánica|Un casi-accidente con la esmeriladora lleva a instalar una protección.",
            ]),
        ["Sensores y máquinas conectadas"] = new(
            Que: "Los sensores de la planta conversando con Gescom: contadores de piezas, la señal de marcha de cada máquina, termómetros, manómetros, balanzas y medidores de energía.",
            ParaQue: "Para que nadie tenga que anotar: las paradas se abren y se cierran solas, los controles de calidad se anotan con la medida real, las piezas se cuentan y la luz se lee sola. Y si algo se sale de rango, avisa al tiro.",
            Ejemplos: [
                "Quesería|El termómetro del pasteurizador anota la temperatura cada 30 minutos; si baja de 72 °C abre la desviación y retiene el lote.",
                "Plásticos|El contador de la inyectora cuenta los golpes: si deja de contar 3 minutos, la parada queda abierta y el operario solo elige el motivo.",
            ]),
        ["Sensores en vivo"] = new(
            Que: "Todos los sensores de la planta a la vez, en tarjetas chicas que se ponen al día cada 2 segundos: su valor, si está en rango, el gráfico de las últimas lecturas, la máquina y la orden que está haciendo. Lo que está mal sale primero.",
            ParaQue: "Para dejarlo en una pantalla de la planta o de la oficina y ver de un vistazo si algo se salió de rango o se detuvo, sin entrar sensor por sensor.",
            Ejemplos: [
                "Conservas|La temperatura del autoclave baja de 98 °C: su tarjeta se pone roja y sube al primer lugar.",
                "Panadería|En la TV de la oficina se ven los 3 hornos y las cámaras de fermentación a la vez.",
            ]),
        ["Atrasos del turno"] = new(
            Que: "Cada persona trabajando ahora con una barra de cuánto lleva su etapa contra lo que debería tomar: verde a tiempo, ámbar al límite (sobre el 120 %), rojo atrasado (sobre el 150 %). Abajo, las órdenes que esperan sin que nadie las tome, quién está libre y quién no vino.",
            ParaQue: "Para que el supervisor vea en un vistazo a quién ayudar antes de que la entrega se atrase, y a quién darle la orden que está esperando.",
            Ejemplos: [
                "Quesería|Rodrigo lleva 1 h 40 en el moldeo que debía tomar 1 hora: el supervisor le suma a Ana, que está libre.",
                "Mueblería|La orden 214 lleva 2 horas esperando el lijado: se la asigna a Pedro.",
            ]),
        ["Jornada de cada persona"] = new(
            Que: "Lo que hizo cada trabajador en el día (o la semana, o entre fechas): cuándo empezó y dejó cada etapa, cada tarea que marcó, cada control que anotó y los problemas que avisó, con sus horas y su rendimiento.",
            ParaQue: "Para conversar con datos: reconocer a quien rinde, entender por qué a alguien se le fue el tiempo, y tener respaldo de lo que se hizo.",
            Ejemplos: [
                "Textil|Rosa marcó 46 tareas en 7 h 30 con 104 % de rendimiento.",
                "Cecinas|Luis anotó 12 controles de temperatura; uno salió rechazado a las 11:20 y avisó el problema.",
            ]),
        ["Habilidades y turnos"] = new(
            Que: "Quién sabe hacer cada etapa (aprendiz, habilitado o experto), quién viene cada día y en qué turno.",
            ParaQue: "Para que nunca falte alguien que sepa hacer una etapa, para planificar capacitaciones y para asignar bien el trabajo del día.",
            Ejemplos: [
                "Cecinas|Solo una persona sabe embutir: si se enferma, la línea para. Se decide enseñarle a otra.",
                "Mueblería|Ves que mañana el turno de la tarde no tiene a nadie habilitado en la canteadora.",
            ]),
        ["Pago a trato"] = new(
            Que: "Lo que se paga por cada unidad que se termina (a trato o destajo) y cuánto le toca a cada operario, repartido según el tiempo que trabajó en cada etapa.",
            ParaQue: "Para pagar a trato sin planillas ni discusiones: cada uno ve lo que hizo y la liquidación sale lista para remuneraciones.",
            Ejemplos: [
                "Confección|Costura se paga $350 por prenda: a fin de mes Rosa tiene 1.240 prendas y $434.000.",
                "Mueblería|El armado de veladores se paga $2.500 por unidad; si lo armaron entre dos, se reparte por las horas de cada uno.",
            ]),
        ["Productividad y cumplimiento"] = new(
            Que: "Cómo le va a la planta y a cada persona: cuánto se demora contra lo estándar, cuántas órdenes se entregan a tiempo y cuánto se demora una orden de punta a punta.",
            ParaQue: "Para reconocer a quien rinde, ayudar a quien le cuesta y saber si la planta está cumpliendo lo que promete a los clientes.",
            Ejemplos: [
                "Imprenta|El 92 % de los trabajos se entrega a tiempo; el resto se atrasa en terminaciones.",
                "Textil|Una costurera nueva va al 70 % del estándar: se le asigna un tutor.",
            ]),
        ["Mejora continua (SMED y 5S)"] = new(
            Que: "Herramientas para mejorar de a poco: acortar los cambios de formato entre productos (SMED) y mantener cada puesto ordenado y limpio (5S), con sus revisiones.",
            ParaQue: "Para ganar horas de producción sin comprar máquinas y para trabajar más seguro y más rápido.",
            Ejemplos: [
                "Plásticos|El cambio de molde bajó de 90 a 35 minutos preparando todo antes de detener la inyectora.",
                "Panadería|La revisión 5S de la sala de amasado sube de 2,8 a 4,2 en dos meses.",
            ]),
        ["Costo estándar vs real"] = new(
            Que: "Lo que debería costar cada producto (con sus materiales, tiempos y mermas normales) comparado con lo que costó de verdad, y por qué hay diferencia.",
            ParaQue: "Para descubrir dónde se te va la plata: materiales más caros, más tiempo del pensado o más merma.",
            Ejemplos: [
                "Chocolatería|El bombón costó 12 % más de lo estándar: la merma de chocolate fue el doble.",
                "Metalmecánica|El portón costó menos de lo estándar porque se soldó más rápido.",
            ]),
        ["Costos indirectos"] = new(
            Que: "Los gastos de la fábrica que no son de un producto en particular (arriendo, luz, supervisión, mantención) y cómo se reparten entre lo que se fabrica.",
            ParaQue: "Para que el costo de cada producto sea el real y no fijes precios que parecen ganar pero pierden.",
            Ejemplos: [
                "Panadería|El arriendo y la luz del horno se reparten por las horas de horno de cada producto.",
                "Conservas|El sueldo de la jefa de planta se reparte entre las cochadas del mes.",
            ]),
        ["Costos a la contabilidad"] = new(
            Que: "Los asientos contables de lo que costó producir en el mes: materiales consumidos, mano de obra, servicios externos, costos indirectos, lo que se terminó y las mermas, con las cuentas de tu plan.",
            ParaQue: "Para que el contador registre el costo de producción con los datos reales de la planta, sin rehacer planillas: se baja en Excel o CSV y cuadra solo.",
            Ejemplos: [
                "Panadería|Al cierre del mes, el contador recibe el Excel con 6 asientos que cuadran y los copia a su sistema.",
                "Metalmecánica|Cada orden lleva su asiento con su número: el contador ve cuánto costó el portón N° 245.",
            ]),
        ["Aprobaciones y bitácora"] = new(
            Que: "Los cierres del mes (pago a trato y asientos) que esperan la firma de quien aprueba, y la bitácora de la planta: cada etapa empezada y terminada, cada control, cada cambio de una receta o del proceso, con quién y cuándo.",
            ParaQue: "Para que lo que se paga y se contabiliza lo revise otra persona, y para poder demostrar (a un cliente, a una auditoría) qué se hizo, sin que nadie pueda borrarlo ni cambiarlo.",
            Ejemplos: [
                "Conservas|La jefa de planta aprueba con su clave el pago a trato de septiembre: queda guardado tal cual se pagó.",
                "Alimentos|En la auditoría se muestra la bitácora del lote: quién midió la temperatura y a qué hora, con la cadena intacta.",
            ]),
        ["Análisis de fábrica"] = new(
            Que: "Informes para mirar la fábrica completa: qué productos dejan más, cuáles se demoran más, qué etapas cuestan más y cómo cambia todo mes a mes.",
            ParaQue: "Para tomar decisiones grandes con números: qué producto empujar, cuál dejar de hacer, dónde invertir.",
            Ejemplos: [
                "Cervecería|La Stout deja el doble de margen por hora de fermentador que la Lager.",
                "Mueblería|Los muebles a medida se demoran 3 veces más que los de línea: se revisa su precio.",
            ]),
    };
}
