/*
 * Builds a fixed catalog of fifteen industries entirely in code, without reading any input. Rubros
 * starts an empty list, appends one Rubro per industry, and returns the list as an array. Each
 * Rubro is assembled from parallel blocks whose entries point at one another by exact text, not by
 * object reference. Stages name a work center, routes list stage names, and products name a route
 * and list supply codes. Control points name a stage, maintenance tasks name a center, and the
 * closing instruction names a stage sub-step. Each call evaluates every new expression again, so
 * it yields a new array of freshly constructed entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Catálogo industrial de ejemplo, organizado por rubro: centros de trabajo,
/// etapas, rutas, insumos, productos con receta, puntos de control, operarios,
/// clientes, mantenciones y una instrucción de trabajo por rubro.
/// </summary>
public static partial class DemoIndustria
{
    /// <summary>
    /// Returns the fifteen industries in a fixed order. Each Rubro call passes twelve arguments in
    /// the same order as the class summary: a name, then a '#'-prefixed six-digit hex code, then
    /// the blocks it lists. Those blocks are Centro, Etapa, route tuples, Insumo, Producto, Punto,
    /// (name, double) tuples, client names, (center, task, int, double) tuples and one (sub-step,
    /// text) tuple. In every shown entry, the text cross-references resolve to an entry of the same
    /// industry. A new industry needs all twelve arguments in this order.
    /// </summary>
    public static Rubro[] Rubros()
    {
        // Accumulates the industries in call order. Its order is the only state the method keeps,
        // and it is copied to an array at the end.
        var rubros = new List<Rubro>();

        // In this entry four centers are MAQUINA, one is PUESTO and one is EXTERNO. Only the
        // EXTERNO center passes three extra trailing arguments: a provider text and two integers.
        // Its fifth value is 0, as it is for every PUESTO center in this method, and its stage
        // Galvanizado also carries 0 where other stages carry 15 to 70. The second route keeps
        // Corte, Soldadura and Pintura and skips Perforado, Galvanizado and Armado. These products
        // pass no trailing integer after the recipe. MEDIDA points pass a unit and two numbers,
        // smaller first; SI_NO points pass only stage, question and kind.
        rubros.Add(new Rubro("Metalmecánica", "#D35400", new[]
        {
            new Centro("Sierra de cinta", "MAQUINA", 8, 5, 1800, "#2E86C1"),
            new Centro("Taladro de banco", "MAQUINA", 8, 5, 900, "#8E44AD"),
            new Centro("Soldadora MIG", "MAQUINA", 9, 6, 2500, "#D35400"),
            new Centro("Galvanizadora (servicio externo)", "EXTERNO", 24, 7, 0, "#7F8C8D", "Galvanizadora del Sur", 45000, 3),
            new Centro("Cabina de pintura", "MAQUINA", 8, 5, 2200, "#C0392B"),
            new Centro("Mesa de armado", "PUESTO", 8, 5, 0, "#27AE60"),
        }, new[]
        {
            new Etapa("Corte", "#2E86C1", "Sierra de cinta", 35, new[]
            {
                ("Preparar el material", new[] { "Revisar plano y medidas", "Marcar" }),
                ("Cortar", new[] { "Cortar las piezas", "Quitar rebabas" }),
            }),
            new Etapa("Perforado", "#8E44AD", "Taladro de banco", 15),
            new Etapa("Soldadura", "#D35400", "Soldadora MIG", 70, new[]
            {
                ("Armar la estructura", new[] { "Presentar las piezas", "Puntear" }),
                ("Soldar", new[] { "Cordones de soldadura", "Esmerilar" }),
            }),
            new Etapa("Galvanizado", "#7F8C8D", "Galvanizadora (servicio externo)", 0),
            new Etapa("Pintura", "#C0392B", "Cabina de pintura", 40, new[]
            {
                ("Preparar la superficie", new[] { "Desengrasar", "Lijar" }),
                ("Pintar", new[] { "Anticorrosivo", "Esmalte de terminación" }),
            }),
            new Etapa("Armado", "#27AE60", "Mesa de armado", 45),
        }, new[]
        {
            ("Estructuras galvanizadas", new[] { "Corte", "Perforado", "Soldadura", "Galvanizado", "Pintura", "Armado" }),
            ("Rejas y barandas", new[] { "Corte", "Soldadura", "Pintura" }),
        },
        new[]
        {
            new Insumo("MM-P5050", "Perfil cuadrado 50x50x2 mm, barra 6 m", "un", 18500, "Aceros del Sur"),
            new Insumo("MM-P2020", "Perfil cuadrado 20x20x1,5 mm, barra 6 m", "un", 6900, "Aceros del Sur"),
            new Insumo("MM-PLAC", "Plancha acero 2 mm 3000x1500", "un", 96000, "Planchas Llanquihue"),
            new Insumo("MM-MIG", "Alambre soldadura MIG 0,8 mm", "kg", 4800, "Soldaduras Rahue"),
            new Insumo("MM-ANTIC", "Anticorrosivo gris", "lt", 6200, "Pinturas Lago"),
            new Insumo("MM-ESMAL", "Esmalte sintético negro", "lt", 7400, "Pinturas Lago"),
            new Insumo("MM-KIT", "Kit ruedas y riel portón corredera", "un", 54000, "Ferretería Industrial Osorno"),
            new Insumo("MM-BISAG", "Bisagra pesada para portón", "un", 7900, "Ferretería Industrial Osorno"),
        },
        new[]
        {
            new Producto("MM-PORCOR", "Portón corredera 4 m galvanizado", "un", 695000, 1, 2, 1,
                "Estructuras galvanizadas", new (string, double)[] { ("MM-P5050", 5.2), ("MM-PLAC", 0.65), ("MM-KIT", 1), ("MM-MIG", 1.1), ("MM-ANTIC", 1.2), ("MM-ESMAL", 1.5) }),
            new Producto("MM-PORBAT", "Portón batiente 3 m galvanizado", "un", 459000, 1, 2, 0.8,
                "Estructuras galvanizadas", new (string, double)[] { ("MM-P5050", 2.2), ("MM-P2020", 5.2), ("MM-BISAG", 4), ("MM-MIG", 0.8), ("MM-ANTIC", 1), ("MM-ESMAL", 1.2) }),
            new Producto("MM-REJA", "Reja de ventana 1,2 x 1,0 m", "un", 79000, 2, 8, 0.25,
                "Rejas y barandas", new (string, double)[] { ("MM-P2020", 2.3), ("MM-MIG", 0.2), ("MM-ANTIC", 0.35), ("MM-ESMAL", 0.35) }),
            new Producto("MM-BARAN", "Baranda de escalera 3 m", "un", 189000, 1, 3, 0.5,
                "Rejas y barandas", new (string, double)[] { ("MM-P5050", 1), ("MM-P2020", 3), ("MM-MIG", 0.4), ("MM-ANTIC", 0.5), ("MM-ESMAL", 0.6) }),
        },
        new[]
        {
            new Punto("Corte", "Largo de corte del larguero", "MEDIDA", "mm", 3948, 3952),
            new Punto("Soldadura", "¿Cordón continuo y sin poros?", "SI_NO"),
            new Punto("Pintura", "Espesor de pintura", "MEDIDA", "micras", 60, 90),
        },
        new[] { ("Juan Rivas", 6500.0), ("Pedro Soto", 5200.0), ("Ana Muñoz", 5000.0) },
        new[] { "Constructora Los Lagos", "Inmobiliaria Rahue", "Colegio Los Alerces" },
        new[]
        {
            ("Soldadora MIG", "Cambio de tobera y revisión de la antorcha", 0, 40.0),
            ("Sierra de cinta", "Cambio de hoja de sierra", 30, 0.0),
        },
        ("Cordones de soldadura",
         "Alambre MIG 0,8 mm, 19 V y velocidad 6. Cordón continuo por ambos lados del perfil, sin poros ni salpicaduras. Si queda escoria, esmerilar antes de pintar.")));

        // This is the first entry whose products pass a trailing integer after the recipe (2, 2,
        // 2, 5 and 4), so Producto must accept both the longer and the shorter argument list.
        // Stage values mix scales: Decoración carries 25 while the other four carry 0.2 to 0.6.
        // The Pastelería route skips Fermentación, yet both routes share Pesaje y amasado,
        // Horneado and Envasado de pan, so one stage can serve several routes. The instruction
        // targets the sub-step "Segunda velocidad (6 min)" of Pesaje y amasado, and its text must
        // match that sub-step exactly.
        rubros.Add(new Rubro("Panadería y pastelería", "#B7950B", new[]
        {
            new Centro("Amasadora espiral", "MAQUINA", 16, 6, 1200, "#B7950B"),
            new Centro("Cámara de fermentación", "MAQUINA", 16, 6, 400, "#D4AC0D"),
            new Centro("Horno rotativo", "MAQUINA", 16, 6, 3500, "#E67E22"),
            new Centro("Mesa de decoración", "PUESTO", 8, 6, 0, "#EC7063"),
            new Centro("Selladora", "MAQUINA", 8, 6, 300, "#5D6D7E"),
        }, new[]
        {
            new Etapa("Pesaje y amasado", "#B7950B", "Amasadora espiral", 0.6, new[]
            {
                ("Pesar ingredientes", new[] { "Harina y agua", "Levadura y sal" }),
                ("Amasar", new[] { "Primera velocidad (4 min)", "Segunda velocidad (6 min)" }),
            }),
            new Etapa("Fermentación", "#D4AC0D", "Cámara de fermentación", 0.2),
            new Etapa("Horneado", "#E67E22", "Horno rotativo", 0.5, new[]
            {
                ("Cargar el horno", new[] { "Precalentar a 220 °C", "Cargar las latas" }),
                ("Controlar la cocción", new[] { "Revisar el color", "Medir la temperatura" }),
            }),
            new Etapa("Decoración", "#EC7063", "Mesa de decoración", 25, new[]
            {
                ("Montar la torta", new[] { "Rellenar capas", "Cubrir" }),
            }),
            new Etapa("Envasado de pan", "#5D6D7E", "Selladora", 0.3),
        }, new[]
        {
            ("Pan del día", new[] { "Pesaje y amasado", "Fermentación", "Horneado", "Envasado de pan" }),
            ("Pastelería", new[] { "Pesaje y amasado", "Horneado", "Decoración", "Envasado de pan" }),
        },
        new[]
        {
            new Insumo("PA-HARINA", "Harina panadera 000", "kg", 950, "Molino Osorno"),
            new Insumo("PA-LEVAD", "Levadura fresca", "kg", 4200, "Distribuidora Panadera Sur"),
            new Insumo("PA-MANTECA", "Manteca vegetal", "kg", 2900, "Distribuidora Panadera Sur"),
            new Insumo("PA-SAL", "Sal fina", "kg", 400, "Distribuidora Panadera Sur"),
            new Insumo("PA-AZUCAR", "Azúcar granulada", "kg", 1100, "Distribuidora Panadera Sur"),
            new Insumo("PA-HUEVO", "Huevo", "un", 180, "Avícola Los Robles"),
            new Insumo("PA-CREMA", "Crema para batir", "lt", 3900, "Lácteos del Sur"),
            new Insumo("PA-FRAMB", "Frambuesa congelada", "kg", 4800, "Berries Purranque"),
        },
        new[]
        {
            new Producto("PA-MARRA", "Marraqueta", "kg", 2490, 40, 90, 1, "Pan del día",
                new (string, double)[] { ("PA-HARINA", 0.7), ("PA-LEVAD", 0.015), ("PA-SAL", 0.014) }, 2),
            new Producto("PA-HALLU", "Hallulla", "kg", 2690, 30, 70, 1.1, "Pan del día",
                new (string, double)[] { ("PA-HARINA", 0.68), ("PA-MANTECA", 0.06), ("PA-LEVAD", 0.012), ("PA-SAL", 0.014) }, 2),
            new Producto("PA-AMASA", "Pan amasado", "kg", 2990, 20, 50, 1.2, "Pan del día",
                new (string, double)[] { ("PA-HARINA", 0.66), ("PA-MANTECA", 0.09), ("PA-LEVAD", 0.012), ("PA-SAL", 0.012) }, 2),
            new Producto("PA-MILHO", "Torta mil hojas 20 personas", "un", 32990, 2, 6, 1, "Pastelería",
                new (string, double)[] { ("PA-HARINA", 1.2), ("PA-MANTECA", 0.8), ("PA-AZUCAR", 0.5), ("PA-HUEVO", 10), ("PA-CREMA", 1) }, 5),
            new Producto("PA-KUCHEN", "Kuchen de frambuesa", "un", 12990, 4, 10, 0.6, "Pastelería",
                new (string, double)[] { ("PA-HARINA", 0.4), ("PA-MANTECA", 0.15), ("PA-AZUCAR", 0.2), ("PA-HUEVO", 3), ("PA-FRAMB", 0.5) }, 4),
        },
        new[]
        {
            new Punto("Horneado", "Temperatura interna del pan", "MEDIDA", "°C", 92, 98),
            new Punto("Fermentación", "¿Duplicó su volumen?", "SI_NO"),
        },
        new[] { ("Rosa Catalán", 4800.0), ("Miguel Ojeda", 4500.0), ("Carla Vera", 4600.0) },
        new[] { "Supermercado El Vecino", "Hotel Bahía Sur", "Casino escolar Rahue" },
        new[]
        {
            ("Horno rotativo", "Limpieza de quemadores y revisión de sellos", 15, 0.0),
            ("Amasadora espiral", "Lubricación y tensión de correas", 30, 0.0),
        },
        ("Segunda velocidad (6 min)",
         "Amasar hasta que la masa esté lisa y elástica (prueba del velo). Temperatura final de la masa: 24 a 26 °C; si pasa de 27 °C, usar agua más fría en la próxima amasada.")));

        // A single route lists all five stages in the same order as the stage block, so all three
        // products name "Conservas". Their trailing integers are 365, 365 and 540. Recipe
        // quantities run as low as 0.002 for CO-PECTINA, which is why they are doubles. The
        // Cocción control point's 62 and 66 appear again as "62 y 66" inside the instruction text
        // for "Medir grados Brix". Changing the range in one place leaves the other unchanged.
        rubros.Add(new Rubro("Conservas y mermeladas", "#C0392B", new[]
        {
            new Centro("Mesa de lavado", "PUESTO", 8, 5, 0, "#48C9B0"),
            new Centro("Marmita 200 L", "MAQUINA", 8, 5, 2800, "#C0392B"),
            new Centro("Llenadora volumétrica", "MAQUINA", 8, 5, 1500, "#A93226"),
            new Centro("Autoclave", "MAQUINA", 8, 5, 2200, "#7B241C"),
            new Centro("Etiquetadora de frascos", "MAQUINA", 8, 5, 600, "#E59866"),
        }, new[]
        {
            new Etapa("Recepción y lavado", "#48C9B0", "Mesa de lavado", 0.3),
            new Etapa("Cocción", "#C0392B", "Marmita 200 L", 0.4, new[]
            {
                ("Cocinar", new[] { "Agregar azúcar y pectina", "Medir grados Brix" }),
                ("Registrar el lote", new[] { "Anotar hora de término", "Muestra para contramuestra" }),
            }),
            new Etapa("Envasado de conservas", "#A93226", "Llenadora volumétrica", 0.15),
            new Etapa("Pasteurizado", "#7B241C", "Autoclave", 0.1, new[]
            {
                ("Pasteurizar", new[] { "Cargar canastillos", "Mantener 100 °C por 20 min" }),
            }),
            new Etapa("Etiquetado de frascos", "#E59866", "Etiquetadora de frascos", 0.05),
        }, new[]
        {
            ("Conservas", new[] { "Recepción y lavado", "Cocción", "Envasado de conservas", "Pasteurizado", "Etiquetado de frascos" }),
        },
        new[]
        {
            new Insumo("CO-MURTA", "Murta fresca", "kg", 6500, "Agrícola Río Negro"),
            new Insumo("CO-FRAMB", "Frambuesa", "kg", 4800, "Berries Purranque"),
            new Insumo("CO-TOMATE", "Tomate", "kg", 900, "Agrícola Río Negro"),
            new Insumo("CO-AZUCAR", "Azúcar granulada", "kg", 1100, "Distribuidora Panadera Sur"),
            new Insumo("CO-PECTINA", "Pectina cítrica", "kg", 18000, "Insumos Alimentarios Sur"),
            new Insumo("CO-FR250", "Frasco 250 g con tapa", "un", 320, "Envases del Pacífico"),
            new Insumo("CO-FR500", "Frasco 500 g con tapa", "un", 420, "Envases del Pacífico"),
            new Insumo("CO-ETIQ", "Etiqueta autoadhesiva", "un", 35, "Gráfica Osorno"),
        },
        new[]
        {
            new Producto("CO-MURTA250", "Mermelada de murta 250 g", "un", 4990, 120, 300, 1,
                "Conservas", new (string, double)[] { ("CO-MURTA", 0.14), ("CO-AZUCAR", 0.11), ("CO-PECTINA", 0.002), ("CO-FR250", 1), ("CO-ETIQ", 1) }, 365),
            new Producto("CO-FRAM250", "Mermelada de frambuesa 250 g", "un", 3990, 150, 350, 1,
                "Conservas", new (string, double)[] { ("CO-FRAMB", 0.14), ("CO-AZUCAR", 0.11), ("CO-PECTINA", 0.002), ("CO-FR250", 1), ("CO-ETIQ", 1) }, 365),
            new Producto("CO-SALSA500", "Salsa de tomate casera 500 g", "un", 3290, 100, 250, 1.2,
                "Conservas", new (string, double)[] { ("CO-TOMATE", 0.75), ("CO-AZUCAR", 0.01), ("CO-FR500", 1), ("CO-ETIQ", 1) }, 540),
        },
        new[]
        {
            new Punto("Cocción", "Grados Brix", "MEDIDA", "°Bx", 62, 66),
            new Punto("Pasteurizado", "Temperatura del autoclave", "MEDIDA", "°C", 98, 102),
            new Punto("Etiquetado de frascos", "¿Lote y vencimiento legibles?", "SI_NO"),
        },
        new[] { ("Daniela Muñoz", 4700.0), ("Jorge Paredes", 4700.0), ("Lucía Alvarado", 4800.0) },
        new[] { "Tienda Gourmet Puerto Varas", "Supermercado El Vecino", "Feria de Productores Osorno" },
        new[]
        {
            ("Autoclave", "Prueba hidrostática y revisión de válvula de seguridad", 90, 0.0),
            ("Marmita 200 L", "Revisión de quemador y agitador", 30, 0.0),
        },
        ("Medir grados Brix",
         "Sacar una muestra con la cuchara, enfriarla 30 s y medir con el refractómetro. La mermelada se corta entre 62 y 66 °Bx; bajo 62 se sigue cocinando de a 3 minutos.")));

        // "Embalaje de muebles" is the first stage in this method passed null instead of a center
        // name, and both routes still end with it. The routes show that a route may order stages
        // differently from the stage block. Lacado is listed after Armado de muebles in the stages
        // but comes before it in "Muebles lacados". The melamina route uses Canteado and no
        // Lacado, while the lacquered route does the reverse. The Router CNC maintenance entry is
        // (0, 60.0) and the Escuadradora entry is (45, 0.0). Across this method, each maintenance
        // tuple has exactly one of its two numbers non-zero.
        rubros.Add(new Rubro("Mueblería", "#8E44AD", new[]
        {
            new Centro("Escuadradora", "MAQUINA", 8, 5, 2000, "#8E44AD"),
            new Centro("Canteadora", "MAQUINA", 8, 5, 1800, "#A569BD"),
            new Centro("Router CNC", "MAQUINA", 16, 5, 4500, "#5B2C6F"),
            new Centro("Banco de armado", "PUESTO", 8, 5, 0, "#BB8FCE"),
            new Centro("Cabina de lacado", "MAQUINA", 8, 5, 2400, "#76448A"),
        }, new[]
        {
            new Etapa("Corte de tableros", "#8E44AD", "Escuadradora", 25, new[]
            {
                ("Optimizar el corte", new[] { "Revisar despiece", "Ubicar vetas" }),
                ("Cortar", new[] { "Cortar piezas", "Rotular cada pieza" }),
            }),
            new Etapa("Canteado", "#A569BD", "Canteadora", 15),
            new Etapa("Mecanizado CNC", "#5B2C6F", "Router CNC", 20, new[]
            {
                ("Mecanizar", new[] { "Cargar el programa", "Perforar bisagras y correderas" }),
            }),
            new Etapa("Armado de muebles", "#BB8FCE", "Banco de armado", 60, new[]
            {
                ("Armar", new[] { "Unir con confirmat", "Instalar herrajes" }),
                ("Regular", new[] { "Regular puertas", "Probar cajones" }),
            }),
            new Etapa("Lacado", "#76448A", "Cabina de lacado", 35),
            new Etapa("Embalaje de muebles", "#95A5A6", null, 15),
        }, new[]
        {
            ("Muebles en melamina", new[] { "Corte de tableros", "Canteado", "Mecanizado CNC", "Armado de muebles", "Embalaje de muebles" }),
            ("Muebles lacados", new[] { "Corte de tableros", "Mecanizado CNC", "Lacado", "Armado de muebles", "Embalaje de muebles" }),
        },
        new[]
        {
            new Insumo("MU-MEL18", "Tablero melamina blanca 18 mm 2440x1830", "un", 32000, "Maderas y Tableros Sur"),
            new Insumo("MU-MDF15", "Tablero MDF 15 mm 2440x1830", "un", 26000, "Maderas y Tableros Sur"),
            new Insumo("MU-TAPAC", "Tapacanto PVC 22 mm", "m", 180, "Herrajes del Sur"),
            new Insumo("MU-BISAG", "Bisagra cierre suave", "un", 2200, "Herrajes del Sur"),
            new Insumo("MU-CORRED", "Corredera telescópica (par)", "un", 4800, "Herrajes del Sur"),
            new Insumo("MU-TIRAD", "Tirador de aluminio 128 mm", "un", 1900, "Herrajes del Sur"),
            new Insumo("MU-LACA", "Laca poliuretano", "lt", 9800, "Pinturas Lago"),
            new Insumo("MU-CONF", "Tornillo confirmat 7x50", "un", 40, "Herrajes del Sur"),
        },
        new[]
        {
            new Producto("MU-COCINA", "Mueble de cocina modular 2 m", "un", 890000, 1, 2, 1.6, "Muebles en melamina",
                new (string, double)[] { ("MU-MEL18", 4.5), ("MU-TAPAC", 38), ("MU-BISAG", 8), ("MU-CORRED", 3), ("MU-TIRAD", 7), ("MU-CONF", 60) }),
            new Producto("MU-CLOSET", "Closet 3 cuerpos", "un", 690000, 1, 3, 1.3, "Muebles en melamina",
                new (string, double)[] { ("MU-MEL18", 5), ("MU-TAPAC", 42), ("MU-BISAG", 6), ("MU-CORRED", 2), ("MU-TIRAD", 5), ("MU-CONF", 70) }),
            new Producto("MU-ESCRIT", "Escritorio con cajonera", "un", 189000, 2, 6, 0.6, "Muebles lacados",
                new (string, double)[] { ("MU-MDF15", 1.4), ("MU-LACA", 0.9), ("MU-CORRED", 3), ("MU-TIRAD", 3), ("MU-CONF", 24) }),
            new Producto("MU-VELAD", "Velador 2 cajones lacado", "un", 69000, 4, 10, 0.3, "Muebles lacados",
                new (string, double)[] { ("MU-MDF15", 0.45), ("MU-LACA", 0.35), ("MU-CORRED", 2), ("MU-TIRAD", 2), ("MU-CONF", 12) }),
        },
        new[]
        {
            new Punto("Corte de tableros", "Escuadra (diferencia de diagonales)", "MEDIDA", "mm", 0, 2),
            new Punto("Lacado", "¿Terminación pareja, sin chorreos?", "SI_NO"),
        },
        new[] { ("Cristian Vargas", 5500.0), ("Felipe Navarro", 5200.0), ("Marcela Ruiz", 5000.0) },
        new[] { "Inmobiliaria Rahue", "Departamentos Vista Volcán", "Oficinas Centro Osorno" },
        new[]
        {
            ("Router CNC", "Cambio de fresas y limpieza de la mesa de vacío", 0, 60.0),
            ("Escuadradora", "Cambio de disco", 45, 0.0),
        },
        ("Perforar bisagras y correderas",
         "Cargar el programa del mueble desde la carpeta de la orden. Fresa de 35 mm para cazoletas a 22 mm del canto. Revisar la primera pieza con el gálibo antes de seguir.")));

        // This entry has only four centers, and the EXTERNO one again passes the three extra
        // trailing arguments with a 0 in its fifth slot. Two stages have a null center: "Diseño y
        // moldería" first and "Empaque de prendas" last. The first of these appears only in
        // "Uniformes bordados", which is also the only route through Bordado. A "un" supply can be
        // used fractionally, for example 0.05 of TX-HILO per polo. This entry has a single
        // maintenance task.
        rubros.Add(new Rubro("Confección textil", "#16A085", new[]
        {
            new Centro("Mesa de corte", "PUESTO", 8, 5, 0, "#16A085"),
            new Centro("Máquinas rectas y overlock", "MAQUINA", 8, 5, 800, "#1ABC9C"),
            new Centro("Bordadora (servicio externo)", "EXTERNO", 24, 7, 0, "#7F8C8D", "Bordados Rahue", 35000, 2),
            new Centro("Plancha industrial", "MAQUINA", 8, 5, 500, "#0E6655"),
        }, new[]
        {
            new Etapa("Diseño y moldería", "#48C9B0", null, 3),
            new Etapa("Corte de tela", "#16A085", "Mesa de corte", 4, new[]
            {
                ("Tender la tela", new[] { "Revisar fallas de la tela", "Tender capas" }),
                ("Cortar", new[] { "Cortar con el molde", "Separar por talla" }),
            }),
            new Etapa("Costura", "#1ABC9C", "Máquinas rectas y overlock", 5, new[]
            {
                ("Unir piezas", new[] { "Hombros y costados", "Mangas" }),
                ("Terminaciones", new[] { "Basta", "Cuello y botones" }),
            }),
            new Etapa("Bordado", "#7F8C8D", "Bordadora (servicio externo)", 0),
            new Etapa("Planchado", "#0E6655", "Plancha industrial", 2),
            new Etapa("Empaque de prendas", "#95A5A6", null, 1),
        }, new[]
        {
            ("Uniformes bordados", new[] { "Diseño y moldería", "Corte de tela", "Costura", "Bordado", "Planchado", "Empaque de prendas" }),
            ("Ropa de trabajo", new[] { "Corte de tela", "Costura", "Planchado", "Empaque de prendas" }),
        },
        new[]
        {
            new Insumo("TX-PIQUE", "Tela piqué algodón", "m", 3800, "Textiles Temuco"),
            new Insumo("TX-GABAR", "Gabardina 100% algodón", "m", 4200, "Textiles Temuco"),
            new Insumo("TX-SOFT", "Tela softshell", "m", 7900, "Textiles Temuco"),
            new Insumo("TX-HILO", "Hilo poliéster (cono)", "un", 2500, "Mercería Osorno"),
            new Insumo("TX-BOTON", "Botón 4 hoyos", "un", 60, "Mercería Osorno"),
            new Insumo("TX-CIERRE", "Cierre 60 cm", "un", 450, "Mercería Osorno"),
            new Insumo("TX-BOLSA", "Bolsa individual", "un", 40, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("TX-POLERA", "Polera piqué bordada", "un", 11990, 20, 80, 1, "Uniformes bordados",
                new (string, double)[] { ("TX-PIQUE", 1.1), ("TX-HILO", 0.05), ("TX-BOTON", 3), ("TX-BOLSA", 1) }),
            new Producto("TX-CHAQ", "Chaqueta softshell corporativa", "un", 34990, 10, 40, 2.2, "Uniformes bordados",
                new (string, double)[] { ("TX-SOFT", 1.6), ("TX-HILO", 0.08), ("TX-CIERRE", 1), ("TX-BOLSA", 1) }),
            new Producto("TX-PANTAL", "Pantalón de trabajo", "un", 17990, 20, 60, 1.4, "Ropa de trabajo",
                new (string, double)[] { ("TX-GABAR", 1.3), ("TX-HILO", 0.06), ("TX-BOTON", 1), ("TX-CIERRE", 1), ("TX-BOLSA", 1) }),
            new Producto("TX-DELANT", "Delantal de cocina", "un", 8990, 20, 60, 0.6, "Ropa de trabajo",
                new (string, double)[] { ("TX-GABAR", 0.9), ("TX-HILO", 0.03), ("TX-BOLSA", 1) }),
        },
        new[]
        {
            new Punto("Costura", "Puntadas por pulgada", "MEDIDA", "ppp", 10, 12),
            new Punto("Empaque de prendas", "¿Talla y logo correctos?", "SI_NO"),
        },
        new[] { ("Patricia Soto", 4300.0), ("Gloria Cárdenas", 4300.0), ("Andrés Toledo", 4600.0) },
        new[] { "Clínica Los Volcanes", "Restaurante La Cocina del Sur", "Transportes Rahue" },
        new[]
        {
            ("Máquinas rectas y overlock", "Limpieza, aceite y cambio de agujas", 15, 0.0),
        },
        ("Revisar fallas de la tela",
         "Desenrollar sobre la mesa con luz rasante. Marcar con tiza las fallas (hilos tirados, manchas) para que ninguna pieza quede encima. Anotar en la orden los metros descartados.")));

        // Two route names, "Impresión offset" and "Impresión digital", are spelled exactly like
        // two stage names. The same text therefore appears in both the route block and the stage
        // block, and products refer to the route. The "Impresión digital" stage carries 6 while
        // the others carry 0.15 to 0.8. The instruction text writes the Punto's 1.4 and 1.6 with
        // decimal commas as "1,4 a 1,6". Editing the control point does not change that text.
        rubros.Add(new Rubro("Imprenta", "#2E86C1", new[]
        {
            new Centro("Estación de preprensa", "PUESTO", 8, 5, 0, "#5DADE2"),
            new Centro("Prensa offset", "MAQUINA", 16, 5, 6000, "#1B4F72"),
            new Centro("Impresora digital", "MAQUINA", 8, 5, 2500, "#2874A6"),
            new Centro("Guillotina", "MAQUINA", 8, 5, 900, "#85C1E9"),
            new Centro("Plastificadora y anilladora", "MAQUINA", 8, 5, 700, "#AED6F1"),
        }, new[]
        {
            new Etapa("Diseño y preprensa", "#5DADE2", "Estación de preprensa", 0.5, new[]
            {
                ("Preparar el archivo", new[] { "Revisar sangrado y resolución", "Prueba de color al cliente" }),
            }),
            new Etapa("Impresión offset", "#1B4F72", "Prensa offset", 0.8, new[]
            {
                ("Montar la prensa", new[] { "Instalar planchas", "Ajustar registro" }),
            }),
            new Etapa("Impresión digital", "#2874A6", "Impresora digital", 6),
            new Etapa("Corte en guillotina", "#85C1E9", "Guillotina", 0.3),
            new Etapa("Terminaciones gráficas", "#AED6F1", "Plastificadora y anilladora", 0.6),
            new Etapa("Empaque gráfico", "#95A5A6", null, 0.15),
        }, new[]
        {
            ("Impresión offset", new[] { "Diseño y preprensa", "Impresión offset", "Corte en guillotina", "Terminaciones gráficas", "Empaque gráfico" }),
            ("Impresión digital", new[] { "Diseño y preprensa", "Impresión digital", "Corte en guillotina", "Empaque gráfico" }),
        },
        new[]
        {
            new Insumo("IM-BOND", "Papel bond 75 g (resma)", "un", 5200, "Papelera del Sur"),
            new Insumo("IM-COUCHE", "Papel couché 170 g (pliego)", "un", 180, "Papelera del Sur"),
            new Insumo("IM-TINTA", "Tinta offset proceso", "kg", 14000, "Gráficos Insumos Chile"),
            new Insumo("IM-PLANCHA", "Plancha offset", "un", 3500, "Gráficos Insumos Chile"),
            new Insumo("IM-LAMINA", "Lámina de plastificado", "m", 300, "Gráficos Insumos Chile"),
            new Insumo("IM-LONA", "Tela PVC para pendón (m²)", "un", 4500, "Gráficos Insumos Chile"),
        },
        new[]
        {
            new Producto("IM-TALON", "Talonario de facturas 50 juegos", "un", 9990, 20, 100, 1,
                "Impresión offset", new (string, double)[] { ("IM-BOND", 0.06), ("IM-TINTA", 0.004), ("IM-PLANCHA", 0.04) }),
            new Producto("IM-FLYER", "Flyer 10x15 cm (millar)", "un", 49990, 2, 10, 4,
                "Impresión offset", new (string, double)[] { ("IM-COUCHE", 42), ("IM-TINTA", 0.05), ("IM-PLANCHA", 4), ("IM-LAMINA", 2) }),
            new Producto("IM-PENDON", "Pendón roller 80x200 cm", "un", 39990, 1, 6, 1,
                "Impresión digital", new (string, double)[] { ("IM-LONA", 1.6) }),
            new Producto("IM-TARJ", "Tarjetas de presentación (millar)", "un", 24990, 1, 5, 2,
                "Impresión digital", new (string, double)[] { ("IM-COUCHE", 12) }),
        },
        new[]
        {
            new Punto("Impresión offset", "Densidad del negro", "MEDIDA", "D", 1.4, 1.6),
            new Punto("Corte en guillotina", "¿Medida final correcta?", "SI_NO"),
        },
        new[] { ("Rodrigo Fuentes", 5000.0), ("Valentina Pino", 4800.0), ("Héctor Leiva", 4600.0) },
        new[] { "Municipalidad (demostración)", "Clínica Los Volcanes", "Universidad del Sur (demostración)" },
        new[]
        {
            ("Prensa offset", "Lavado de rodillos y revisión de la batería de tinta", 7, 0.0),
            ("Guillotina", "Afilado de cuchilla", 60, 0.0),
        },
        ("Ajustar registro",
         "Imprimir 20 pliegos de prueba. Revisar las cruces de registro con la lupa cuenta hilos: la diferencia entre colores no debe superar 0,1 mm. Medir la densidad del negro (1,4 a 1,6).")));

        // Both PUESTO centers carry 0 in the fifth slot and the three MAQUINA centers do not.
        // Stage values are small, from 0.01 to 0.03. This entry lists nine supplies, more than any
        // other industry here. Both control points name "Control de laboratorio", so several
        // points may share one stage. The instruction's "6,5 a 7,5" repeats the pH point's 6.5 and
        // 7.5. Trailing product integers are 730, 730, 365 and 730.
        rubros.Add(new Rubro("Productos de limpieza", "#27AE60", new[]
        {
            new Centro("Balanza de piso", "PUESTO", 8, 5, 0, "#82E0AA"),
            new Centro("Reactor mezclador 500 L", "MAQUINA", 8, 5, 2600, "#1E8449"),
            new Centro("Laboratorio", "PUESTO", 8, 5, 0, "#F4D03F"),
            new Centro("Llenadora de líquidos", "MAQUINA", 8, 5, 1600, "#239B56"),
            new Centro("Etiquetadora de envases", "MAQUINA", 8, 5, 600, "#58D68D"),
        }, new[]
        {
            new Etapa("Pesaje de materias primas", "#82E0AA", "Balanza de piso", 0.02, new[]
            {
                ("Pesar", new[] { "Verificar balanza con pesa patrón", "Pesar según la fórmula" }),
            }),
            new Etapa("Mezcla en reactor", "#1E8449", "Reactor mezclador 500 L", 0.03, new[]
            {
                ("Mezclar", new[] { "Cargar agua y tensioactivo", "Agregar fragancia y colorante" }),
            }),
            new Etapa("Control de laboratorio", "#F4D03F", "Laboratorio", 0.01, new[]
            {
                ("Analizar la muestra", new[] { "Medir pH", "Medir viscosidad" }),
            }),
            new Etapa("Envasado de químicos", "#239B56", "Llenadora de líquidos", 0.03),
            new Etapa("Etiquetado de envases", "#58D68D", "Etiquetadora de envases", 0.01),
        }, new[]
        {
            ("Químicos de limpieza", new[] { "Pesaje de materias primas", "Mezcla en reactor", "Control de laboratorio", "Envasado de químicos", "Etiquetado de envases" }),
        },
        new[]
        {
            new Insumo("QU-LAURIL", "Lauril éter sulfato de sodio 70%", "kg", 2900, "Químicos Industriales Sur"),
            new Insumo("QU-GLICER", "Glicerina", "kg", 2400, "Químicos Industriales Sur"),
            new Insumo("QU-FRAG", "Fragancia lavanda", "kg", 19000, "Aromas y Esencias Chile"),
            new Insumo("QU-HIPO", "Hipoclorito de sodio 10%", "kg", 650, "Químicos Industriales Sur"),
            new Insumo("QU-ALCOH", "Alcohol etílico 96°", "lt", 2800, "Químicos Industriales Sur"),
            new Insumo("QU-CARBO", "Carbopol", "kg", 22000, "Químicos Industriales Sur"),
            new Insumo("QU-ENV1", "Envase PET 1 L con tapa", "un", 260, "Envases del Pacífico"),
            new Insumo("QU-BIDON5", "Bidón 5 L con tapa", "un", 690, "Envases del Pacífico"),
            new Insumo("QU-ETIQ", "Etiqueta impresa", "un", 30, "Gráfica Osorno"),
        },
        new[]
        {
            new Producto("QU-JABON1", "Jabón líquido de manos 1 L", "un", 2490, 200, 500, 1,
                "Químicos de limpieza", new (string, double)[] { ("QU-LAURIL", 0.12), ("QU-GLICER", 0.02), ("QU-FRAG", 0.003), ("QU-ENV1", 1), ("QU-ETIQ", 1) }, 730),
            new Producto("QU-DETER5", "Detergente líquido 5 L", "un", 8990, 80, 200, 3,
                "Químicos de limpieza", new (string, double)[] { ("QU-LAURIL", 0.75), ("QU-FRAG", 0.015), ("QU-BIDON5", 1), ("QU-ETIQ", 1) }, 730),
            new Producto("QU-CLORO1", "Cloro gel 1 L", "un", 1890, 300, 700, 0.8,
                "Químicos de limpieza", new (string, double)[] { ("QU-HIPO", 0.6), ("QU-ENV1", 1), ("QU-ETIQ", 1) }, 365),
            new Producto("QU-ALCGEL", "Alcohol gel 500 ml", "un", 2990, 150, 400, 0.9,
                "Químicos de limpieza", new (string, double)[] { ("QU-ALCOH", 0.36), ("QU-CARBO", 0.003), ("QU-GLICER", 0.01), ("QU-ENV1", 1), ("QU-ETIQ", 1) }, 730),
        },
        new[]
        {
            new Punto("Control de laboratorio", "pH de la mezcla", "MEDIDA", "pH", 6.5, 7.5),
            new Punto("Control de laboratorio", "Viscosidad", "MEDIDA", "cP", 2500, 3500),
        },
        new[] { ("Paula Henríquez", 5200.0), ("Sebastián Mora", 4800.0), ("Ignacio Barría", 4700.0) },
        new[] { "Distribuidora Aseo Total", "Hotel Bahía Sur", "Clínica Los Volcanes" },
        new[]
        {
            ("Reactor mezclador 500 L", "Revisión de sellos y motorreductor", 60, 0.0),
            ("Llenadora de líquidos", "Calibración de boquillas", 30, 0.0),
        },
        ("Medir pH",
         "Tomar 100 ml de la mezcla a 25 °C. Calibrar el pHmetro con los buffer 4 y 7 cada mañana. Rango aceptado 6,5 a 7,5; fuera de rango se corrige con ácido cítrico o soda y se vuelve a medir.")));

        // Fermentadores is a MAQUINA center with 24 and 7 in its first two numbers, the same pair
        // the EXTERNO centers use. "Etiquetado y caja" has no center. Every product recipe here
        // takes 24 CE-BOT, 24 CE-TAPA and 1 CE-CAJA, matching the "caja 24" in each product name.
        // The IPA and Lager recipes take 0.04 and 0.012 of CE-LUPU, a ratio of about 3.3, which
        // the instruction text rounds to "3 veces". Both control points are MEDIDA, each with the
        // smaller number first.
        rubros.Add(new Rubro("Cervecería artesanal", "#B9770E", new[]
        {
            new Centro("Molino de malta", "MAQUINA", 8, 5, 500, "#D68910"),
            new Centro("Olla de cocción 500 L", "MAQUINA", 8, 5, 3000, "#B9770E"),
            new Centro("Fermentadores", "MAQUINA", 24, 7, 800, "#7E5109"),
            new Centro("Embotelladora", "MAQUINA", 8, 5, 2000, "#F5B041"),
        }, new[]
        {
            new Etapa("Molienda", "#D68910", "Molino de malta", 1),
            new Etapa("Maceración y cocción", "#B9770E", "Olla de cocción 500 L", 3, new[]
            {
                ("Macerar", new[] { "Agua a 67 °C", "Reposo 60 minutos" }),
                ("Hervir", new[] { "Lúpulo de amargor", "Lúpulo de aroma" }),
            }),
            new Etapa("Fermentación y maduración", "#7E5109", "Fermentadores", 1.5, new[]
            {
                ("Fermentar", new[] { "Inocular la levadura", "Controlar temperatura diaria" }),
            }),
            new Etapa("Embotellado", "#F5B041", "Embotelladora", 2),
            new Etapa("Etiquetado y caja", "#95A5A6", null, 1),
        }, new[]
        {
            ("Cerveza", new[] { "Molienda", "Maceración y cocción", "Fermentación y maduración", "Embotellado", "Etiquetado y caja" }),
        },
        new[]
        {
            new Insumo("CE-PILS", "Malta pilsen", "kg", 1400, "Maltas del Sur"),
            new Insumo("CE-CARAM", "Malta caramelo", "kg", 2100, "Maltas del Sur"),
            new Insumo("CE-LUPU", "Lúpulo en pellet", "kg", 38000, "Lúpulos Patagonia"),
            new Insumo("CE-LEVAD", "Levadura cervecera (sobre)", "un", 6500, "Lúpulos Patagonia"),
            new Insumo("CE-BOT", "Botella ámbar 330 ml", "un", 180, "Envases del Pacífico"),
            new Insumo("CE-TAPA", "Tapa corona", "un", 12, "Envases del Pacífico"),
            new Insumo("CE-CAJA", "Caja de cartón 24 botellas", "un", 690, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("CE-LAGER", "Cerveza Lager 330 ml (caja 24)", "un", 36990, 20, 60, 1,
                "Cerveza", new (string, double)[] { ("CE-PILS", 1.6), ("CE-LUPU", 0.012), ("CE-LEVAD", 0.05), ("CE-BOT", 24), ("CE-TAPA", 24), ("CE-CAJA", 1) }, 180),
            new Producto("CE-IPA", "Cerveza IPA 330 ml (caja 24)", "un", 42990, 15, 50, 1.1,
                "Cerveza", new (string, double)[] { ("CE-PILS", 1.7), ("CE-CARAM", 0.2), ("CE-LUPU", 0.04), ("CE-LEVAD", 0.05), ("CE-BOT", 24), ("CE-TAPA", 24), ("CE-CAJA", 1) }, 150),
            new Producto("CE-STOUT", "Cerveza Stout 330 ml (caja 24)", "un", 42990, 10, 40, 1.1,
                "Cerveza", new (string, double)[] { ("CE-PILS", 1.5), ("CE-CARAM", 0.45), ("CE-LUPU", 0.015), ("CE-LEVAD", 0.05), ("CE-BOT", 24), ("CE-TAPA", 24), ("CE-CAJA", 1) }, 180),
        },
        new[]
        {
            new Punto("Maceración y cocción", "Densidad inicial", "MEDIDA", "OG", 1.048, 1.056),
            new Punto("Fermentación y maduración", "Densidad final", "MEDIDA", "FG", 1.008, 1.014),
        },
        new[] { ("Tomás Weber", 5500.0), ("Francisca Kunz", 5000.0), ("Matías Schmidt", 4800.0) },
        new[] { "Bar Cervecero del Sur", "Restaurante La Cocina del Sur", "Distribuidora Bebidas Osorno" },
        new[]
        {
            ("Embotelladora", "Sanitización y cambio de empaquetaduras", 14, 0.0),
            ("Olla de cocción 500 L", "Descalcificado y revisión del quemador", 30, 0.0),
        },
        ("Lúpulo de aroma",
         "Agregar el lúpulo de aroma en los últimos 5 minutos del hervor y apagar. Pesar al gramo según la receta del lote; la IPA lleva 3 veces más que la Lager.")));

        // This entry has six centers, and Cámara de maduración alone uses 24 and 7. The "Quesillo
        // fresco" route is the matured route minus "Salmuera y maduración", so QS-QUESILLO never
        // reaches that stage. Recipes carry very small doubles such as 0.0003 of QS-CUAJO and
        // 0.0002 of QS-CACL. QS-BOLSA appears as 0.25 for products sold by "kg" and as 1 for the
        // "un" product. Trailing integers are 90, 75 and 15.
        rubros.Add(new Rubro("Quesería", "#F1C40F", new[]
        {
            new Centro("Tina de recepción de leche", "PUESTO", 8, 6, 0, "#F7DC6F"),
            new Centro("Pasteurizador de placas", "MAQUINA", 8, 6, 2500, "#F1C40F"),
            new Centro("Tina quesera 1.000 L", "MAQUINA", 8, 6, 1800, "#D4AC0D"),
            new Centro("Prensa neumática", "MAQUINA", 8, 6, 900, "#B7950B"),
            new Centro("Cámara de maduración", "MAQUINA", 24, 7, 600, "#9A7D0A"),
            new Centro("Envasadora al vacío de quesos", "MAQUINA", 8, 6, 1200, "#7D6608"),
        }, new[]
        {
            new Etapa("Recepción de leche", "#F7DC6F", "Tina de recepción de leche", 0.05),
            new Etapa("Pasteurización de leche", "#F1C40F", "Pasteurizador de placas", 0.1),
            new Etapa("Cuajado y corte", "#D4AC0D", "Tina quesera 1.000 L", 0.3, new[]
            {
                ("Cuajar", new[] { "Agregar fermento y cuajo a 32 °C", "Esperar 35 minutos" }),
                ("Cortar la cuajada", new[] { "Corte de la cuajada", "Agitar y desuerar" }),
            }),
            new Etapa("Moldeo y prensado", "#B7950B", "Prensa neumática", 0.25),
            new Etapa("Salmuera y maduración", "#9A7D0A", "Cámara de maduración", 0.05, new[]
            {
                ("Madurar", new[] { "Salmuera 18 horas", "Voltear cada 2 días" }),
            }),
            new Etapa("Envasado de quesos", "#7D6608", "Envasadora al vacío de quesos", 0.1),
        }, new[]
        {
            ("Quesos madurados", new[] { "Recepción de leche", "Pasteurización de leche", "Cuajado y corte", "Moldeo y prensado", "Salmuera y maduración", "Envasado de quesos" }),
            ("Quesillo fresco", new[] { "Recepción de leche", "Pasteurización de leche", "Cuajado y corte", "Moldeo y prensado", "Envasado de quesos" }),
        },
        new[]
        {
            new Insumo("QS-LECHE", "Leche cruda", "lt", 420, "Lechería El Roble"),
            new Insumo("QS-CUAJO", "Cuajo líquido", "lt", 28000, "Insumos Lácteos Sur"),
            new Insumo("QS-CACL", "Cloruro de calcio", "kg", 3500, "Insumos Lácteos Sur"),
            new Insumo("QS-FERM", "Fermento láctico (sobre)", "un", 9000, "Insumos Lácteos Sur"),
            new Insumo("QS-SAL", "Sal para salmuera", "kg", 400, "Distribuidora Panadera Sur"),
            new Insumo("QS-BOLSA", "Bolsa termocontraíble para queso", "un", 60, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("QS-GAUDA", "Queso gauda", "kg", 8990, 40, 120, 1, "Quesos madurados",
                new (string, double)[] { ("QS-LECHE", 10), ("QS-CUAJO", 0.0003), ("QS-CACL", 0.0002), ("QS-FERM", 0.01), ("QS-SAL", 0.02), ("QS-BOLSA", 0.25) }, 90),
            new Producto("QS-MANTEC", "Queso mantecoso", "kg", 9490, 30, 100, 1, "Quesos madurados",
                new (string, double)[] { ("QS-LECHE", 9.5), ("QS-CUAJO", 0.0003), ("QS-CACL", 0.0002), ("QS-FERM", 0.01), ("QS-SAL", 0.02), ("QS-BOLSA", 0.25) }, 75),
            new Producto("QS-QUESILLO", "Quesillo 500 g", "un", 2990, 100, 300, 0.4, "Quesillo fresco",
                new (string, double)[] { ("QS-LECHE", 3.5), ("QS-CUAJO", 0.0001), ("QS-SAL", 0.005), ("QS-BOLSA", 1) }, 15),
        },
        new[]
        {
            new Punto("Pasteurización de leche", "Temperatura de pasteurización", "MEDIDA", "°C", 72, 75),
            new Punto("Cuajado y corte", "pH de la cuajada", "MEDIDA", "pH", 6.3, 6.6),
            new Punto("Envasado de quesos", "¿Sello hermético?", "SI_NO"),
        },
        new[] { ("Elena Barrientos", 4600.0), ("Raúl Oyarzún", 4700.0), ("Sofía Hott", 4500.0) },
        new[] { "Distribuidora Sur Lácteos", "Supermercado El Vecino", "Hotel Bahía Sur" },
        new[]
        {
            ("Pasteurizador de placas", "Limpieza CIP y revisión de empaquetaduras", 7, 0.0),
            ("Envasadora al vacío de quesos", "Cambio de banda selladora", 0, 60.0),
        },
        ("Corte de la cuajada",
         "Cortar cuando la cuajada se abre limpia con el dedo (prueba del quiebre). Lira de 1 cm para gauda, de 2 cm para mantecoso. Agitar suave 10 minutos antes de desuerar.")));

        // "Longanizas frescas" skips "Cocción y ahumado". As a result, CC-LONGA never passes the
        // stage that carries the 70 to 74 control point, while CC-VIENESA and CC-JAMON both do.
        // The Desposte stage value is 0.4 and the other four are 0.1 or 0.2. The instruction
        // targets the Embutido sub-step "Embutir y atar". Trailing product integers are 20, 45 and
        // 30.
        rubros.Add(new Rubro("Cecinas", "#CB4335", new[]
        {
            new Centro("Mesa de desposte", "PUESTO", 8, 5, 0, "#E6B0AA"),
            new Centro("Moledora y mezcladora", "MAQUINA", 8, 5, 1500, "#CB4335"),
            new Centro("Embutidora", "MAQUINA", 8, 5, 1400, "#B03A2E"),
            new Centro("Horno de cocción y ahumado", "MAQUINA", 16, 5, 3200, "#943126"),
            new Centro("Envasadora termoformadora", "MAQUINA", 8, 5, 1600, "#78281F"),
        }, new[]
        {
            new Etapa("Desposte", "#E6B0AA", "Mesa de desposte", 0.4, new[]
            {
                ("Despostar", new[] { "Separar cortes", "Retirar huesos y nervios" }),
            }),
            new Etapa("Molienda y mezcla de carnes", "#CB4335", "Moledora y mezcladora", 0.1),
            new Etapa("Embutido", "#B03A2E", "Embutidora", 0.2, new[]
            {
                ("Embutir", new[] { "Hidratar la tripa", "Embutir y atar" }),
            }),
            new Etapa("Cocción y ahumado", "#943126", "Horno de cocción y ahumado", 0.1),
            new Etapa("Envasado al vacío de cecinas", "#78281F", "Envasadora termoformadora", 0.1),
        }, new[]
        {
            ("Cecinas cocidas", new[] { "Desposte", "Molienda y mezcla de carnes", "Embutido", "Cocción y ahumado", "Envasado al vacío de cecinas" }),
            ("Longanizas frescas", new[] { "Desposte", "Molienda y mezcla de carnes", "Embutido", "Envasado al vacío de cecinas" }),
        },
        new[]
        {
            new Insumo("CC-CERDO", "Carne de cerdo", "kg", 3900, "Frigorífico Osorno"),
            new Insumo("CC-VACUNO", "Carne de vacuno", "kg", 6900, "Frigorífico Osorno"),
            new Insumo("CC-TOCINO", "Tocino", "kg", 2500, "Frigorífico Osorno"),
            new Insumo("CC-SALCURA", "Sal de cura", "kg", 2800, "Condimentos del Sur"),
            new Insumo("CC-CONDIM", "Condimento para longaniza", "kg", 9000, "Condimentos del Sur"),
            new Insumo("CC-TRIPAN", "Tripa natural de cerdo", "m", 250, "Condimentos del Sur"),
            new Insumo("CC-TRIPAC", "Tripa celulósica", "m", 120, "Condimentos del Sur"),
            new Insumo("CC-FILM", "Film para termoformado", "un", 90, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("CC-LONGA", "Longaniza artesanal", "kg", 6990, 30, 100, 1, "Longanizas frescas",
                new (string, double)[] { ("CC-CERDO", 0.75), ("CC-TOCINO", 0.2), ("CC-CONDIM", 0.03), ("CC-TRIPAN", 3), ("CC-FILM", 0.25) }, 20),
            new Producto("CC-VIENESA", "Vienesa", "kg", 4990, 40, 120, 1, "Cecinas cocidas",
                new (string, double)[] { ("CC-CERDO", 0.5), ("CC-VACUNO", 0.2), ("CC-TOCINO", 0.2), ("CC-SALCURA", 0.02), ("CC-TRIPAC", 8), ("CC-FILM", 0.25) }, 45),
            new Producto("CC-JAMON", "Jamón cocido", "kg", 8990, 20, 60, 1.2, "Cecinas cocidas",
                new (string, double)[] { ("CC-CERDO", 0.95), ("CC-SALCURA", 0.03), ("CC-FILM", 0.2) }, 30),
        },
        new[]
        {
            new Punto("Cocción y ahumado", "Temperatura interna del producto", "MEDIDA", "°C", 70, 74),
            new Punto("Envasado al vacío de cecinas", "¿Vacío correcto, sin aire?", "SI_NO"),
        },
        new[] { ("Manuel Guarda", 4900.0), ("Javiera Cárcamo", 4600.0), ("Luis Antilef", 4700.0) },
        new[] { "Carnicería del Centro", "Supermercado El Vecino", "Casino escolar Rahue" },
        new[]
        {
            ("Horno de cocción y ahumado", "Limpieza del generador de humo", 7, 0.0),
            ("Embutidora", "Revisión de pistón y sellos", 30, 0.0),
        },
        ("Embutir y atar",
         "Embutir sin aire: si se ven burbujas, pinchar con la aguja. Atar cada 12 cm para longaniza y cada 10 cm para vienesa; mantener la masa bajo 4 °C durante todo el embutido.")));

        // Three MAQUINA centers use 24 and 5. The two routes split on the injection stage: "Piezas
        // grandes" uses the 250 t stage plus "Rebabado y control", while "Piezas chicas" uses the
        // 120 t stage and skips rebabado. PL-TAPA and PL-PINZA therefore bypass the wall-thickness
        // point, but the large-piece SI_NO point applies to PL-CAJON and PL-BALDE. "Secado de
        // resina" carries 0.005, the smallest stage value in the method. These products pass no
        // trailing integer.
        rubros.Add(new Rubro("Plásticos por inyección", "#1F618D", new[]
        {
            new Centro("Secador de resina", "MAQUINA", 24, 5, 300, "#5499C7"),
            new Centro("Inyectora 250 t", "MAQUINA", 24, 5, 5500, "#1F618D"),
            new Centro("Inyectora 120 t", "MAQUINA", 24, 5, 3800, "#2471A3"),
            new Centro("Mesa de rebabado", "PUESTO", 8, 5, 0, "#A9CCE3"),
            new Centro("Molino de reciclaje", "MAQUINA", 8, 5, 700, "#7FB3D5"),
        }, new[]
        {
            new Etapa("Secado de resina", "#5499C7", "Secador de resina", 0.005),
            new Etapa("Inyección en máquina grande", "#1F618D", "Inyectora 250 t", 0.6, new[]
            {
                ("Arrancar el molde", new[] { "Precalentar el molde", "Ajustar presión y tiempo de ciclo" }),
            }),
            new Etapa("Inyección en máquina chica", "#2471A3", "Inyectora 120 t", 0.25),
            new Etapa("Rebabado y control", "#A9CCE3", "Mesa de rebabado", 0.15),
            new Etapa("Empaque de piezas plásticas", "#95A5A6", null, 0.04),
        }, new[]
        {
            ("Piezas grandes", new[] { "Secado de resina", "Inyección en máquina grande", "Rebabado y control", "Empaque de piezas plásticas" }),
            ("Piezas chicas", new[] { "Secado de resina", "Inyección en máquina chica", "Empaque de piezas plásticas" }),
        },
        new[]
        {
            new Insumo("PL-PP", "Polipropileno inyección", "kg", 1450, "Resinas del Pacífico"),
            new Insumo("PL-HDPE", "Polietileno de alta densidad", "kg", 1500, "Resinas del Pacífico"),
            new Insumo("PL-MASTER", "Masterbatch de color", "kg", 6500, "Resinas del Pacífico"),
            new Insumo("PL-CAJA", "Caja de cartón para despacho", "un", 600, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("PL-CAJON", "Cajón cosechero 30 kg", "un", 6990, 200, 600, 1, "Piezas grandes",
                new (string, double)[] { ("PL-PP", 1.6), ("PL-MASTER", 0.03), ("PL-CAJA", 0.05) }),
            new Producto("PL-BALDE", "Balde 20 L con tapa", "un", 4990, 200, 500, 0.8, "Piezas grandes",
                new (string, double)[] { ("PL-HDPE", 0.9), ("PL-MASTER", 0.02), ("PL-CAJA", 0.1) }),
            new Producto("PL-TAPA", "Tapa rosca 38 mm (millar)", "un", 14990, 20, 60, 8, "Piezas chicas",
                new (string, double)[] { ("PL-PP", 2.5), ("PL-MASTER", 0.05), ("PL-CAJA", 1) }),
            new Producto("PL-PINZA", "Pinzas para ropa (bolsa 24)", "un", 1490, 300, 900, 0.3, "Piezas chicas",
                new (string, double)[] { ("PL-PP", 0.1), ("PL-CAJA", 0.02) }),
        },
        new[]
        {
            new Punto("Inyección en máquina grande", "¿Pieza completa, sin rechupes?", "SI_NO"),
            new Punto("Rebabado y control", "Espesor de pared", "MEDIDA", "mm", 2.8, 3.2),
        },
        new[] { ("Diego Vidal", 5000.0), ("Camila Uribe", 4800.0), ("Pablo Rehbein", 5200.0) },
        new[] { "Agrícola Los Avellanos", "Ferretería Industrial Osorno", "Distribuidora Hogar Sur" },
        new[]
        {
            ("Inyectora 250 t", "Cambio de aceite hidráulico y filtros", 0, 500.0),
            ("Inyectora 120 t", "Limpieza de husillo y boquilla", 30, 0.0),
        },
        ("Ajustar presión y tiempo de ciclo",
         "Partir con los parámetros de la ficha del molde. Si la pieza sale con rechupes, subir 5 % la presión de mantenimiento; si sale con rebaba, bajar la presión de inyección. Anotar el ciclo final en la orden.")));

        // The EXTERNO Termopanel center keeps the same pattern: three extra trailing arguments, 0
        // in the fifth slot and 0 on its stage. The simple-glass route is the termopanel route
        // without the Termopanel stage. Only VE-CORR150 takes it, and the other two products pass
        // through the external stage. "Despacho a obra" has no center, and there is a single
        // maintenance entry. The instruction targets "Revisar medidas de la obra" under "Corte de
        // perfiles".
        rubros.Add(new Rubro("Ventanas de aluminio y PVC", "#34495E", new[]
        {
            new Centro("Tronzadora doble cabezal", "MAQUINA", 8, 5, 2200, "#34495E"),
            new Centro("Copiadora y punzonadora", "MAQUINA", 8, 5, 1200, "#5D6D7E"),
            new Centro("Mesa de armado de ventanas", "PUESTO", 8, 5, 0, "#85929E"),
            new Centro("Termopanel (servicio externo)", "EXTERNO", 24, 7, 0, "#7F8C8D", "Vidrios Termopanel Sur", 38000, 3),
            new Centro("Mesa de vidriado", "PUESTO", 8, 5, 0, "#AEB6BF"),
        }, new[]
        {
            new Etapa("Corte de perfiles", "#34495E", "Tronzadora doble cabezal", 25, new[]
            {
                ("Cortar perfiles", new[] { "Revisar medidas de la obra", "Cortar a 45°" }),
            }),
            new Etapa("Mecanizado de perfiles", "#5D6D7E", "Copiadora y punzonadora", 20),
            new Etapa("Armado de marcos", "#85929E", "Mesa de armado de ventanas", 45, new[]
            {
                ("Armar", new[] { "Escuadras y tornillos", "Sellar uniones" }),
            }),
            new Etapa("Termopanel", "#7F8C8D", "Termopanel (servicio externo)", 0),
            new Etapa("Vidriado y burletes", "#AEB6BF", "Mesa de vidriado", 30),
            new Etapa("Despacho a obra", "#95A5A6", null, 15),
        }, new[]
        {
            ("Ventanas con termopanel", new[] { "Corte de perfiles", "Mecanizado de perfiles", "Armado de marcos", "Termopanel", "Vidriado y burletes", "Despacho a obra" }),
            ("Ventanas con vidrio simple", new[] { "Corte de perfiles", "Mecanizado de perfiles", "Armado de marcos", "Vidriado y burletes", "Despacho a obra" }),
        },
        new[]
        {
            new Insumo("VE-ALU25", "Perfil aluminio línea 25 (barra 6 m)", "un", 14500, "Aluminios del Sur"),
            new Insumo("VE-PVC", "Perfil PVC ventana (barra 6 m)", "un", 19800, "Aluminios del Sur"),
            new Insumo("VE-VIDRIO", "Vidrio incoloro 4 mm (m²)", "un", 9800, "Vidrios Termopanel Sur"),
            new Insumo("VE-BURLETE", "Burlete EPDM", "m", 350, "Aluminios del Sur"),
            new Insumo("VE-FELPA", "Felpa", "m", 120, "Aluminios del Sur"),
            new Insumo("VE-CIERRE", "Cierre embutido", "un", 3900, "Aluminios del Sur"),
            new Insumo("VE-RUEDA", "Ruedas para corredera (par)", "un", 2800, "Aluminios del Sur"),
        },
        new[]
        {
            new Producto("VE-CORR150", "Ventana corredera aluminio 150x120", "un", 189000, 2, 8, 1,
                "Ventanas con vidrio simple", new (string, double)[] { ("VE-ALU25", 3.2), ("VE-VIDRIO", 1.8), ("VE-BURLETE", 9), ("VE-FELPA", 10), ("VE-CIERRE", 1), ("VE-RUEDA", 2) }),
            new Producto("VE-PVC120", "Ventana PVC termopanel 120x120", "un", 329000, 2, 6, 1.2,
                "Ventanas con termopanel", new (string, double)[] { ("VE-PVC", 3), ("VE-VIDRIO", 2.9), ("VE-BURLETE", 10), ("VE-CIERRE", 1) }),
            new Producto("VE-PUERTA", "Puerta corredera aluminio 200x210 termopanel", "un", 459000, 1, 3, 1.6,
                "Ventanas con termopanel", new (string, double)[] { ("VE-ALU25", 5), ("VE-VIDRIO", 8.4), ("VE-BURLETE", 16), ("VE-FELPA", 16), ("VE-CIERRE", 1), ("VE-RUEDA", 2) }),
        },
        new[]
        {
            new Punto("Armado de marcos", "Diagonales del marco (diferencia)", "MEDIDA", "mm", 0, 2),
            new Punto("Vidriado y burletes", "¿Corre suave y cierra hermético?", "SI_NO"),
        },
        new[] { ("Marco Paillalef", 5200.0), ("Iván Saldivia", 5000.0), ("Carolina Neira", 4800.0) },
        new[] { "Constructora Los Lagos", "Departamentos Vista Volcán", "Inmobiliaria Rahue" },
        new[]
        {
            ("Tronzadora doble cabezal", "Cambio de discos y revisión de escuadra", 45, 0.0),
        },
        ("Revisar medidas de la obra",
         "Medir el vano en tres puntos (arriba, al medio y abajo) y usar la medida menor. Descontar 1 cm por lado para el sello. Si la diferencia entre diagonales del vano supera 5 mm, avisar al jefe de obra antes de cortar.")));

        // All five centers are MAQUINA with 16 and 6. "Harinas y mezclas" skips Peletizado and
        // "Enfriado de pellets", so AA-AVES avoids the PDI point but still passes the Ensacado
        // point from 24.8 to 25.3. Leaving out the AA-SACO line, the recipe quantities sum to 23.5
        // for AA-LECHERO (9+6+7+0.5+1), 23.8 for AA-TERNERO and 22.6 for AA-AVES. The
        // instruction's "bajo 90" matches the smaller PDI bound.
        rubros.Add(new Rubro("Alimento para animales", "#7D6608", new[]
        {
            new Centro("Molino de martillos", "MAQUINA", 16, 6, 2200, "#7D6608"),
            new Centro("Mezcladora horizontal", "MAQUINA", 16, 6, 1800, "#9C640C"),
            new Centro("Peletizadora", "MAQUINA", 16, 6, 4200, "#B9770E"),
            new Centro("Enfriador de pellets", "MAQUINA", 16, 6, 900, "#CA6F1E"),
            new Centro("Ensacadora", "MAQUINA", 16, 6, 1300, "#DC7633"),
        }, new[]
        {
            new Etapa("Molienda de granos", "#7D6608", "Molino de martillos", 0.1),
            new Etapa("Mezcla de la ración", "#9C640C", "Mezcladora horizontal", 0.05, new[]
            {
                ("Mezclar", new[] { "Cargar macro ingredientes", "Agregar núcleo y melaza" }),
            }),
            new Etapa("Peletizado", "#B9770E", "Peletizadora", 0.15, new[]
            {
                ("Peletizar", new[] { "Acondicionar con vapor", "Revisar largo del pellet" }),
            }),
            new Etapa("Enfriado de pellets", "#CA6F1E", "Enfriador de pellets", 0.05),
            new Etapa("Ensacado", "#DC7633", "Ensacadora", 0.08),
        }, new[]
        {
            ("Alimento peletizado", new[] { "Molienda de granos", "Mezcla de la ración", "Peletizado", "Enfriado de pellets", "Ensacado" }),
            ("Harinas y mezclas", new[] { "Molienda de granos", "Mezcla de la ración", "Ensacado" }),
        },
        new[]
        {
            new Insumo("AA-MAIZ", "Maíz grano", "kg", 260, "Agrícola Los Avellanos"),
            new Insumo("AA-TRIGO", "Trigo forrajero", "kg", 230, "Agrícola Los Avellanos"),
            new Insumo("AA-SOYA", "Afrecho de soya", "kg", 520, "Granos del Sur"),
            new Insumo("AA-NUCLEO", "Núcleo vitamínico mineral", "kg", 2900, "Nutrición Animal Chile"),
            new Insumo("AA-MELAZA", "Melaza", "kg", 330, "Granos del Sur"),
            new Insumo("AA-SACO", "Saco de polipropileno 25 kg", "un", 260, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("AA-LECHERO", "Pellet lechero 25 kg", "un", 11990, 200, 800, 1, "Alimento peletizado",
                new (string, double)[] { ("AA-MAIZ", 9), ("AA-TRIGO", 6), ("AA-SOYA", 7), ("AA-NUCLEO", 0.5), ("AA-MELAZA", 1), ("AA-SACO", 1) }),
            new Producto("AA-TERNERO", "Pellet terneros 25 kg", "un", 13990, 100, 400, 1, "Alimento peletizado",
                new (string, double)[] { ("AA-MAIZ", 8), ("AA-SOYA", 9), ("AA-TRIGO", 5), ("AA-NUCLEO", 0.8), ("AA-MELAZA", 1), ("AA-SACO", 1) }),
            new Producto("AA-AVES", "Mezcla para aves 25 kg", "un", 10990, 100, 500, 0.7, "Harinas y mezclas",
                new (string, double)[] { ("AA-MAIZ", 14), ("AA-SOYA", 8), ("AA-NUCLEO", 0.6), ("AA-SACO", 1) }),
        },
        new[]
        {
            new Punto("Peletizado", "Durabilidad del pellet (PDI)", "MEDIDA", "%", 90, 98),
            new Punto("Ensacado", "Peso del saco", "MEDIDA", "kg", 24.8, 25.3),
        },
        new[] { ("Fernando Klenner", 5000.0), ("Rodrigo Ancapán", 4600.0), ("Nicolás Bórquez", 4700.0) },
        new[] { "Lechería El Roble", "Cooperativa Campesina Sur", "Agrícola Los Avellanos" },
        new[]
        {
            ("Peletizadora", "Cambio de matriz y rodillos", 0, 400.0),
            ("Molino de martillos", "Cambio de martillos y harnero", 30, 0.0),
        },
        ("Acondicionar con vapor",
         "Llevar la harina a 80–85 °C con vapor seco antes de la matriz. Si el pellet sale quebradizo (PDI bajo 90), subir el vapor; si se atora la matriz, bajarlo y revisar la humedad de la mezcla.")));

        // The EXTERNO Ahumadora follows the external-center pattern, and its Ahumado stage carries
        // 0. The two routes share the first three stages and the last stage. They differ only in
        // "Congelado IQF" versus "Ahumado", so the IQF temperature point applies only to the
        // frozen products. That point's bounds are both negative, -20 and -18, still passed
        // smaller first. SA-PORCION takes 33 SA-BOLSA and 9.5 SA-ENTERO. Trailing integers are
        // 365, 365 and 30.
        rubros.Add(new Rubro("Proceso de salmón", "#F1948A", new[]
        {
            new Centro("Mesa de recepción y eviscerado", "PUESTO", 16, 6, 0, "#FADBD8"),
            new Centro("Fileteadora", "MAQUINA", 16, 6, 3500, "#F1948A"),
            new Centro("Mesa de recorte", "PUESTO", 16, 6, 0, "#EC7063"),
            new Centro("Túnel de congelado", "MAQUINA", 24, 7, 2800, "#5DADE2"),
            new Centro("Envasadora de salmón", "MAQUINA", 16, 6, 1500, "#E74C3C"),
            new Centro("Ahumadora (servicio externo)", "EXTERNO", 24, 7, 0, "#7F8C8D", "Ahumados Calbuco", 120000, 2),
        }, new[]
        {
            new Etapa("Recepción y eviscerado", "#FADBD8", "Mesa de recepción y eviscerado", 0.05),
            new Etapa("Fileteado", "#F1948A", "Fileteadora", 0.1),
            new Etapa("Recorte y despinado", "#EC7063", "Mesa de recorte", 0.2, new[]
            {
                ("Recortar", new[] { "Retirar grasa ventral", "Despinar con pinza" }),
                ("Clasificar", new[] { "Pesar el filete", "Separar por calibre" }),
            }),
            new Etapa("Congelado IQF", "#5DADE2", "Túnel de congelado", 0.02),
            new Etapa("Ahumado", "#7F8C8D", "Ahumadora (servicio externo)", 0),
            new Etapa("Envasado de salmón", "#E74C3C", "Envasadora de salmón", 0.05),
        }, new[]
        {
            ("Salmón congelado", new[] { "Recepción y eviscerado", "Fileteado", "Recorte y despinado", "Congelado IQF", "Envasado de salmón" }),
            ("Salmón ahumado", new[] { "Recepción y eviscerado", "Fileteado", "Recorte y despinado", "Ahumado", "Envasado de salmón" }),
        },
        new[]
        {
            new Insumo("SA-ENTERO", "Salmón entero fresco", "kg", 5200, "Acuícola Los Lagos"),
            new Insumo("SA-BOLSA", "Bolsa al vacío para salmón", "un", 120, "Envases del Pacífico"),
            new Insumo("SA-CAJA", "Caja master 10 kg", "un", 900, "Envases del Pacífico"),
            new Insumo("SA-SAL", "Sal para ahumado", "kg", 600, "Condimentos del Sur"),
        },
        new[]
        {
            new Producto("SA-FILETE", "Filete de salmón congelado", "kg", 14990, 200, 600, 1, "Salmón congelado",
                new (string, double)[] { ("SA-ENTERO", 1.9), ("SA-BOLSA", 1), ("SA-CAJA", 0.1) }, 365),
            new Producto("SA-PORCION", "Porciones de salmón 150 g IQF (caja 5 kg)", "un", 69990, 30, 100, 6, "Salmón congelado",
                new (string, double)[] { ("SA-ENTERO", 9.5), ("SA-BOLSA", 33), ("SA-CAJA", 0.5) }, 365),
            new Producto("SA-AHUMADO", "Salmón ahumado 200 g", "un", 5990, 200, 600, 0.3, "Salmón ahumado",
                new (string, double)[] { ("SA-ENTERO", 0.38), ("SA-SAL", 0.01), ("SA-BOLSA", 1) }, 30),
        },
        new[]
        {
            new Punto("Recorte y despinado", "¿Sin espinas al tacto?", "SI_NO"),
            new Punto("Congelado IQF", "Temperatura de centro", "MEDIDA", "°C", -20, -18),
        },
        new[] { ("Ximena Mansilla", 4800.0), ("Héctor Gallardo", 4700.0), ("Marta Ojeda", 4600.0) },
        new[] { "Exportadora Sur Austral", "Restaurante La Cocina del Sur", "Supermercado El Vecino" },
        new[]
        {
            ("Túnel de congelado", "Descongelado y revisión de evaporadores", 14, 0.0),
            ("Fileteadora", "Afilado y ajuste de cuchillas", 0, 80.0),
        },
        ("Despinar con pinza",
         "Pasar la yema de los dedos a lo largo del filete, de la cabeza a la cola. Sacar cada espina con la pinza en su misma dirección para no romper la carne. Un filete con espina vuelve a la mesa.")));

        // This entry has four centers, two MAQUINA and two PUESTO, and the PUESTO ones carry 0. A
        // single route runs all four stages in block order, and each product names it. The
        // instruction text gives 31 °C as the working temperature, matching the control point's
        // lower bound of 31 to 32. It also gives 30 °C for milk chocolate, which is below that
        // range.
        rubros.Add(new Rubro("Chocolatería", "#6E2C00", new[]
        {
            new Centro("Temperadora", "MAQUINA", 8, 5, 1600, "#6E2C00"),
            new Centro("Mesa de moldeo", "PUESTO", 8, 5, 0, "#873600"),
            new Centro("Túnel de enfriado", "MAQUINA", 8, 5, 1100, "#A04000"),
            new Centro("Mesa de empaque de chocolates", "PUESTO", 8, 5, 0, "#BA4A00"),
        }, new[]
        {
            new Etapa("Temperado del chocolate", "#6E2C00", "Temperadora", 0.05, new[]
            {
                ("Temperar", new[] { "Fundir a 45 °C", "Bajar a 31 °C y mantener" }),
            }),
            new Etapa("Moldeo y relleno", "#873600", "Mesa de moldeo", 0.3, new[]
            {
                ("Moldear", new[] { "Encamisar los moldes", "Rellenar y tapar" }),
            }),
            new Etapa("Enfriado y desmolde", "#A04000", "Túnel de enfriado", 0.02),
            new Etapa("Empaque de chocolates", "#BA4A00", "Mesa de empaque de chocolates", 0.2),
        }, new[]
        {
            ("Chocolates", new[] { "Temperado del chocolate", "Moldeo y relleno", "Enfriado y desmolde", "Empaque de chocolates" }),
        },
        new[]
        {
            new Insumo("CH-AMARGO", "Cobertura de chocolate amargo 70%", "kg", 9800, "Cacao y Coberturas Chile"),
            new Insumo("CH-LECHE", "Cobertura de chocolate de leche", "kg", 9200, "Cacao y Coberturas Chile"),
            new Insumo("CH-MANJAR", "Manjar pastelero", "kg", 2600, "Lácteos del Sur"),
            new Insumo("CH-FRUTOS", "Almendras y nueces", "kg", 12000, "Frutos Secos del Valle"),
            new Insumo("CH-CAJA", "Caja de regalo 12 bombones", "un", 650, "Envases del Pacífico"),
            new Insumo("CH-BOLSA", "Bolsa celofán con sello", "un", 50, "Envases del Pacífico"),
        },
        new[]
        {
            new Producto("CH-BOMBON", "Caja 12 bombones surtidos", "un", 12990, 50, 200, 1, "Chocolates",
                new (string, double)[] { ("CH-AMARGO", 0.12), ("CH-LECHE", 0.06), ("CH-MANJAR", 0.04), ("CH-FRUTOS", 0.02), ("CH-CAJA", 1) }, 120),
            new Producto("CH-TABLETA", "Tableta 70% cacao 100 g", "un", 3990, 100, 400, 0.3, "Chocolates",
                new (string, double)[] { ("CH-AMARGO", 0.1), ("CH-BOLSA", 1) }, 365),
            new Producto("CH-RAMA", "Chocolate en rama con almendras 250 g", "un", 5990, 80, 250, 0.5, "Chocolates",
                new (string, double)[] { ("CH-LECHE", 0.2), ("CH-FRUTOS", 0.05), ("CH-BOLSA", 1) }, 180),
        },
        new[]
        {
            new Punto("Temperado del chocolate", "Temperatura de trabajo", "MEDIDA", "°C", 31, 32),
            new Punto("Enfriado y desmolde", "¿Brillo parejo, sin manchas blancas?", "SI_NO"),
        },
        new[] { ("Ingrid Haase", 4700.0), ("Paula Asenjo", 4500.0), ("Bruno Kusch", 4600.0) },
        new[] { "Tienda Gourmet Puerto Varas", "Hotel Bahía Sur", "Supermercado El Vecino" },
        new[]
        {
            ("Temperadora", "Calibración de sensores de temperatura", 30, 0.0),
            ("Túnel de enfriado", "Limpieza de serpentines y revisión de correa", 45, 0.0),
        },
        ("Bajar a 31 °C y mantener",
         "Fundir a 45 °C, bajar a 27 °C agregando cobertura en botones y subir a 31 °C para trabajar (leche: 30 °C). Probar en una espátula: debe secar brillante en 5 minutos.")));

        // ToArray copies the list into a new array in insertion order, so index 0 is Metalmecánica
        // and index 14 is Chocolatería. Inserting an Add between existing ones shifts the index of
        // every later industry.
        return rubros.ToArray();
    }
}
