/*
 * Decides, when the app opens, whether to show an "updated to version X" notice, and builds that
 * notice from a static release-note table ordered by version string. AlAbrir is the entry point.
 * It compares the running version with the last one stored in per-machine preferences, stores the
 * running one, and then asks Desde for every note line newer than the stored value and not newer
 * than the running build. On phones, Desde passes those lines through ParaTelefono, which drops
 * lines that need a mouse, keyboard, dragging or a downloads folder and rewrites click wording as
 * taps. The only state kept between runs is that one preference key.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PrivoRix.Services;

/// <summary>
/// "Qué hay de nuevo" al abrir Gescom, como en el Mac: el último cambio avisado queda
/// recordado (Prefs por equipo) y ahora se avisan todos los cambios desde esa versión
/// hasta la actual, separados por versión. La primera apertura de un equipo solo marca
/// la versión sin mostrar nada; una versión repetida (p. ej. reinstalar) no avisa.
/// </summary>
public static class Novedades
{
    /// <summary>Historial de cambios (más nuevo arriba).</summary>
    private static readonly (string Version, string[] Lineas)[] Historial =
    {
        ("1.64.77", new[]
        {
            "Diseñador de etiquetas: al imprimir escribiendo tú los datos, el cuadro muestra «Así sale»: la etiqueta con lo que escribiste sobre su hoja (con las ya usadas en gris) o su rollo, antes de mandarla a la impresora.",
        }),
        ("1.64.76", new[]
        {
            "Clientes: siete estados fijos con su color (Cliente Activo, Interesado, Perdido, Recuperado, No compra hace tiempo, No contactar más y Revisitar). Todo cliente nuevo nace como «Cliente Activo», y puedes crear otros estados además de estos.",
            "Gestión de Clientes: la deuda de cada cliente se ve completa en el listado.",
            "Predictor de pedidos: toca el encabezado de una columna para ordenar la tabla; otro toque la ordena al revés.",
        }),
        ("1.64.75", new[]
        {
            "Las etiquetas de estado (pagado, pendiente, anulado y las demás) tienen colores vivos con letra blanca en todo Gescom, iguales en claro y en oscuro: se distinguen de un vistazo.",
        }),
        ("1.64.74", new[]
        {
            "Ticket de cambio (opcional, en Parámetros): al emitir la venta, el mismo comprobante o la boleta trae al final un ticket de cambio sin precios, con la leyenda que tú elijas. «Ver ejemplo» lo muestra antes de activarlo.",
            "Teléfono: hasta 12 accesos rápidos de colores fuertes, que se ordenan dejándolos presionados y arrastrándolos; Clientes con el Historial nuevo.",
        }),
        ("1.64.73", new[]
        {
            "Gestión de Clientes: pestañas Clientes · Historial · Giros · Estados. El Historial muestra cada venta con lo pagado y lo que debe (y sus productos y pagos), el cliente elegido queda recordado, y trae «Gráfico» mes a mes o año a año, con tarjetas de Total vendido, pagado y deuda.",
            "Ranking por vendedor: el número del documento abre el detalle de la venta (solo consulta) con «Ver factura»; un botón «Abrir todo / Cerrar todo».",
            "Tema: solo Claro u Oscuro (sol y luna).",
            "Teléfono: caja con permiso «sin ver montos», Abrir caja en el Inicio, «Oferta vigente hasta» en Productos y Ranking por vendedor con Por cliente y Comisiones.",
        }),
        ("1.64.72", new[]
        {
            "Inicio: la caja trae «Abrir caja» (con el fondo inicial) o «Ir a la caja» si tu turno ya está abierto.",
            "Inicio: «¿Qué quieres hacer?» y «Últimas ventas de hoy» con el mismo marco que los gráficos; el widget de tareas muestra solo el nombre de la lista.",
            "Ranking de ventas por vendedor: «Desde» parte en el primer día del mes en curso.",
        }),
        ("1.64.71", new[]
        {
            "Caja: «Abrir caja» y «Cerrar caja» quedaron arriba, junto a Imprimir. El menú «Cierre de Caja» ahora se llama «Caja».",
            "Clientes: el menú «Listado» ahora se llama «Lista de clientes».",
        }),
        ("1.64.70", new[]
        {
            "Ranking de ventas por vendedor: filtro por cliente (y los filtros actualizan solos), pestaña «Por vendedor y cliente» que se abre vendedor → cliente → documento → productos, con el documento enlazado a su PDF.",
            "Pestaña «Comisiones»: el % de cada vendedor se escribe ahí mismo; calcula sobre neto o total, opción solo documentos pagados, descuenta notas de crédito y exporta a Excel.",
            "Productos: «Oferta vigente hasta». Al día siguiente de esa fecha la oferta se quita sola y vuelve el precio original (sin fecha, no vence).",
            "Permisos → Cierre de Caja: «Solo abrir la caja, sin ver montos». Viene desmarcado; quien lo tenga marcado abre su turno sin ver montos ni cerrar.",
        }),
        ("1.64.69", new[]
        {
            "Factura electrónica: si el SII no entrega los datos del cliente, la factura sigue igual con los datos guardados en Gescom (si falta alguno, se completa ahí mismo). El SII los revisa con el RUT al emitir.",
            "Impuestos → «Reparar puente SII»: si las facturas o boletas no salen o una ventana del SII quedó pegada, un botón cierra el puente, lo limpia y lo vuelve a encender (y lo reinstala si hace falta). No se pierde la sesión ni la Clave.",
        }),
        ("1.64.68", new[]
        {
            "Tareas: arrastra una tarea a cualquier carpeta del costado para moverla: a Hoy (queda para hoy a la misma hora), a un tipo, una prioridad o una persona. Las carpetas «Por tipo» se ordenan arrastrándolas.",
            "Tareas: basurero en cada tarea; Eliminadas funciona como el basurero del Mac, con «Vaciar» y para recuperar una tarea basta arrastrarla a una carpeta. Las listas se pueden eliminar: sus tareas pasan a «General», que siempre queda.",
            "Inicio: nuevo indicador «Tareas pendientes» con Vencidas, Hoy, Esta semana y Pendientes. En su detalle se marcan como hechas con un toque y, al tocar una, se abre la tarea.",
            "Reportes: «Compras por Proveedor y Producto», con período, filtros de proveedor y de producto, total por proveedor y gran total; se exporta a PDF.",
            "Productos: en la ficha, los selectores de Categoría y Subcategoría traen «+ Agregar» para crearlas sin salir del formulario.",
            "Bandeja de facturas: «Aprobar las listas» es inmediato, y al traer del SII o de MercadoLibre se ve cuántas van y cuántas faltan.",
            "Mac: la pantalla ya no cambia de tono al mover el mouse, y los botones y campos no parpadean al pasar el cursor.",
        }),
        ("1.64.67", new[]
        {
            "Inicio a tu medida: con el botón «Personalizar» eliges qué indicadores ver, los ordenas arrastrándolos, cambias su ancho y les das un color suave. Cada usuario tiene el suyo y lo encuentra igual en cualquier equipo.",
            "Inicio: al tocar un indicador se abre su detalle con fichas de colores, lo más importante resumido y la tabla completa a un toque.",
            "Consulta de Ventas: las fechas Desde y Hasta ahora se respetan también al buscar por cliente o por N° de documento. Para buscar en todas las fechas, toca «Todo».",
            "Inventario → Traspasos: botón «Guía de despacho» con los productos, el chofer (nombre y RUT) y la patente; al final eliges guía de traslado (entre bodegas) o guía de despacho para facturar después.",
        }),
        ("1.64.59", new[]
        {
            "Ventas: nueva vista «Supermercado» (el carrito, tercer botón junto al buscador), pensada para cajas en pantallas de 1366×768: buscador grande, total a pagar en grande y números grandes que siempre se ven enteros. Todo a la vista sin desplazar: documento, cliente, forma de pago y «Guardar Venta».",
            "Ventas: botón «+» para abrir otra venta y atender a otro cliente sin perder la que está a medias. Cada pestaña guarda su carro, documento, cliente y forma de pago. Está en las tres vistas: lista, miniaturas y supermercado.",
            "Puntos: los puntos del cliente se ven dentro de su tarjeta. Con «Busca cliente» (por nombre o RUT) se elige al cliente y, si es socio, aparecen su saldo y lo que gana con esa compra; si no lo es, se le ofrece inscribirse.",
            "Puntos: en Configuración › Puntos, el interruptor «Programa activo» queda guardado apenas se mueve.",
        }),
        ("1.64.57", new[]
        {
            "Cantidades con coma o con punto: «345,12» y «345.12» son lo mismo en Ventas, Movimientos de inventario, Traspasos, Mermas y Conteo. Antes, «0.345» se leía como 345 y en algunos equipos «345.12» quedaba en 34512.",
            "Movimientos de inventario y traspasos guardan hasta 3 decimales (por ejemplo 345,125 gramos o 0,345 kilos). Antes se redondeaba a 2.",
        }),
        ("1.64.56", new[]
        {
            "Productos: casilla «No se vende (insumo)». El insumo deja de aparecer en Ventas (lista, miniaturas, buscador y lector de código), pero sigue en producción, transformación, compras, inventario y costos."
        }),
        ("1.64.55", new[]
        {
            "Instalación más simple: al instalar un equipo con los datos de la empresa ya incluidos, Gescom activa la licencia y abre de inmediato para trabajar. La conexión a la nube sigue por detrás y ya no deja la pantalla esperando.",
            "Mientras la nube se conecta, la pantalla de ingreso y el indicador de la nube dicen qué está pasando y hace cuánto. Si no hay internet, lo vuelve a intentar solo y avisa cuándo; lo que registres queda guardado en el equipo y sube al conectarse.",
            "La activación muestra cuántos segundos lleva cada paso y avisa si está tardando más de lo normal.",
        }),
        ("1.64.54", new[]
        {
            "Prefacturación: los clientes sin RUT (se les cobra sin factura) usan el RUT genérico 66.666.666-6 y quedan como venta sin DTE, con folio «SD-0001»…: aparecen en Ventas, Cobranza e informes como cualquier cobro, pero no se mandan al SII. Lo que ya estaba pagado en la consola se pasa a venta con un clic.",
            "Prefacturación: si un pago se anotó en la consola después de facturar, al abrir la pantalla la venta de Gescom queda pagada con el mismo medio, para que las dos digan lo mismo.",
        }),
        ("1.64.53", new[]
        {
            "Compras → Facturas: botón «Escanear factura». Eliges la foto, el escaneo o el PDF de una factura o boleta y la IA la lee: el formulario aparece lleno (proveedor, folio, fecha, montos, líneas y el tipo de gasto que reconoce) junto a la imagen para cotejar. Se guarda «para visado» y la administración la visa desde la misma lista o la lupa; solo visada entra al inventario.",
            "El documento escaneado queda guardado dentro de Gescom en escala de grises y pesa menos de 100 KB: se ve en la lupa de la factura (o del egreso) cuando se necesite y viaja con la nube y el respaldo.",
            "Conciliación de Compras: en la misma fila de la factura ya aparece el producto que la IA propone (insignia «IA», en ámbar) o la categoría y subcategoría para lo que es nuevo. Abajo del título se ve qué hizo la IA y cuánto costó.",
            "Nuevo permiso en Usuarios → Roles: «Visar facturas escaneadas» (Compras → Facturas).",
            "Conciliación de Compras: el nombre en Gescom se escribe en la misma fila y esa celda es el buscador de la línea (escribes y aparecen los productos que ya tienes; ↑↓ Enter eligen, Esc cierra, como una planilla). La revisión ocupa casi toda la ventana en cualquier pantalla.",
            "PACKS en las compras: si el proveedor factura «PACK 6», «CAJA 24», «6X350CC» o un display, Gescom entiende cuántas unidades trae cada uno (también puedes escribirlo en la fila), el stock entra POR UNIDAD con el costo dividido, y lo recuerda para ese proveedor y ese código. Si la factura trae el código de barras del pack, crea solo el pack de venta «Pack 6 …» para venderlo escaneándolo: vender el pack descuenta 6 unidades y vender una lata descuenta 1.",
        }),
        ("1.64.52", new[]
        {
            "Primer equipo de una empresa migrada: si la nube ya viene cargada con su historia (la carga la hace Evrera antes de entregar el instalador), el equipo parte al día sin subir ni bajar nada. Antes la conexión a la nube tardaba horas en bases grandes.",
            "Las escrituras vuelven a sincronizarse al disco en cada venta como siempre (modo WAL con durabilidad completa).",
            "Al abrir Gescom aparece de inmediato una ventana con lo que se está haciendo (preparar la base, licencia y nube, abrir) con su avance; en una subida grande a la nube la barra lateral dice «Subiendo X de Y · %»; el instalador muestra los MB copiados al instalar la base.",
            "Nube: si el servidor rechaza un envío por tamaño, la aplicación achica sola la tanda y sigue; un registro que no cabe ni solo (una caja con decenas de miles de movimientos) se deja pendiente con aviso en vez de trabar toda la cola.",
        }),
        ("1.64.51", new[]
        {
            "Compras → Facturas: cada factura muestra su estado de inventario («N por conciliar» / «Conciliada») y un botón Conciliar al inicio de la fila que abre de inmediato la revisión de ESA factura (productos, categoría y precio propuestos). Arriba, «Conciliar pendientes» recorre todas las que faltan con «Ingresar y seguir».",
            "Menú Compras: «Conciliación de Compras» queda debajo de Facturas (antes estaba en Inventario y se llamaba Subida masiva Factura).",
        }),
        ("1.64.50", new[]
        {
            "Arranque mucho más rápido, sobre todo en equipos lentos y con disco mecánico: la copia de seguridad diaria ya no se hace antes de abrir la pantalla (ahora va en segundo plano, con la base en uso y sin bloquear), y la estructura interna ya no se reinstala en cada arranque cuando no cambió.",
            "Base de datos en modo WAL: cada venta y cada movimiento escriben menos veces al disco; las consultas no esperan a las escrituras."
        }),
        ("1.64.49", new[]
        {
            "Subida masiva Factura: la ventana de revisión ocupa toda la pantalla (la tabla de productos crece con ella) y el buscador «Producto al que va» ahora propone mientras escribes, por nombre, código o código de barras, desde la primera letra.",
        }),
        ("1.64.48", new[]
        {
            "Compras → Descargar facturas: al terminar «Importar seleccionados», las facturas que no se conciliaron solas abren de inmediato su revisión (los productos reales de cada factura, con categoría ya propuesta por su nombre); «Ingresar y seguir» pasa a la siguiente.",
            "Subida masiva Factura: la lupa abre con los productos nuevos ya clasificados (categoría y subcategoría del árbol de minimarket); solo confirmas.",
            "Subida masiva Factura: los productos nuevos llegan con precio de venta propuesto (margen real de su categoría si ya hay productos; si no, el margen por defecto, editable abajo: «Precio venta: costo + %» y «Poner precios»).",
            "Subida masiva Factura: en cualquier empresa se pueden crear categorías y subcategorías desde el mismo selector («+ Nueva…»), fila por fila o en lote.",
            "Modo claro: en una fila seleccionada, los selectores y sus listas se leen bien (texto oscuro sobre su fondo claro).",
            "Facturas del SII y Subida masiva: el código del proveedor llega limpio (sin «EAN13-» ni «INT1:» adelante) y el nombre propuesto sin el relleno de algunos mayoristas («UN 0000 KG», «@@…»); la descripción original se conserva en la compra.",
        }),
        ("1.64.47", new[]
        {
            "Compras → Descargar facturas: al terminar de traerlas se concilian SOLAS las facturas cuyas líneas quedan todas resueltas (producto reconocido, o nuevo con categoría puesta por su nombre según el árbol de minimarket); quedan en Compras ya conciliadas, con stock y costo. Las dudosas se dejan para revisar en Subida masiva, y el aviso dice cuáles y por qué.",
            "Subida masiva Factura: botón «Conciliar automático» que hace lo mismo con todo lo pendiente de Compras.",
        }),
        ("1.64.46", new[]
        {
            "Subida masiva Factura: al abrir, lista sola las facturas que YA están en Compras con líneas sin conciliar (descargadas del SII, de MercadoLibre o importadas de XML); «Revisar» las pasa al inventario reutilizando la misma compra. Botón «Pendientes en Compras» para volver a listarlas.",
            "Compras → Descargar facturas: al terminar de traerlas aparece «Pasar al inventario (Subida masiva)», que abre la Subida masiva con esas facturas listas para revisar."
        }),
        ("1.64.45", new[]
        {
            "Compras → Descargar facturas (SII y MercadoLibre): al terminar de traerlas, el conciliador revisa las líneas nuevas y propone producto (seguras / por revisar); el aviso dice cuántas quedaron listas para confirmar en Inventario → Conciliación de Compras.",
        }),
        ("1.64.44", new[]
        {
            "Puntos: el canje es un pago con puntos dentro de Abonos (Cobrar → Abono → campo «Puntos»): el campo solo acepta dígitos, nunca más que lo acumulado ni que el tope de la compra, y solo sobre el mínimo. Queda como abono «PUNTOS» en la venta y en el cierre de caja.",
            "Puntos: el programa se acepta en la misma ficha del cliente (Clientes → Nuevo o Editar): las dos autorizaciones (programa y análisis de compras) se registran al Guardar, sin cambiar de formulario.",
            "Comprobante de venta: el bloque PROGRAMA DE PUNTOS dice lo pagado con puntos, lo ganado y el saldo.",
            "Pantalla de ingreso: fotos reales de lo que hace Gescom (control de ventas e inventario, reportes, industria, módulos) en vez del fondo animado, que consumía procesador en equipos lentos.",
            "Caja: con un socio en la venta ya no se superponen los botones de puntos; «Socio por RUT» y «Esta venta sin puntos» explican lo que hacen.",
        }),
        ("1.64.43", new[]
        {
            "Barra superior de atajos: arrastra cualquier entrada del menú a la franja de arriba (después de Volver) y queda con su ícono y nombre. Se reordena arrastrando, se quita con clic derecho o arrastrándola de vuelta al menú, y se desplaza de lado cuando no cabe.",
            "Menú lateral: se desliza al ocultarse y al volver, y siempre aparece abierto al iniciar. El botón de tema (sol/luna) va arriba, junto a la campana.",
            "Botones de solo ícono (lupa, dinero, lápiz, basurero…) se ven solo como ícono, sin borde ni fondo, en toda la aplicación; todos los buscadores llevan su lupa.",
            "Puntos: el socio de la compra es el cliente del documento; cambiar o quitar el cliente quita al socio y su canje.",
            "Anular una factura de la consola: antes de abrir la nota de crédito muestra a qué cobro de la prefacturación corresponde (cliente, servicio, período, folio) y pide confirmar.",
            "Productos: en el árbol solo el nodo elegido va en azul con letra blanca; la versión se muestra bajo el nombre de la empresa.",
        }),
        ("1.64.42", new[]
        {
            "Puntos: una venta anulada, borrada o pagada en otro equipo recalcula sus puntos sola (ya no quedan puntos de una venta anulada).",
            "Lo seleccionado se nota: la fila, la lista o el texto elegidos van en azul con letra blanca en todo el sistema; el menú lateral marca la sección en gris, como macOS.",
        }),
        ("1.64.41", new[]
        {
            "Mejoras en estabilidad.",
        }),
        ("1.64.40", new[]
        {
            "Actualización automática: cuando hay una versión nueva, Gescom avisa, la descarga mostrando el avance y se instala sola; luego vuelve a abrirse. En Windows y en Mac.",
        }),
        ("1.64.39", new[]
        {
            "Prefacturación: las facturas salen como «Servicios informáticos» con el detalle «Servicios informáticos, período …».",
        }),
        ("1.64.38", new[]
        {
            "Prefacturación: un cliente que paga directo queda «Pagada sin factura» al registrar su pago: deja de estar pendiente y no se acumula.",
            "Nueva Venta: «Limpiar» con productos en el carrito pide confirmar y deja constancia en la auditoría, como el basurero de la venta visual.",
            "Venta visual: el selector de lista o miniaturas va a la derecha del buscador.",
            "Facturación masiva: el puente SII (0.9.6) reutiliza la ventana entre una factura y la siguiente; si el SII entrega el menú en vez del formulario, vuelve a intentar.",
        }),
        ("1.64.37", new[]
        {
            "Clientes → «Programa Clientes» (antes «Puntos de clientes»), con dos pestañas: Socios y Resultados del programa.",
            "Resultados del programa: socios nuevos, activos e inactivos; puntos emitidos, canjeados, vencidos y el saldo vivo en puntos y pesos; tasa de canje y costo del programa; ventas con socio y sin socio; puntos por mes y por forma de pago; ranking de socios con su segmento; control por cajero. En PDF y Excel.",
        }),
        ("1.64.36", new[]
        {
            "Puntos de clientes: lo que le pasa a una compra (puntos, canje o anulación) cuenta en el período de la compra; una anulación del mes siguiente ya no muestra puntos negativos.",
        }),
        ("1.64.35", new[]
        {
            "Puntos por compra: en la ficha del cliente hay «Inscribir en puntos», y en la caja, si el cliente de la venta no está inscrito (y no es empresa), la franja de puntos ofrece inscribirlo con los puntos que ganaría en esa compra.",
            "A un cliente al que ya se le facturó se le considera empresa: no entra al programa de puntos.",
            "En Nueva Venta el recuadro Cliente queda vacío hasta que se elige uno.",
            "La lista de módulos contratados ya no viaja entre equipos por la nube: la dicta la consola a cada equipo (un equipo con versión anterior le quitaba módulos nuevos a los demás).",
        }),
        ("1.64.34", new[]
        {
            "Nueva Venta en dos columnas: los productos a la izquierda y, a la derecha, el documento, el cliente, el desglose con neto, IVA y descuento, la forma de pago y «Guardar Venta», siempre a la vista.",
            "En el carrito de la Venta visual hay un solo precio por línea, el verde, y ahí mismo se edita.",
            "Consulta Venta y Pedidos / Cotizaciones abren el detalle con el mismo diseño, con todos sus botones.",
            "Factura electrónica: al emitirla, el PDF del SII queda solo en Descargas con el número y el nombre del cliente.",
            "Parámetros → Balanza tipificadora: los prefijos de las etiquetas y si traen el total en pesos en vez del peso.",
            "Nuevo módulo Puntos por compra (se contrata aparte): inscripción con autorización del cliente, puntos por forma de pago, canje como descuento e informe de compras y tendencias.",
        }),
        ("1.64.33", new[]
        {
            "Correcciones menores.",
        }),
        ("1.64.32", new[]
        {
            "Factura electrónica: Gescom va directo al borrador del SII, sin pantallas previas. Ahí revisas, corriges y firmas.",
            "Ventas: el botón «Abrir turno» aparece junto al aviso de caja, sin cambiar de pantalla.",
            "Fechas: si eliges un Desde posterior al Hasta (o al revés), el otro extremo se corrige solo.",
        }),
        ("1.64.31", new[]
        {
            "La lista de facturas muestra completos el tipo, el folio, el estado y el nombre del proveedor.",
        }),
        ("1.64.30", new[]
        {
            "Menú lateral: los accesos rápidos y el menú se desplazan juntos, y el buscador queda fijo arriba. Con muchos accesos ya no se pierde el resto del menú.",
        }),
        ("1.64.29", new[]
        {
            "Informe «Ventas de Productos» y alerta de ventas con pérdida: usan el costo de cada venta.",
        }),
        ("1.64.28", new[]
        {
            "Factura electrónica: Gescom ya no va directo a la firma. «Abrir borrador en el SII» deja el borrador lleno y visible para que lo revises, lo corrijas y firmes tú; al firmar, Gescom guarda la venta.",
            "Una venta en DEBE o con abonos abre la factura en «Crédito» (antes partía en «Contado»).",
            "Compras: el menú ahora dice «Facturas de Compras».",
            "Productos: la barra de abajo queda con Categoría, Subcategoría y Mover a Subcat.",
        }),
        ("1.64.27", new[]
        {
            "Facturas de compra: la edición en lote (categoría y subcategoría) quedó abajo a la izquierda, a la altura de los botones, y ya no se sale de la pantalla.",
        }),
        ("1.64.26", new[]
        {
            "Facturas de compra: la edición en lote tiene un título corto («Lote») y el buscador lleva su lupa.",
        }),
        ("1.64.25", new[]
        {
            "Facturas de compra: las tablas tienen barra de desplazamiento horizontal cuando la ventana es angosta (las columnas ya no se aplastan).",
        }),
        ("1.64.24", new[]
        {
            "Facturas de compra: «Revisar» va al principio de la fila (quedaba fuera de la pantalla) y el doble clic también abre la factura. En la revisión, el estado es solo un punto de color.",
        }),
        ("1.64.23", new[]
        {
            "Facturas de compra: la revisión es ahora una tabla tipo Excel: estado con punto de color, buscador y filtros por estado y categoría, casillas para editar categoría y subcategoría en lote, y cada fila con su propia categoría y subcategoría.",
            "Dos nombres separados: «En la factura» (como lo escribe el proveedor) y «Nombre en Gescom» (el tuyo). Gescom recuerda la descripción del proveedor, así que la próxima factura lo reconoce aunque tu nombre sea otro.",
            "Abajo, el detalle de la fila elegida: códigos, descripción larga, «Servicio o cargo» y buscar un producto que ya tienes.",
        }),
        ("1.64.22", new[]
        {
            "Productos: la barra de abajo queda con Categoría, Subcategoría y Mover a Subcat. (se quitaron Exportar/Importar precios y Exportar Etiquetas, y el conteo con avisos)."
        }),
        ("1.64.21", new[]
        {
            "Árbol de categorías: el menú del botón derecho se cierra al pinchar afuera; al arrastrar una subcategoría, la categoría que la va a recibir se enciende y se puede soltar sobre ella o sobre cualquiera de sus subcategorías.",
        }),
        ("1.64.20", new[]
        {
            "Productos → árbol de categorías con botón derecho: nueva categoría o subcategoría, renombrar, ocultar y eliminar. Eliminar nunca borra productos: pasan a «Generales».",
            "Arrastra una subcategoría a otra categoría: se muda con todos sus productos."
        }),
        ("1.64.19", new[]
        {
            "Empresa de pruebas → «Limpiar» ya no borra el catálogo: solo deshace las compras ingresadas y devuelve el stock (queda en el historial de movimientos). Productos, categorías, subcategorías y códigos de proveedor se quedan."
        }),
        ("1.64.18", new[]
        {
            "Prototipo de compras → Importaciones: botón «Deshacer» en cada factura. Devuelve su stock (queda en el kardex) y deja los productos y lo aprendido, para volver a importarla."
        }),
        ("1.64.17", new[]
        {
            "Prototipo de compras: la columna «Inventariable» tiene un interruptor (encendido = vende productos con stock) y cada línea dice «Cód. proveedor» o «Cód. de barras»."
        }),
        ("1.64.16", new[]
        {
            "Compras → importar XML: ahora guarda los códigos de cada línea (el del proveedor y el de barras), la descripción larga y el costo real con el descuento de la línea. Los cobros sin cantidad quedan 1 × monto.",
            "Conciliación: propone el producto por el código del proveedor y, al conciliar, ese código queda en la ficha del producto para que la próxima factura calce sola.",
            "Prototipo de compras: reconoce sin códigos (aprende cómo llama cada proveedor al producto, código de barras y modelo en el texto, abreviaturas y costo)."
        }),
        ("1.64.15", new[]
        {
            "Facturas de compra: en «Por decidir» cada proveedor tiene sus dos botones (Inventariable / No inventariable). Al revisar la factura de un proveedor nuevo, Gescom pregunta si vende productos inventariables.",
            "Cada línea se puede marcar «Servicio o cargo» (flete, despacho…): no entra al inventario y Gescom lo recuerda para ese proveedor."
        }),
        ("1.64.14", new[]
        {
            "Precios por cantidad como planilla: eliges la lista y ves Desde · Precio · Total · Gana/pierde · Margen. Se recalcula al cambiar la cantidad.",
            "Ficha del producto: el stock va en orden (Crítico · Mínimo · Máximo) y avisa si quedan al revés."
        }),
        ("1.64.13", new[]
        {
            "Precios por cantidad: en la ficha del producto, «Precios por cantidad» permite hasta 3 tramos («desde X unidades, tal precio») en cada lista de precios. Muestra el margen y avisa en rojo si se pierde plata.",
            "En la venta, al llegar a la cantidad, la línea cobra sola el precio por cantidad (o la oferta, si es más baja).",
            "Facturas de compra: categoría y subcategoría se eligen en listas, con «+ Nueva…» para crearlas ahí mismo. Cada factura cambia de grupo con un clic («No inventariable» / «Inventariable»)."
        }),
        ("1.64.12", new[]
        {
            "El menú lateral se puede ocultar con «‹» para tener más espacio. Para volver a verlo, usa la franja «☰» de la izquierda.",
            "Facturas de compra: un solo botón por factura («Es de inventario» o «No es de inventario», según el interruptor de arriba) y el tipo abreviado (FE, FEE…).",
        }),
        ("1.64.11", new[]
        {
            "Importador de facturas de compra: cada línea es también la ficha del producto. Cambias nombre, código propio, categoría, subcategoría y precio, y las categorías nuevas se crean ahí mismo.",
            "«Ingresar y seguir con la siguiente»: ingresa la factura y abre al tiro la próxima.",
            "Reconoce también los productos con el mismo nombre exacto.",
        }),
        ("1.64.10", new[]
        {
            "Prototipo de facturas a inventario: los proveedores se ordenan solos en «De inventario», «Por decidir» y «Servicios», y cada factura dice por qué. Gescom aprende de tus compras y de lo que marcas.",
            "Calza con todos los códigos de cada línea (el del proveedor y el de barras), aunque vengan con ceros, espacios o guiones.",
            "«Limpiar» deja la prueba y la pantalla en blanco, y los proveedores marcados en la prueba vuelven a como estaban."
        }),
        ("1.64.9", new[]
        {
            "Productos: cada producto puede tener los códigos de todos sus proveedores, sin límite, para reconocerlo en sus facturas de compra.",
            "Compras → «Prototipo: facturas a inventario» (prueba): lee las facturas del SII o los XML descargados, reconoce cada producto por el código del proveedor, sugiere el más parecido y crea los que faltan. El stock va a un inventario de prueba; «Limpiar» deja la prueba como nueva para repetirla.",
        }),
        ("1.64.8", new[]
        {
            "Factura: la firma en el SII la haces tú. Gescom llena la factura y te muestra la ventana del SII con el botón «Firmar».",
            "Mientras Gescom espera la firma, puedes presionar «Cancelar»; también cierra la ventana del SII.",
            "Si la firma se cancela en el SII, Gescom lo detecta y deja de esperar.",
        }),
        ("1.64.7", new[]
        {
            "Factura: la descripción de cada línea va debajo del producto.",
            "Al emitir, la ventana del SII trabaja minimizada y ya no aparece en pantalla; solo se muestra si el SII pide algo a la persona.",
        }),
        ("1.64.6", new[]
        {
            "Factura: los datos del cliente vienen del SII. La razón social, la comuna y la ciudad no se modifican; el giro y la dirección se eligen entre los que tiene el SII. El contacto sigue libre.",
            "El giro del cliente ya no aparece como un número: se muestra su nombre.",
            "Nueva sección «Más datos de la factura» (opcional): orden de compra y otras referencias, información de pagos, tipo de compra y de venta, y datos de transporte, igual que en el SII.",
        }),
        ("1.64.5", new[]
        {
            "Facturas en una ventana de Gescom con los mismos datos de la factura electrónica del SII: revisas y corriges receptor, giro, dirección, forma de pago (CONTADO de partida) y cada línea; «Vista previa» y «Guardar», y el SII trabaja por detrás.",
            "Al guardar, la factura se emite y firma sola en el SII, la venta queda con su folio y su PDF, y eliges cómo imprimirla.",
            "Más de 10 líneas: Gescom la reparte en varias facturas y las emite una tras otra hasta terminar.",
            "«A Factura» de una boleta ya emitida: la nota de crédito que la anula y la factura salen solas, firmadas.",
            "La sucursal del SII elegida para facturar queda recordada en el equipo.",
        }),
        ("1.64.4", new[]
        {
            "Órdenes de trabajo que quedan debiendo: la boleta espera el pago y sale según cómo pague el cliente (con tarjeta, el voucher de la máquina es la boleta).",
            "Ventas en DEBE: nueva opción en Impuestos → Acceso SII para emitir la boleta cuando el cliente pague. En Consulta de Ventas se ven como «BOLETA · por emitir».",
            "Productos: al guardar, la ficha queda en blanco para ingresar el siguiente, y las fotos se pueden poner antes de guardar.",
        }),
        ("1.64.3", new[]
        {
            "Instalar y actualizar Gescom es más simple: el instalador ya no hace preguntas. Si el equipo ya tiene Gescom, se actualiza con tus datos y tu forma de trabajar (con nube o local) tal como están.",
        }),
        ("1.64.2", new[]
        {
            "La boleta electrónica sale mucho más rápido: en unos pocos segundos, sin abrir la ventana de e-Boleta.",
            "Una venta con boleta o factura ya emitida en el SII se anula con nota de crédito: «Anular» y el basurero te llevan directo a ella.",
        }),
        ("1.64.1", new[]
        {
            "Conciliación de Compras: el movimiento de inventario queda con la fecha de la factura, y las notas de crédito descuentan stock.",
            "Ahora también puedes conciliar las facturas que llegan del Registro de Compras del SII y de MercadoLibre.",
            "Gescom para Mac funciona en todos los Mac: con chip Apple y con procesador Intel, en un solo instalador.",
        }),
        ("1.64.0", new[]
        {
            "Conciliación de Compras: cada línea pendiente trae el producto que Gescom propone con tu historia (lo que ya emparejaste con ese proveedor, el código del producto o el nombre). En verde las seguras, en ámbar las que conviene revisar; «Usar» lo elige y «Aceptar las seguras» concilia las verdes de una vez.",
            "Para lo que no se resuelve con la historia, la IA propone el producto en segundo plano (en ámbar, para revisar). Nada pasa al inventario sin tu confirmación.",
            "Proveedores de inventario: en la ficha del proveedor y en la ventana «Proveedores» de la Conciliación indicas si le compras inventario. Los de servicios (luz, internet, arriendo…) dejan de aparecer.",
            "«No es inventario» en cada línea: un cobro como el transporte o el despacho deja de aparecer, solo de ese proveedor o de todos.",
        }),
        ("1.63.1", new[]
        {
            "Ventas rápidas (vista de miniaturas): en el carrito puedes cambiar el precio unitario de cada producto, si tu usuario tiene permiso para cambiar precios."
        }),
        ("1.63.0", new[]
        {
            "Listas de precios: en Configuración → Listas de precios creas las tuyas (por ejemplo, Mayorista pequeño y Mayorista grande). Cada producto puede tener precio en las que quieras, partiendo por el Detallista (el precio de venta de siempre); ninguno es obligatorio.",
            "Cada cliente puede tener su lista: al elegirlo en una venta se aplican sus precios, y el vendedor puede cambiar la lista en esa venta. Lo que no tiene precio en la lista se cobra al Detallista.",
            "Productos: «Exportar precios» e «Importar precios» para cambiar los precios de todas las listas desde Excel, con un resumen antes de aplicar.",
            "Nuevo informe «Ventas por lista de precios», y la tienda online puede vender con la lista que elijas en Configuración de tienda."
        }),
        ("1.62.2", new[]
        {
            "Consulta de Ventas: el detalle de una venta es más grande; la tabla de productos deja siempre espacio para unos 7 a la vista y se ven todas sus columnas."
        }),
        ("1.62.1", new[]
        {
            "Consulta de Ventas: el detalle de una venta muestra más productos a la vista (unos 7) sin tener que desplazarse."
        }),
        ("1.62.0", new[]
        {
            "Cobranzas: el Resumen Global se muestra en tarjetas de color (Total adeudado y los tramos de 0 a 30, 31 a 60, 61 a 90 y más de 90 días), con cuántos clientes deben y qué parte del total es cada tramo. También en el iPhone.",
            "Boleta del SII: la sesión de e-Boleta se mantiene sola. Al abrir Gescom se revisa y, si venció, vuelve a ingresar sin molestarte con la Clave guardada. Solo si eso no es posible (no hay Clave guardada o el SII la rechazó) aparece «Volver a iniciar sesión en e-Boleta» con su botón."
        }),
        ("1.61.10", new[]
        {
            "Impuestos → Acceso SII: nueva sección «Boleta según la forma de pago». En cada equipo eliges, para cada forma de pago, si la boleta la emite Gescom en el SII o si vale el voucher de la máquina de tarjetas (así el IVA no queda doble). Sirve para locales donde la máquina entrega boleta con tarjeta y otros donde no."
        }),
        ("1.61.9", new[]
        {
            "Acceso SII: en un equipo nuevo se ve que el puente se está instalando (barra de avance, incluida la descarga de su navegador) y al terminar Gescom repite solo lo que estabas haciendo; además, el botón «Instalar con ventana» muestra cada paso en Windows. Los avisos de un equipo recién instalado explican qué paso sigue."
        }),
        ("1.61.8", new[]
        {
            "Vista previa de la boleta y la factura: la ventana es más baja (cabe entera en una pantalla HD) y trae los botones «Correo» (eliges el servicio: Mail, Outlook, Gmail, Outlook.com o Yahoo; va al correo de la ficha del cliente si lo tiene) y «WhatsApp» (al celular del cliente, o eliges el contacto)."
        }),
        ("1.61.7", new[]
        {
            "Boleta del SII: la boleta vuelve a llenarse al grabar la venta (el llenado anticipado de 1.61.6 resultaba más lento en Windows)."
        }),
        ("1.61.5", new[]
        {
            "Boleta del SII: en Windows el voucher se dibuja más rápido (solo la imagen) y la vista previa de una boleta que salió de la cola ya no cae al diálogo del sistema."
        }),
        ("1.61.4", new[]
        {
            "Boleta del SII: sale más rápido (el monto se teclea de una sola vez en e-Boleta) y el detalle «Venta N° …» ahora es opcional y viene apagado (se enciende en Impuestos → Acceso SII)."
        }),
        ("1.61.3", new[]
        {
            "Orden de Trabajo: en el encabezado salen todos los teléfonos de la empresa (los de Configuración → Empresa, separados por «/»), claros y separados, y el correo si lo tienes."
        }),
        ("1.61.1", new[]
        {
            "Boleta del SII: sale más rápido (el puente llena el formulario de e-Boleta en una fracción de lo que tardaba) y, si alguna demora, la bitácora anota en qué se fue el tiempo.",
            "Planta → Asistencia del turno: un turno de noche que cruza la medianoche ahora sí muestra de madrugada a quien no ha llegado o llegó tarde."
        }),
        ("1.61.0", new[]
        {
            "Boleta del SII: si e-Boleta necesita que ingreses tu Clave Tributaria, Gescom te avisa antes de vender, con el botón «Ingresar a e-Boleta». Y si una boleta quedó pendiente, «Reintentar ahora» la emite de inmediato.",
            "Configuración → Recursos Humanos: cada trabajador tiene su foto en la ficha y, si usas la fábrica, el interruptor «Trabaja en planta»: solo quien lo tiene prendido aparece para empezar trabajos en la planta.",
            "Producción → Mermas: al registrar una merma puedes decir en qué etapa se perdió, y la pestaña nueva «Dónde se pierde» muestra cuánto pierde cada etapa y su máquina, con su motivo principal."
        }),
        ("1.60.0", new[]
        {
            "Inventario → «Etiquetas y código de barras» (módulo adicional): etiquetas de tus productos con su nombre, su precio (o el de oferta) y su código de barras, en la impresora térmica de etiquetas o en hojas carta autoadhesivas (3 × 10 o 2 × 5). Eliges cuántas copias de cada uno y ves la etiqueta antes de imprimir.",
            "En la misma pantalla, «Lector»: escanea o escribe cualquier código y Gescom te dice qué es y te muestra sus datos.",
            "Si tu empresa todavía no tiene el módulo, lo ves en el menú con un candado: al abrirlo te muestra qué trae y cómo pedirlo."
        }),
        ("1.59.0", new[]
        {
            "Inventario → «Análisis de inventario» → «Reposición»: cuánto sale cada día de cada producto, el stock de seguridad, el punto de pedido y la cantidad conveniente a pedir. Lo que ya está bajo su punto aparece con «Pedir ya», y con «Usar como mínimo» ese punto queda como el stock mínimo del producto.",
            "Inventario → «Análisis de inventario» → «Conteo cíclico»: qué contar esta semana para no tener que contar toda la bodega de una vez. Los productos A se cuentan cada mes, los B cada trimestre y los C cada semestre, empezando por los A.",
            "En «Reposición», el plazo de entrega de cada proveedor se calcula solo con lo que de verdad demoraron sus órdenes de compra; al pasar el mouse se ve cuántas llegaron a tiempo."
        }),
        ("1.58.0", new[]
        {
            "Inventario → «Análisis de inventario» (módulo adicional): lo que de verdad está disponible (descontando lo reservado, lo vendido sin despachar y lo retenido o vencido), la clasificación ABC de tus productos y su rotación: cuántas veces al año sale cada uno, para cuántos días alcanza lo que tienes y cuánta plata está quieta en bodega.",
            "Inventario → «Bodega y ubicaciones» (módulo adicional): dónde está cada producto (pasillo, estante y nivel), lo que llegó y falta guardar, mover entre ubicaciones y, si produces, de qué estante sacar cada material del día.",
            "Si tu empresa todavía no tiene alguno de estos módulos, lo ves en el menú con un candado: al abrirlo te muestra qué trae y cómo pedirlo."
        }),
        ("1.57.4", new[]
        {
            "Cobranzas: en el detalle de una factura, el botón «Nota de crédito». Gescom abre la factura en el SII, eliges si anula la factura completa o corrige una parte, y al emitirla queda vinculada sola: si la anula, el documento sale de la cobranza (y vuelven el stock y el dinero); si corrige una parte, lo que el cliente debe baja en el monto de la nota. Las notas ya emitidas se ven en el mismo detalle."
        }),
        ("1.52.3", new[]
        {
            "Producción → Entregas: la pantalla del repartidor. Lo que hay que llevar el día (y lo atrasado) con la dirección de cada cliente; «Entregar» registra quién recibió y que firmó el comprobante, también todas las del mismo cliente de una vez.",
            "Usuarios por rol en Producción: en Configuración → Usuarios → Permisos, «Crear roles de producción» deja listos Operario de producción (hoja del día, terminar y mermas), Repartidor (solo entregas) y Jefe de producción (todo Producción). Cada persona ve solo lo suyo y el operario no ve los valores.",
            "Órdenes de producción: botón «Hoja del día» para imprimir lo que hay que producir ese día con el reparto por cliente.",
            "Nuevo permiso «Ver las cifras del negocio»: quien no lo tiene entra a un Inicio con sus accesos, sin las ventas ni lo por cobrar. Los roles que ya existían lo conservan.",
        }),
        ("1.52.2", new[]
        {
            "Informe de producción: filtro por cliente (todos, uno en particular o solo el local) y botón «Imprimir», que descarga el informe en PDF tamaño carta con las cifras y las tablas del período.",
        }),
        ("1.52.1", new[]
        {
            "Producción → Informe de producción: en el período, lo producido, su valor (al precio de cada cliente), el costo según las recetas, la ganancia con su margen y las mermas. Pestañas por producto, por cliente (con su % del total), por día (con gráfico) e insumos consumidos según las recetas. «Exportar a Excel» descarga la pestaña que estás viendo."
        }),
        ("1.52.0", new[]
        {
            "Prefactura: las órdenes sin entrega tienen el botón «Registrar entrega» ahí mismo, y junto al aviso «Registrar las N entregas» para hacerlas todas de una vez (quién recibió, «Usar en todas», «Todas firmaron» e imprimir los comprobantes). Quedan entregadas y marcadas para facturar.",
            "Prefactura en pantallas medianas: la columna «Ajustar» cabe sin desplazarse y el texto de abajo ya no se monta sobre el total.",
        }),
        ("1.51.9", new[]
        {
            "Producción → Mermas: anota lo que se pierde (quemado, sobrante del día, devolución de cliente, vencido, caída). Sale del stock con su costo de producción, y arriba ves cuánto se perdió en el período, qué % es de lo producido y el motivo que más pesa; en «Por producto», el % de cada uno.",
            "Cada merma se anula con su motivo y el stock vuelve exacto.",
            "Prefactura → Ajustar entrega: si lo que el cliente devolvió se bota, márcalo y queda registrado como merma de esa orden.",
        }),
        ("1.51.8", new[]
        {
            "Producción → Precios por cliente: cada cliente puede tener su precio especial por producto (en blanco, el de lista). Lo usan el total de la orden, el comprobante de entrega, la prefactura y la factura. Se puede copiar los precios de otro cliente.",
            "Prefactura → «Facturar en el SII»: deja la factura llena en el SII con lo entregado y al precio del cliente. Al emitirla allá, Gescom registra el folio, factura las órdenes y guarda el PDF solo, sin escribir dos veces.",
        }),
        ("1.51.7", new[]
        {
            "Producción → Órdenes: la fecha y la hora de cada orden ya no se cortan en pantallas medianas.",
        }),
        ("1.51.6", new[]
        {
            "Al emitir una boleta, el aviso trae el botón «Compartir»: Descargar (queda en Descargas), WhatsApp (se pega solo) o Correo (eliges el servicio). El aviso queda fijo si pasas el mouse encima.",
            "e-Boleta ya no se ve al emitir: trabaja invisible y queda cargada desde que enciende el puente, así la boleta sale más rápido.",
            "En Consulta de Ventas, el menú del documento (DTE) también ofrece «Descargar».",
        }),
        ("1.51.5", new[]
        {
            "El puente SII se actualiza solo apenas se publica una versión nueva: Gescom lo revisa al abrir y cada 30 minutos, sin esperar un Gescom nuevo. Nunca lo actualiza en medio de una emisión (con la ventana del SII abierta o una boleta saliendo).",
        }),
        ("1.51.4", new[]
        {
            "«Notas de crédito / débito» se movió de Impuestos a Ventas.",
            "Si la nota de crédito de una boleta se emitió pero no aparece (por ejemplo, se terminó en otro navegador), Gescom la busca en el SII por su referencia y la vincula: botón «Buscar nota en el SII» en Consulta de Ventas, o «Vincular» sin folio en Notas de crédito / débito. También lo intenta solo cuando pierde el seguimiento.",
            "El puente SII se actualiza solo apenas hay una versión nueva (antes podía esperar hasta 20 horas).",
        }),
        ("1.51.3", new[]
        {
            "Notas de crédito / débito ahora lista también las boletas emitidas en el SII, con un filtro «Documento» (Todos, Factura o Boleta). En una boleta, «Crear nota» pide la razón y deja la nota de crédito llena en el SII (entra por la nota de crédito de factura).",
            "El puente SII se vuelve a actualizar solo en el Mac (antes fallaba con «env: node»).",
        }),
        ("1.51.2", new[]
        {
            "Anular una boleta con nota de crédito: Gescom deja la nota LISTA en el menú normal de nota de crédito del SII, con la boleta como referencia (folio, fecha, «Anula doc de referencia») y como razón lo escrito en «Detalle Adicional» (si está vacío, te la pregunta). Solo revisas y presionas Emitir.",
            "Si el cliente no tiene RUT tributario, la nota va a nombre de la propia empresa. En un pago mixto, la nota es por la parte de la boleta (sin la tarjeta) y anula la venta igual.",
        }),
        ("1.51.1", new[]
        {
            "Boletas sin internet o con el SII caído: la boleta queda en cola y Gescom la vuelve a intentar sola (al minuto, a los 2, 4, 8 y luego cada 15 minutos). Cuando el SII responde, la emite e imprime y te avisa.",
            "Nunca se repite sola una boleta que el SII pudo haber emitido sin confirmarlo: esa se revisa en e-Boleta.",
        }),
        ("1.51.0", new[]
        {
            "Nueva Venta: la tabla de productos usa todo el ancho y muestra todas sus columnas (Código, Producto, Stock, Unidad, Cant., Neto, Precio, Dscto y Subtotal) sin barra para moverse de lado. Antes se encogía y quedaba centrada.",
            "Las tablas dentro de una página ya no se achican solas al recalcular su ancho.",
        }),
        ("1.50.9", new[]
        {
            "iPhone: deslizar para volver ya funciona también en Niveles de Stock e Inventario (las listas quedan quietas mientras deslizas), y la pantalla que asoma detrás se ve en su lugar.",
            "Inicio y Nueva Venta: textos más cortos que ya no se salen de su espacio (el aviso de la caja y la barra de búsqueda con «Importar Factura»).",
        }),
        ("1.50.8", new[]
        {
            "iPhone: desliza desde el borde izquierdo para volver a la pantalla anterior, como en iOS: la pantalla sigue al dedo y detrás asoma la anterior. Suelta pasada la mitad (o con un tirón rápido) para volver; si no, regresa a su lugar.",
        }),
        ("1.50.7", new[]
        {
            "iPhone: la «<» para volver va en la fila del título, a la izquierda, con el título centrado (como Instagram).",
        }),
        ("1.50.6", new[]
        {
            "Navegación: todas las pantallas recuerdan de dónde venías, también al elegir en el menú o en las pestañas; «<» (o «Volver a …» en el computador) siempre te devuelve. Inicio es la casa y empieza de cero.",
            "iPhone: el título de cada pantalla va centrado, chico y del mismo tamaño en todas, y ya no se encoge al desplazar. La «<» queda fija junto al menú.",
        }),
        ("1.50.5", new[]
        {
            "Inicio: el indicador «Documentos» pasa a ser «Ticket promedio»: lo que deja cada venta hoy, comparado con el promedio de los últimos 14 días. Lleva a Consulta de Ventas.",
            "WhatsApp: el pegado automático del PDF espera hasta 20 segundos a que WhatsApp abra (equipos lentos).",
            "iPhone: el título, la flecha «<» para volver y, en Inicio, el «Hola, …» van en una sola fila: se gana una línea de pantalla.",
        }),
        ("1.50.4", new[]
        {
            "Inicio: «Ventas de hoy» lleva a Consulta de Ventas.",
            "WhatsApp: al enviar una factura o un cobro, Gescom abre el chat en la aplicación de WhatsApp y pega el PDF solo; queda listo para presionar Enviar. En el Mac, la primera vez macOS pide permiso de Accesibilidad para Gescom.",
        }),
        ("1.50.3", new[]
        {
            "Inicio: los indicadores llevan a su pantalla: Ventas de hoy → Resumen General, Documentos → Consulta de Ventas, Por cobrar → Cobranzas y Bajo mínimo → Stock Bajo Mínimo.",
            "Cobranza → Detalle de Venta: «Ver o enviar factura» ofrece lo mismo que Consulta de Ventas: verla, enviar el cobro por WhatsApp, llamar o mandarlo por correo.",
            "iPhone: títulos de pantalla más chicos, menú con el ícono de hamburguesa y el botón sol/luna (automático → claro → oscuro) junto a la campana, todos alineados.",
        }),
        ("1.50.2", new[]
        {
            "iPhone: Consulta de Ventas ya no se cierra al abrirla; el período elegido se marca en azul.",
        }),
        ("1.50.1", new[]
        {
            "Consulta de Ventas renovada: los totales van arriba en tarjetas de colores (total vendido, pagado, por cobrar y documentos).",
            "Consulta de Ventas: botones de un clic para el período (Hoy, Ayer, 7 días, Este mes, Mes anterior, Este año, Todo), sin elegir Desde y Hasta.",
            "Consulta de Ventas: al escribir un cliente o un N° se busca en TODAS las fechas, sin tener que elegir un rango.",
            "Consulta de Ventas carga mucho más rápido con rangos largos (ya no lee los PDF guardados para saber si existen), y en el iPhone la lista va por partes con «Ver más»: ya no se congela.",
        }),
        ("1.50.0", new[]
        {
            "Tablas: ahora sí se puede ensanchar o angostar cualquier columna en TODAS las tablas, arrastrando el borde de su título (antes se trababa en las tablas con columnas que se estiran solas). Si no cabe, aparece la barra para moverse de lado.",
        }),
        ("1.49.9", new[]
        {
            "Consulta de Ventas: la columna DTE muestra solo el ícono del documento, sin recuadro ni texto.",
        }),
        ("1.49.8", new[]
        {
            "Todas las tablas: el ancho de cada columna se cambia arrastrando el borde de su título.",
        }),
        ("1.49.7", new[]
        {
            "Botón sol / luna junto al logo de Gescom: alterna entre automático (sigue al sistema), claro y oscuro. Queda recordado en el equipo.",
            "La ventana del SII ya no muestra «¿Restaurar las páginas? Chromium no se cerró correctamente» después de un reinicio.",
        }),
        ("1.49.6", new[]
        {
            "Cotizaciones: al convertir en FACTURA ya no hay que escribir el N° a mano. Gescom la llena en el SII con el cliente y las líneas; al emitirla allá, la cotización se convierte sola con su folio y su PDF, y pregunta Térmica, Carta o Descargar PDF.",
            "Cotizaciones: al convertir en BOLETA, se emite sola en e-Boleta e imprime con su timbre, igual que en Nueva Venta.",
            "Acceso SII más simple: ya no se ve la ubicación del local (se toma sola de la dirección y no aparece en los documentos) ni la sección «SII a distancia», que queda siempre activa.",
        }),
        ("1.49.5", new[]
        {
            "Puente SII siempre activo: arranca solo al encender el Mac o el PC, se vuelve a encender si se cae y Gescom repara su arranque automático si se borró o se desactivó. No hay que hacer nada.",
            "La sesión del SII la reabre y la mantiene el propio puente con la Clave guardada en el equipo, aunque Gescom esté cerrado: la primera factura del día ya no espera el ingreso al SII.",
        }),
        ("1.49.4", new[]
        {
            "Cobranza → Detalle de Venta: toca el teléfono del cliente para mandarle el cobro por WhatsApp (o llamarlo), o su correo para mandárselo por mail, con el mensaje de cobranza y la factura.",
            "Consulta de Ventas: el botón PDF de la columna DTE ahora permite verlo, enviarlo por WhatsApp o por correo.",
            "Al enviar por correo eliges el servicio cada vez: Mail del Mac (o el correo de Windows / Outlook), Gmail, Outlook.com o Yahoo. Mail y Outlook de escritorio reciben el PDF ya adjunto; en los demás queda copiado para pegarlo.",
            "Productos: el panel de categorías es más ancho y se puede ensanchar arrastrando su borde (queda recordado).",
        }),
        ("1.49.3", new[]
        {
            "Predictor de Pedidos: en pantallas chicas la tabla ya no se aplasta. Los nombres de los clientes se leen completos, los filtros bajan a otra línea y, si no cabe, la tabla se desplaza de lado.",
            "Cobranza → Detalle de Venta: el recuadro rojo muestra el RUT de tu empresa (el emisor), como en la factura.",
        }),
        ("1.49.2", new[]
        {
            "Boleta electrónica con pago mixto: si una parte se pagó con tarjeta, la boleta se emite solo por el resto (la parte con tarjeta la cubre el voucher). La boleta impresa muestra el total de la venta, lo pagado con tarjeta y el total de la boleta.",
            "Factura: al guardarla, además de «Térmica» y «Carta», ahora puedes elegir «Descargar PDF» para dejarla en la carpeta Descargas.",
            "Cobranza y Predictor: el detalle del documento muestra la dirección, los teléfonos, la persona a cargo y el correo del cliente. En el Predictor, el documento trae el botón para descargarlo.",
        }),
        ("1.49.1", new[]
        {
            "Boleta electrónica: las ventas pagadas con tarjeta ya no se emiten en e-Boleta, porque el voucher del terminal vale como boleta (así el IVA no queda doble). Se puede cambiar en Impuestos → Acceso SII."
        }),
        ("1.49.0", new[]
        {
            "Consulta de Ventas: las boletas del SII se anulan con «Anular con nota de crédito». Gescom abre la nota en el SII lo más llena posible; tú escribes el código y emites, y la nota queda guardada con la venta, que se anula devolviendo stock y dinero."
        }),
        ("1.48.4", new[]
        {
            "Boleta electrónica: más margen de espera en cada paso de e-Boleta, para que no se corte con una conexión lenta."
        }),
        ("1.48.3", new[]
        {
            "Boleta electrónica: cada boleta se intenta de verdad en el SII (ya no se recuerda un rechazo anterior) y el puente espera menos por cada paso."
        }),
        ("1.48.2", new[]
        {
            "Mac: la ventana ya no tiembla ni parpadea (Gescom dibuja con Metal, el sistema gráfico actual de Apple)."
        }),
        ("1.48.1", new[]
        {
            "Las tablas dentro de pantallas que se desplazan hacia abajo (como Notas de crédito y débito) ya no quedan cortadas: se desplazan a lo ancho."
        }),
        ("1.48.0", new[]
        {
            "Todas las tablas se desplazan a lo ancho cuando no caben, con la barra siempre a la vista; ninguna columna corta su título.",
            "Las solicitudes de cotización que llegan desde el sitio web se avisan en la barra superior, con un botón que lleva directo a ellas.",
        }),
        ("1.47.9", new[]
        {
            "Consulta de Ventas: la nota de crédito se abre con el botón «Ver Nota de Crédito N° …», junto a «Reimprimir voucher»."
        }),
        ("1.47.8", new[]
        {
            "Notas de crédito y débito: cada nota se abre en PDF con un clic (en Consulta de Ventas y en la tabla de Notas) para imprimirla, guardarla o enviarla por correo.",
            "La tabla de Notas de crédito y débito ya se desplaza a lo ancho.",
        }),
        ("1.47.7", new[]
        {
            "Impuestos → Acceso SII: la sucursal del SII se elige de una lista, tal como está en el SII."
        }),
        ("1.47.6", new[]
        {
            "Nota de crédito que anula la factura completa: el stock y el dinero cobrado se devuelven al tiro.",
            "Las facturas salen desde la sucursal del SII configurada para este equipo (Impuestos → Acceso SII), no siempre desde la primera.",
        }),
        ("1.47.5", new[]
        {
            "Factura electrónica igual que la boleta: «Guardar» la abre en el SII y, al emitirla allá, la venta se guarda sola y se imprime (térmica 80 mm o carta).",
            "Ya no está el botón «Preparar Factura SII».",
            "Boleta y factura se muestran en pantalla antes de imprimirse (se puede apagar en Configuración → Impresión).",
        }),
        ("1.47.4", new[]
        {
            "Nueva Venta: el aviso de la boleta del SII trae «Ver boleta», para mirar en pantalla el mismo documento que se imprimió.",
        }),
        ("1.47.3", new[]
        {
            "La sesión del SII se mantiene sola: si vence, Gescom la reabre con la Clave guardada en este equipo, sin pedírtela.",
            "e-Boleta ya no pide escribir la Clave cada 12 horas: ingresa sola con la Clave guardada.",
            "El puente SII de cada equipo se actualiza solo cuando hace falta.",
        }),
        ("1.47.2", new[]
        {
            "Consulta de Ventas: el nombre del cliente en la tabla se ve como enlace, sin recuadro.",
        }),
        ("1.47.1", new[]
        {
            "Consulta de Ventas: la columna «Factura» ahora se llama «DTE» y la boleta del SII se abre en formato térmico, como PDF.",
            "En el detalle de una boleta el botón dice «Descargar boleta».",
        }),
        ("1.47.0", new[]
        {
            "Al guardar una factura, en cualquier modo de venta, Gescom pregunta si imprimirla en la térmica o en tamaño carta.",
            "La factura en la térmica lleva los datos del cliente, el desglose Neto, IVA y Total, y el mismo timbre de la factura del SII.",
            "Configuración → Impresión: una sola impresora y un solo ajuste para voucher, boleta y factura, con vista previa y prueba de cada uno.",
            "En Configuración → Impresión puedes dejar la factura fija en térmica o en carta, o que pregunte cada vez.",
        }),
        ("1.46.0", new[]
        {
            "Boleta del SII: ya no hace falta escribir la ubicación del local; Gescom la toma de la dirección de la sucursal.",
            "La boleta impresa termina con el desglose Neto, IVA y Total.",
            "Para conectar un equipo nuevo a la nube de tu empresa se usa el código de instalación (el mismo con que se activa Gescom).",
            "Usuarios: ahora se pueden eliminar (se borran sus datos y su clave; sus ventas quedan registradas).",
            "Órdenes de Trabajo: al agregar un ítem sin tocar la sugerencia, se toma el producto que coincide con su precio.",
        }),
        ("1.45.2", new[]
        {
            "En Mac, el voucher y la boleta salen directo a la impresora elegida en Configuración → Impresión, sin abrir el navegador.",
            "Nueva Venta: el aviso de la boleta del SII se cierra con su X o con «Limpiar».",
        }),
        ("1.45.1", new[]
        {
            "Boleta del SII: una barra de avance muestra en qué paso va (preparando, llenando, enviando al SII, imprimiendo) y cómo terminó. La ventana de e-Boleta trabaja minimizada.",
            "Si el SII rechaza la boleta, se avisa al instante y sale igual la boleta de muestra.",
        }),
        ("1.45.0", new[]
        {
            "Si Gescom no logra conectarse, ahora dice por qué: sin internet, el proveedor de internet no encuentra el servidor, o la red lo está bloqueando (con qué hacer en cada caso).",
            "Los equipos nuevos se instalan con un solo código de instalación y parten con un asistente: datos de la empresa, logo, impresora y SII.",
        }),
        ("1.44.0", new[]
        {
            "Nueva sección Configuración → Impresión: impresora, ancho del papel, los cuatro márgenes, tamaño de letra, negrita y logo de la empresa, con vista previa y botón de prueba.",
            "En Windows el voucher lo imprime Gescom directamente: usa el ancho real del rollo, respeta los márgenes y ya no sale cortado a la derecha ni con encabezados del navegador. Si una línea no cabe, la letra se achica lo justo.",
        }),
        ("1.43.2", new[]
        {
            "Caja: cada usuario abre, cobra y cierra su propio turno. Antes el segundo en llegar no podía abrir el suyo («ya hay una caja abierta») y sus ventas caían en el turno de otro.",
            "Si otro usuario tiene un turno abierto en la sucursal, Caja y Ventas lo dicen y ofrecen abrir el propio ahí mismo.",
            "Un turno olvidado de más de 18 horas se cierra solo también al ir a vender, no solo al entrar a Caja.",
        }),
        ("1.43.1", new[]
        {
            "La Clave Tributaria se escribe una sola vez: si la sesión del SII venció (o después de una actualización), Acceso SII la reabre solo con la Clave guardada en el llavero del equipo.",
            "Al actualizar el puente SII, la ventana de e-Boleta conserva su sesión del día y ya no queda un navegador anterior bloqueando al nuevo.",
        }),
        ("1.43.0", new[]
        {
            "Boleta directo a la térmica, sin diálogo: en Impuestos → Acceso SII → e-Boleta se elige una vez la impresora del equipo y cada boleta sale sola.",
            "La boleta del SII también sale sola al vender desde Nueva Venta, al convertir un pedido o cotización en boleta, al generar la venta de una Orden de Trabajo y al registrar la venta de un pedido de la tienda en línea.",
        }),
        ("1.42.1", new[]
        {
            "e-Boleta: opción para imprimir un borrador de la boleta (marcado «no es documento tributario») cuando el SII no la emite, con el mismo diseño de la boleta real. La sucursal del SII se reconoce aunque se escriba con más detalle.",
        }),
        ("1.42.0", new[]
        {
            "Boleta electrónica del SII: al cobrar una BOLETA, Gescom puede emitirla sola en e-Boleta del SII y dejar el folio y el PDF en la venta. Se activa por equipo en Impuestos → Acceso SII → «Boleta electrónica (e-Boleta del SII)», donde también se ensaya sin emitir.",
            "La caja no espera al SII: la venta se guarda y la boleta sale en segundo plano, con el aviso a la vista. Si no sale, se emite desde Consulta de Ventas → «Emitir boleta SII».",
            "La boleta sale en la térmica como documento tributario: logo de la empresa, detalle de los productos, total, IVA y el timbre electrónico tomado del documento del SII. Se reimprime desde Consulta de Ventas → «Imprimir boleta SII», y en Acceso SII hay «Ver boleta de muestra».",
            "e-Boleta pide la Clave Tributaria en su propia ventana, una vez al día; Gescom no la conoce ni la guarda.",
        }),
        ("1.41.6", new[]
        {
            "Modo nocturno: el Detalle de Venta (Cobranzas y Consulta de ventas) y el resto de las pantallas se ven oscuros y legibles, sin bloques blancos. En modo claro todo se ve igual que antes.",
        }),
        ("1.41.5", new[]
        {
            "Sincronización: al terminar de revisar toda la empresa desde la nube, Gescom quita los registros que la nube ya no tiene (por ejemplo, ventas de prueba borradas en otro equipo) y lo informa en la barra de la nube. Cobranzas e informes quedan iguales en todos los equipos.",
        }),
        ("1.41.4", new[]
        {
            "Sincronización: un equipo que recibió datos con una versión antigua ahora puede volver a revisar toda la empresa desde la nube y corregir solo el cliente, el producto o la caja de cada registro (Parámetros → Equipos → «Volver a revisar todo desde la nube»). Así Cobranzas, Consulta de ventas e informes muestran lo mismo en todos los equipos.",
            "Un Gescom con versión antigua ya no sincroniza hasta actualizarse: avisa en la barra de la nube y conserva sus datos.",
        }),
        ("1.41.3", new[]
        {
            "Despachos → Por despachar: «Perfiles de reparto». Crea perfiles con nombre eligiendo los productos por categoría y subcategoría (por ejemplo «Rollos térmicos» o «Rollos de balanza») y cambia de perfil para ver solo lo que se reparte. Los perfiles se comparten entre todos los equipos.",
            "Borrador del manifiesto: las líneas que marcas se guardan como un documento en preparación; no se pierden al cambiar de perfil, de filtros o al cerrar Gescom. «Generar despacho» y «Agregar a despacho» usan todo el borrador.",
            "Gescom recuerda el último perfil y los filtros que usaste en Por despachar.",
        }),
        ("1.41.2", new[]
        {
            "Despachos → Contenido: «Quitar del despacho» saca un pedido pendiente o no entregado y lo deja libre en «Por despachar» para armar otro manifiesto. «Quitar anulados» limpia de una vez los documentos anulados.",
            "Un despacho ya no queda «Entregado» mientras le quede un pedido por entregar: vuelve a «En ruta» y el historial y el manifiesto muestran «Entrega parcial».",
        }),
        ("1.41.1", new[]
        {
            "Sincronización corregida: el cliente de cada venta y el producto de cada línea ahora viajan bien entre equipos. Un equipo nuevo (iPhone, otro computador) podía mostrar productos o clientes equivocados en ventas, predictor e informes.",
            "Gescom para iPhone: revisión de todas las pantallas en claro y oscuro, teclado numérico, formato chileno, títulos iguales a los del computador y la factura se emite como siempre.",
        }),
        ("1.41.0", new[]
        {
            "Impuestos desde el iPhone: este computador, con su puente SII encendido, atiende en segundo plano las consultas que se piden desde el teléfono (Registro de Compra y Venta, Cuadratura de IVA, traer una factura). No se abre ninguna ventana y la Clave Tributaria nunca sale de este equipo.",
            "Impuestos → Acceso SII de este equipo: dos casillas nuevas para decidir si este computador atiende las consultas del iPhone y si permite preparar facturas y notas pedidas desde el teléfono (apagada por omisión).",
            "Sincronización: un equipo recién conectado ya no vuelve a bajar toda la empresa al abrirlo por segunda vez, y las filas recibidas conservan su fecha de origen.",
            "Gescom para iPhone quedó con las mismas pantallas y funciones del computador: caja, cobranza, productos, clientes, compras, punto de venta completo, despachos, informes y parámetros.",
        }),
        ("1.40.2", new[]
        {
            "Sincronización corregida: un equipo que recibe la empresa desde la nube ahora recibe TODAS las ventas, cajas, abonos y órdenes de trabajo. Antes algunas quedaban esperando y no aparecían en consultas ni informes.",
            "Lo que se elimina en otro equipo o en el web se elimina también aquí: ya no queda sumando en Consulta de ventas ni en los informes.",
            "El mismo cliente con el RUT escrito con o sin puntos, o la misma comuna con mayúsculas distintas, ya no se duplican entre equipos.",
            "Un equipo nuevo conserva los números fijos de Gescom (rol Administrador, medios de pago), así el menú y los medios de pago aparecen completos.",
            "Si la sincronización falla, el motivo aparece al pasar el mouse sobre el indicador.",
        }),
        ("1.40.1", new[]
        {
            "Nuevo indicador de sincronización en la barra lateral: muestra «Recibiendo datos» o «Subiendo cambios» con una barrita de avance, y «Al día» cuando termina. Al pasar el mouse explica cuánto falta y cada cuánto se revisa.",
            "Un equipo que se conecta a la nube muestra en el ingreso cuánto le falta por recibir, y al terminar aparecen solos tus usuarios, sucursales y logo.",
            "Las sucursales desactivadas aparecen en consultas e informes (tienen historia), marcadas «(inactiva)». En los formularios de ingreso solo se ofrecen las activas.",
            "Más seguridad en la nube: un equipo con datos de otra empresa no se puede sumar, y un equipo conectado ya no crea datos de fábrica (usuario admin, sucursal «Principal»).",
            "Gescom recuerda el perfil con que se abrió al reiniciarse o actualizarse.",
            "Consulta de ventas: una factura anulada por nota de crédito ya no ofrece anularla de nuevo.",
        }),
        ("1.40.0", new[]
        {
            "Productos: nuevo interruptor «Modo catálogo de la tienda». Encendido, la tienda en línea muestra los precios pero no vende: se consulta por WhatsApp.",
            "Lo de arriba manda: si una categoría o subcategoría no tiene Venta Online o está en modo catálogo, lo que tiene adentro también (el control queda bloqueado y explica por qué).",
            "La tabla de productos muestra si cada uno se vende, está en catálogo o no se ve en la tienda.",
        }),
        ("1.39.2", new[]
        {
            "Configuración de tienda → Portada: el banner de servicio técnico acepta hasta 4 fotos que se alternan suavemente, y eliges cada cuántos segundos cambian.",
            "Las fotos que trae la tienda se ven en la casilla, y puedes quitarlas o reemplazarlas por las tuyas.",
        }),
        ("1.39.1", new[]
        {
            "Configuración de tienda → Diseño: 7 letras nuevas con serifa (Times New Roman, Georgia, Playfair Display, DM Serif Display, Merriweather, Lora y EB Garamond), cada una con su vista previa.",
        }),
        ("1.39.0", new[]
        {
            "Configuración de tienda → Diseño: 20 letras, cada una escrita con su propia letra para elegir viendo. Arial es la de la tienda por omisión.",
            "Crea tus propios temas de color (nuevo o a partir de una paleta), con todos los colores de la tienda, modo oscuro automático y aviso si algún texto no se lee bien.",
            "Vista previa en vivo a la derecha: la tienda cambia mientras eliges colores, letras y textos, sin guardar. Y «Vista previa en el navegador» para ver la tienda real antes de publicar.",
            "Tipografía más sencilla: deslizadores para tamaño y peso, selector de color visual y un color por grupo (titulares, texto y destacados)."
        }),
        ("1.38.1", new[]
        {
            "Configuración de tienda: la lista de íconos muestra el dibujo de cada uno, tal como se verá en la tienda.",
            "Catálogo web: nueva casilla «Con foto» para ver solo los productos que ya tienen foto.",
        }),
        ("1.38.0", new[]
        {
            "Configuración → Configuración de tienda ahora personaliza la tienda en línea nueva completa: empresa y contacto, logo, paleta de colores, letra, portada (pase de escenas con su frase, avisos, bloques), textos del catálogo, carrito y pago, páginas informativas y preguntas frecuentes. Cada casilla muestra lo que hoy ve el cliente; lo que cambies se aplica en minutos.",
            "Catálogo web: nombre para la tienda, reseña corta, destacado y visible por producto; foto y orden de cada categoría; colecciones armadas a mano. Botón «Actualizar Lo más pedido».",
            "Pedidos online → «Registrar venta»: la boleta o factura del pedido pagado entra a Gescom con sus líneas y el despacho, igual que una venta de mostrador.",
            "Botón «Ver la tienda» y modo «En mantenimiento» desde la misma pantalla.",
        }),
        ("1.37.1", new[]
        {
            "Los equipos nuevos instalados con el instalador del personal quedan listos solos: activan la licencia, se conectan a la nube de la empresa e instalan el puente SII.",
        }),
        ("1.37.0", new[]
        {
            "Compras → «Descargar facturas»: elige MercadoLibre o el SII. Del SII se listan los documentos recibidos por la empresa, se marca cuáles ya están en Gescom y se importan los que faltan.",
            "Lo que está en el Registro de Compras del SII sin detalle se crea con sus montos y la insignia «FALTA DETALLE» (con su filtro): ábrela y agrega lo que se compró.",
            "MercadoLibre revisa cada compra antes de traerla (Falta en Gescom, Ya está, Sin factura legible…) y completa las facturas «FALTA DETALLE» con la factura o con los productos de la compra.",
            "Consulta de Ventas muestra la nota de crédito o débito del SII bajo cada factura, y las ventas anuladas se ven en gris, sin editar ni eliminar.",
            "Configuración → Productos busca palabra por palabra, como Ventas. El manifiesto de despacho muestra la entrega de cada línea.",
            "Los turnos de caja olvidados (más de 18 horas abiertos) se cierran solos con sus totales y quedan en Auditoría.",
        }),
        ("1.36.0", new[]
        {
            "Despachos: en la ficha del despacho, pestaña «Contenido», marca las líneas con casillas y cambia su entrega a Entregado, No entregado o Pendiente; se guarda al instante, aunque el despacho ya esté cerrado.",
            "Una línea «No entregado» vuelve a «Pendientes de despacho» para enviarla en otro despacho, y el historial muestra cuántas líneas van entregadas.",
        }),
        ("1.35.1", new[]
        {
            "El menú lateral resalta la opción bajo el mouse de forma inmediata y limpia, sin estela al recorrerlo.",
        }),
        ("1.35.0", new[]
        {
            "Nuevo: Configuración → Mi suscripción. Revisa tu licencia y los módulos que tienes contratados; cancela o reanuda lo que compraste en línea (sigues usándolo hasta el fin del mes pagado) y paga el mes siguiente con Webpay.",
            "Desde la misma pantalla puedes pedir la baja de un módulo o de tu licencia, sin llamar ni escribir.",
        }),
        ("1.34.5", new[]
        {
            "El menú lateral se abre con una animación suave y muestra en azul la sección abierta, con su flecha, igual que en Gescom web.",
        }),
        ("1.34.1", new[]
        {
            "La pantalla de ingreso luce renovada: burbujas de luz que suben suavemente por el panel de bienvenida.",
        }),
        ("1.33.9", new[]
        {
            "Nuevo: Ventas → Despachos. Elige las líneas vendidas a clientes que piden despacho, arma el despacho (responsable, vehículo, fecha) y síguelo de Preparado a En ruta y Entregado.",
            "Imprime el manifiesto de entrega en carta, ordenado por ciudad, cliente y documento, con casillas, lo que hay que cobrar y firmas.",
        }),
        ("1.33.8", new[]
        {
            "Estimador de compras: desde el detalle de cada producto ahora puedes «Ingresar compra» o hacer una «Entrada de inventario» sin salir de la pantalla.",
        }),
        ("1.33.7", new[]
        {
            "Producción: las órdenes se pueden editar según su etapa (pendiente, producida o entregada, sin facturar) desde la ventana de la orden, con «Guardar cambios».",
            "Cada orden lleva un código de control (por ejemplo OP12-v3) que sube con cada cambio y va impreso en la hoja, el comprobante y el ticket: si el papel no coincide, está desactualizado.",
            "Pantalla de ingreso con animaciones suaves.",
        }),
        ("1.33.6", new[]
        {
            "Producción: cada pedido lleva su hora de entrega; un cliente puede tener varios despachos al día, cada uno con su comprobante.",
            "Nueva pestaña «Pedidos del día»: una grilla por cliente y hora con los panes en kilos, que se llena como una planilla y crea las órdenes al guardar.",
            "La hoja de producción del día se ordena por hora de salida: qué tiene que estar listo para cada despacho y para quién va.",
        }),
        ("1.33.5", new[]
        {
            "Estimador de compras (Compras): sugiere qué comprar según lo que de verdad se vende y se usa en producción, con prioridad y total estimado.",
            "Campana de avisos de stock arriba a la derecha: productos bajo el crítico, bajo el mínimo o sobre el máximo. En la ficha del producto se definen el crítico y el máximo.",
            "Prefactura de producción: el lápiz de cada orden permite ajustar lo que de verdad recibió el cliente antes de facturar.",
            "Hoja de producción: nuevo punto 5 con el costo por cliente, neto y con IVA, y el consolidado.",
        }),
        ("1.33.4", new[]
        {
            "Al restaurar un respaldo, cada usuario sigue entrando con su clave actual.",
        }),
        ("1.33.3", new[]
        {
            "Nueva pantalla de ingreso, más clara y con el nombre y logo de tu negocio.",
        }),
        ("1.33.2", new[]
        {
            "Hoja de producción para la sala: los ingredientes de cada producto ya calculados, el total a producir y, en la hoja del día, para qué cliente va cada parte.",
            "Al guardar una orden (o «Producir ahora») se ofrece imprimir su hoja; en Producción está «Imprimir ingredientes» y en Plan del día «Imprimir hoja del día».",
        }),
        ("1.33.1", new[]
        {
            "El costo y el margen de las recetas se calculan sin IVA, igual que el precio neto: el margen muestra lo que realmente queda.",
            "Los insumos que faltan son solo un aviso: la producción nunca se detiene por stock; queda negativo hasta registrar la compra.",
        }),
        ("1.33.0", new[]
        {
            "Producción ordenada por etapas: Pendiente → Por entregar → Entregada → Facturada. Cada orden muestra en qué paso está y qué sigue.",
            "«Entregar» guía el despacho en tres pasos: imprimir el comprobante, anotar quién recibió y confirmar su firma. Solo se factura lo entregado.",
            "Controles para no saltarse pasos: lo pendiente no se despacha, lo entregado no se anula (se puede deshacer la entrega con motivo) y no se repite un N° de factura.",
        }),
        ("1.32.9", new[]
        {
            "Comprobante de entrega en hoja carta para que el cliente firme lo recibido: desde Órdenes («Entrega») o desde Prefactura («Comprobantes de entrega»), con una hoja de resumen para adjuntar a la factura.",
        }),
        ("1.32.8", new[]
        {
            "Producción más simple: «Pedidos habituales» guarda lo que horneas cada día para el local y lo que te piden tus clientes fijos; marcas los días con un toque.",
            "«Plan del día» se calcula solo: qué producir, qué insumos faltan y cuánto deja el día. La fecha se mueve con ‹ › o con Hoy y Mañana.",
        }),
        ("1.32.7", new[]
        {
            "Recetas como las escribe el panadero: 1 kg de harina, 20 g de sal, 450 ml de agua, y cuánto rinde. Gescom calcula lo que consume cada kilo.",
            "En la receta se ve el costo por kilo, el precio de venta y el margen; los costos de los insumos y el precio se pueden corregir ahí mismo.",
            "Producción para el propio local (sin cliente) y botón «Producir ahora»: entra el pan al stock y se descuentan los insumos en un paso, con el costo, la venta y el margen del día a la vista.",
        }),
        ("1.32.6", new[]
        {
            "Al activar Gescom, la empresa llega también con su nombre de fantasía y su comuna (como ciudad para emitir en el SII).",
            "Se puede tener un segundo Gescom en el mismo equipo, con sus propios datos, abriéndolo con otro perfil.",
        }),
        ("1.32.5", new[]
        {
            "Impuestos → Notas de crédito / débito: elige la factura y PrivoRix la abre en el SII para generar la nota. Al emitirla allí, queda vinculada sola a su factura; también puedes vincular una nota ya emitida con su folio.",
            "Una nota de crédito que anula la factura completa la deja anulada en PrivoRix (sin deuda). Una corrección parcial o una nota de débito sólo quedan relacionadas.",
            "Cuadratura SII e IVA calcula como el web: resumen por ventas y compras, PPM simulado por régimen, Total F29 preliminar, documentos sin folio y la lista de diferencias separada en ventas y compras. Cambiar la tolerancia o el PPM recalcula al instante.",
        }),
        ("1.32.4", new[]
        {
            "Ventas rápidas ahora factura: elige Boleta o Factura en el carrito, indica el cliente y, al cobrar, la factura se llena en el SII. Cuando la emites allí, la venta se guarda sola con su N° y el PDF oficial.",
            "Si escribes el RUT de un cliente que no está en Gescom, se busca en el SII y se guarda con su ficha completa: dirección, comuna, giro, teléfono, email y contacto. Funciona en Factura, Nota de Venta, Cotización y en la Cotización de ventas rápidas.",
            "A un cliente al que le falta la dirección o el giro se le puede completar la ficha con el SII sin perder lo que ya tenía.",
        }),
        ("1.32.3", new[]
        {
            "Compras → Facturas incorpora «Traer de MercadoLibre»: conecta la cuenta de MercadoLibre de la empresa y trae la factura XML de sus compras, sin importarla a mano documento por documento.",
        }),
        ("1.32.2", new[]
        {
            "Cuadratura SII e IVA muestra correctamente los montos del RCV: ventas, compras, IVA débito, IVA crédito, saldo preliminar y base PPM dejan de aparecer en cero después de consultar.",
        }),
        ("1.32.1", new[]
        {
            "Impuestos ahora reúne las mismas tres funciones tributarias del sistema web: Acceso SII de este equipo, Registro de Compra y Venta y Cuadratura SII e IVA.",
            "Acceso SII se puede configurar sin entrar a los parámetros generales y comprueba una sesión realmente vigente, para no confundir una cookie vencida con una conexión lista.",
        }),
        ("1.32.0", new[]
        {
            "Impuestos incorpora el Registro de Compra y Venta: consulta compras o ventas directamente en el SII desde este equipo, sin copiar sus documentos a la base de Gescom.",
            "Nueva Cuadratura SII e IVA: compara cada período con PrivoRix, deja fuera diferencias de redondeo y permite ocultar facturas anuladas completamente por notas de crédito.",
            "La cuadratura separa documentos solo del SII, solo de PrivoRix y registrados en otro mes; además muestra una estimación preventiva de IVA y PPM configurable.",
        }),
        ("1.31.6", new[]
        {
            "Nueva Venta: se corrige el clic con mouse en sugerencias; el menú ya no se cierra antes de agregar el producto.",
        }),
        ("1.31.5", new[]
        {
            "Nueva Venta: el clic con mouse sobre una sugerencia del buscador agrega el producto a la tabla.",
        }),
        ("1.31.4", new[]
        {
            "Nueva Venta: al hacer clic sobre una sugerencia del buscador, el producto se agrega inmediatamente a la tabla de la venta.",
        }),
        ("1.31.3", new[]
        {
            "La ventana de factura del SII se abre en tamaño de trabajo, sin maximizar ni ocultar Gescom.",
            "Nueva Venta corrige el acceso desde la lista de productos, evita repetir «Abono» y suma «Factura» en la vista de fotos para continuar el mismo carrito hacia Factura electrónica.",
        }),
        ("1.31.2", new[]
        {
            "En Configuración → SII, «Comprobar acceso y facturación» ahora confirma expresamente que la persona autorizada puede facturar para la empresa configurada y que la ciudad de emisión está lista.",
        }),
        ("1.31.1", new[]
        {
            "Al guardar una Factura sin folio, Gescom abre directamente su preparación en el SII: ya no pide escribir un número que debe entregar el portal.",
            "El inicio de sesión SII ahora espera correctamente la respuesta del portal y confirma cuando la sesión quedó activa.",
            "Consulta de Ventas muestra «PDF» en las facturas que tienen su documento guardado; se abre desde la misma fila, sin buscarlo dentro del detalle.",
        }),
        ("1.31.0", new[]
        {
            "Facturación electrónica asistida: desde Nueva Venta puedes preparar la factura en el portal oficial del SII y, cuando se emite, Gescom guarda su folio y PDF para que la venta quede respaldada.",
            "Consulta de Ventas ahora permite preparar notas de crédito y débito desde la factura original, y muestra el vínculo cuando el SII las emite.",
            "Configuración incorpora el acceso SII de este equipo: la Clave Tributaria queda en el llavero seguro del computador, nunca en la base de datos de Gescom.",
        }),
        ("1.30.0", new[]
        {
            "Si tu plan cambia, el menú se actualiza solo: lo nuevo aparece y lo que ya no está incluido se retira, sin que tengas que cerrar sesión. Lo que tengas a medio hacer no se pierde.",
        }),
        ("1.29.0", new[]
        {
            "Las funciones que se contratan aparte (tienda en línea, órdenes de trabajo, producción y CRM) ahora se activan desde tu plan: aparecen solas al abrir Gescom, sin que tengas que configurar nada.",
        }),
        ("1.28.0", new[]
        {
            "Accesos rápidos en la barra lateral: arrastra las opciones que más usas al cajón de arriba y quedan siempre a mano. Se ordenan arrastrando, se sacan arrastrándolas de vuelta al menú, y cada usuario arma los suyos.",
        }),
        ("1.27.0", new[]
        {
            "El editor de texto con formato ahora hace TABLAS: se elige el tamaño en una cuadrícula, se pasa de casilla con el tabulador y se agregan o quitan filas y columnas. Se ven igual en el sistema y en la tienda web.",
            "Y permite cambiar el tamaño de la letra (pequeña, normal, grande y enorme), las mismas cuatro medidas del editor de Gescom web.",
        }),
        ("1.26.0", new[]
        {
            "Nueva pantalla Ventas → Consulta de Precios: el terminal de precios. Se lee el código con la pistola (o se escribe el nombre) y el precio aparece grande, con la oferta y el stock de la sucursal.",
        }),
        ("1.25.0", new[]
        {
            "Todas las tablas con columna de selección tienen la casilla para marcar o desmarcar todas en el encabezado: Compras, Pedidos y Cotizaciones, Egresos Varios, Órdenes de Trabajo, Movimientos de Inventario, Prefactura, Pedidos online, Productos Duplicados, Productos y Traspasos.",
            "En Traspasos, «marcar todas» deja fuera los productos sin stock, que no se pueden traspasar.",
        }),
        ("1.24.2", new[]
        {
            "Las casillas de las tablas son más chicas y redondeadas, y la del encabezado quedó centrada sobre su columna. Marca todas o ninguna, sin estados intermedios.",
        }),
        ("1.24.1", new[]
        {
            "Consulta de Ventas: la casilla del encabezado marca y desmarca todas las filas, y muestra «a medias» cuando hay algunas marcadas. Las casillas quedaron más chicas y con las esquinas redondeadas.",
        }),
        ("1.24.0", new[]
        {
            "Los textos largos se escriben como se ven: el recuadro muestra el texto ya con su formato (títulos, negritas, listas, alineación y color), con cursor y selección, igual que en el sistema web. Ya no aparece el código ni una vista previa aparte.",
        }),
        ("1.23.1", new[]
        {
            "Nueva Venta: al escribir el nombre del producto ahora sí aparecen las sugerencias aunque escribas varias palabras. «cargador usb» encuentra «Cargador Notebook Lenovo 230w Usb», en cualquier orden y sin importar las tildes.",
        }),
        ("1.23.0", new[]
        {
            "Los textos largos se escriben con barra de herramientas: títulos, negrita, cursiva, subrayado, tachado, listas, alineación, color y enlaces, con vista previa mientras escribes. Está en la descripción del producto y en los textos de la tienda (términos, cookies, privacidad, historia, misión y visión).",
            "La descripción del producto se lee con su formato: en el «?» de Nueva Venta y en el Catálogo ya no se ven las etiquetas del texto.",
            "Configuración de tienda y Contratos llegaron con los datos del sistema web (parámetros, banners, envíos, textos legales, plantilla y contratos).",
        }),
        ("1.22.1", new[]
        {
            "Los postulantes que llegan desde el formulario del sitio web ya entran en Recursos Humanos.",
        }),
        ("1.22.0", new[]
        {
            "Clientes: llegaron «Tareas» y «Actividades» del CRM, con carpetas (hoy, esta semana, vencidas), conversación y archivos adjuntos en cada tarea, y el maestro de tipos de tarea.",
            "Configuración: «Configuración de tienda» y «Pedidos online» ya funcionan, con los mismos datos, estados y envíos de la tienda del sitio.",
            "Recursos Humanos: nuevas pestañas «Postulantes» y «Contratos», con plantillas, generación del contrato y el PDF firmado guardado en la ficha.",
            "Los permisos de cada rol quedaron iguales a los del sistema web: hay pantallas que antes se veían de más y otras que faltaban.",
            "Los archivos adjuntos (factura de la venta, adjuntos de tareas y pedidos) ahora sí llegan a los demás equipos.",
        }),
        ("1.21.0", new[]
        {
            "Botón «Volver a …»: cuando una opción te lleva a otra pantalla (por ejemplo, el cliente de una venta), arriba aparece un botón para regresar a donde estabas, tal como lo dejaste. También con Alt+← (⌘[ en el Mac).",
            "Consulta Venta: el nombre del cliente abre directamente su ficha.",
        }),
        ("1.20.0", new[]
        {
            "Caja: en Usuario ahora está la opción «Todos», para ver el movimiento total de toda la sucursal en un día o en uno de sus turnos, e imprimirlo.",
            "Mapas: el acercamiento y alejamiento es mucho más suave, con la rueda del ratón, el trackpad y los botones.",
        }),
        ("1.19.0", new[]
        {
            "Geo Clientes: barra de estados siempre visible sobre el mapa (Todos, cada estado con su color y cantidad, Sin estado); se pueden combinar varios.",
            "Mapas más suaves en Geo Clientes y en la ficha de cliente: el zoom se anima hacia el cursor, el trackpad del Mac mueve con dos dedos y hace zoom con pellizco o ⌘, la rueda del ratón en Windows acerca paso a paso sin saltos, y el mapa sigue un poco al soltarlo.",
        }),
        ("1.18.2", new[]
        {
            "Ficha de cliente: al escribir la dirección (o cambiar la comuna) se busca sola y el pin aparece en el mapa; si escribes latitud y longitud, el pin va ahí al instante.",
        }),
        ("1.18.1", new[]
        {
            "Ficha de cliente como en Gescom web: los datos a la izquierda y la ubicación con el mapa a la derecha, en una sola vista. Clic en el mapa o «Agregar pin» para ubicar, arrastra los pines y pincha uno para ponerle nombre, dejarlo como principal o quitarlo. Escribir coordenadas en «Dirección» mueve el pin.",
            "Se quitó «Ver en Geo Clientes» de la ficha: todo cliente con ubicación aparece solo en Geo Clientes.",
            "«Agregar otro giro» abre Actividad Económica sin perder lo escrito en la ficha.",
        }),
        ("1.18.0", new[]
        {
            "Clientes: un solo «Estado» comercial con su color (Cliente Activo, Interesado, Recuperado, Revisitar, No compra hace tiempo, No contactar más, Perdido), columna y filtro en el listado. Activo/Inactivo pasa a llamarse «Vigencia».",
            "Ubicación en la ficha del cliente (crear y editar): clic en el mapa o arrastrar el pin, «Buscar dirección» o pegar coordenadas; varias ubicaciones por cliente y «Ver en Geo Clientes». El alta rápida desde Ventas también permite fijar la ubicación.",
            "El mapa usa OpenStreetMap: el proveedor anterior empezó a mostrar la marca «API KEY REQUIRED».",
        }),
        ("1.17.0", new[]
        {
            "Importar Factura SII en Nueva Venta (como en Gescom web): elige el PDF de la factura emitida y se llenan solos el tipo FACTURA, el folio, el cliente (o se ofrece crearlo con sus datos) y el detalle; en «Smart Match» asocias cada línea a un producto y pasa al carro con la cantidad y el precio de la factura. Al guardar, el PDF queda guardado con la venta.",
            "El mismo importador está en Pedidos / Cotizaciones al editar una nota o cotización.",
            "Mientras la importación está activa la venta queda bloqueada para no descuadrarla; se libera al guardar, con Limpiar o quitando la factura importada.",
        }),
        ("1.16.0", new[]
        {
            "Los registros se abren en ventanas centradas (modales) en vez de paneles laterales: al pinchar una fila o el lápiz, la tabla queda a todo el ancho. Aplica a Productos, Clientes, Proveedores, Usuarios, Consulta de Ventas, Órdenes de Trabajo, Caja, Compras, Inventario, Traspasos, Producción, Costos de OT, Predictor y reportes con detalle. Esc cierra.",
            "Productos: el árbol de categorías se puede ocultar con el botón «Categorías» y las tablas de los maestros muestran todas sus columnas en pantallas HD.",
            "Consulta de Ventas: la DEUDA cuenta solo lo que está en DEBE.",
            "Los avisos de éxito o error se ven dentro de la ventana donde se trabaja.",
        }),
        ("1.15.1", new[]
        {
            "Clientes por cobrar usa el mismo criterio que Gescom web: solo documentos en estado DEBE con saldo. Una venta pagada que quedó con saldo sin limpiar ya no aparece como deuda, y las boletas en DEBE sin cliente sí aparecen (como «-»).",
            "Clientes por cobrar abre en el año en curso, como el web.",
            "Si un documento no tiene la factura guardada, el botón lo dice («Sin factura guardada») y el aviso se ve dentro del detalle.",
        }),
        ("1.15.0", new[]
        {
            "Factura de la venta guardada en el sistema: adjúntala (PDF, JPG o PNG) al crear la venta, desde Consulta Venta o desde Cobranza, y descárgala cuando la necesites. Si ya tenía una, se reemplaza.",
            "Cobranza muestra «PDF» junto al folio de los documentos que tienen su factura guardada.",
            "Nuevo Geo Clientes: mapa con tus clientes por categoría, filtros por nombre, comuna y zona, tarjeta con llamar, WhatsApp, correo y cómo llegar, territorios de venta, ruta de visitas, mapa de calor, búsqueda de negocios y direcciones, exportar y tareas o actividades desde el mapa.",
            "Las facturas en PDF que venían de Gescom web ahora se descargan completas.",
        }),
        ("1.14.0", new[]
        {
            "Maestros iguales a Gescom web: Productos, Clientes, Proveedores, Medios de Pago, Sucursales, Comunas, Recursos Humanos, Usuarios, Permisos, Parámetros, Orden de Trabajo e Impresión capturan ahora la misma información que el sistema web.",
            "Productos: ficha con Subcategoría y Unidad, Margen % que calcula el precio (y al revés), Precio Oferta, Venta Online, Modo Catálogo, Costo de transporte, Descripción y varias fotos; listado en árbol por categoría y subcategoría, mover productos a otra subcategoría y exportar etiquetas.",
            "Clientes: ficha completa (dirección o coordenadas, comuna, giro con autocompletar, contacto, WhatsApp, correo, notas, categoría con color, seguimiento) y pestañas Estados, Actividad, Historial de ventas y Pagos por cliente.",
            "Proveedores con dirección, ubicación, contacto y estado; pantallas nuevas de Medios de Pago, Sucursales y Comunas (con las comunas de Chile ya cargadas).",
            "Recursos Humanos con la ficha completa del trabajador, cargos y estados de postulación; Permisos por módulo y pantalla, como en el web; Parámetros con nombre de fantasía, sitio web, condiciones de pago, validez, datos de transferencia, pie de firma e información adicional.",
            "Configuración → Orden de Trabajo: párrafos legales que se imprimen en la OT. Configuración → Impresión: medio (térmica o carta) por cada documento.",
        }),
        ("1.13.0", new[]
        {
            "Nuevo módulo Producción (se activa en Configuración → Parámetros → Módulos opcionales): Recetas por producto elaborado con costo por unidad, Producción por cliente con los insumos que necesita, Órdenes de producción con estados PENDIENTE / TERMINADO / ANULADO e impresión térmica, y Prefactura que junta las órdenes del período en una sola factura.",
            "Al terminar una orden de producción entra lo producido y salen los insumos según la receta, aunque el stock quede negativo; anularla deja el stock exactamente como estaba.",
            "Programa habitual por cliente (diario, por días de la semana o puntual) y «Necesidad del día»: cuánto producir y qué insumos faltan, con «Generar orden del día» para todos los clientes de una vez.",
            "Módulos opcionales por empresa: Producción, Geo Clientes + CRM y Órdenes de Trabajo se encienden o apagan desde Parámetros; lo apagado no aparece en el menú.",
        }),
        ("1.12.0", new[]
        {
            "Cierre de Caja con la forma de Gescom web: resumen en dos columnas (ítem y cifra), movimientos del día con fecha de venta y de pago, Ingresos y Egresos Varios, cierre de turno con arqueo e impresión con firma.",
            "Historial de caja con filtros rápidos: Hoy, Semana, Mes y Rango (con Desde y Hasta), más los totales del rango por medio de pago, por día y por usuario.",
            "El menú lateral muestra un icono por cada opción, según su función.",
        }),
        ("1.11.0", new[]
        {
            "Menú Reportes completo, igual que en Gescom web: los 30 reportes con sus filtros, gráficos y tablas, en el mismo orden (Ventas Diarias, Mensuales y Anuales, Rankings de productos, proveedores, vendedores y días/horas, Ingresos por Medio de Pago, Margen, Cuentas por Cobrar, Clientes Inactivos, Productos sin Rotación, Predictor de Reposición, Factibilidad Comercial y más).",
            "Nueva Venta en vista miniaturas ahora es como Ventas rápidas: tarjetas con foto, precio y stock, filtro por categoría y el carrito al lado con Cobrar, vuelto y abonos.",
            "Auditoría Interna registra también las ventas creadas y los carritos vaciados desde Nueva Venta.",
        }),
        ("1.10.1", new[]
        {
            "Pedidos / Cotizaciones: si algo impide guardar o convertir (por ejemplo, la caja cerrada), el aviso aparece dentro de la ventana, y la caja se puede abrir ahí mismo.",
            "El logo de la empresa en PNG conserva su fondo transparente (ya no sale negro). Si ya lo habías subido, vuelve a elegirlo en Parámetros.",
            "Nuevos reportes calcados de Gescom web: Resumen General, Auditoría Interna, Alertas del Día, Ventas de Productos, Ventas por Proveedor, Evolución ventas de productos, Análisis de Costos, Proveedores por Pagar, Proyección de Cobros, Clientes en Caída, Compras Diarias, Mensuales y Anuales, Resultados y Comparativa Anual.",
        }),
        ("1.10.0", new[]
        {
            "Menú Ventas completo, igual que en Gescom web: Nueva Venta con la forma del web (boleta, factura, nota de venta y cotización, abonos con varios medios y vuelto), Consulta Venta, Pedidos / Cotizaciones, Predictor de Pedidos, Catálogo de Productos, Órdenes de Trabajo, Costos de OT y Rentabilidad Servicio Técnico.",
            "Predictor de Pedidos: te muestra qué clientes están por volver a comprar, quiénes están atrasados y qué ofrecerles.",
            "Catálogo de Productos: arma tu catálogo por subcategoría con fotos y precios, y lo imprime en PDF.",
            "Menú Compras completo: Facturas con importador de facturas XML de tus proveedores, abonos y anulación; Egresos Varios y Comparador de Precios para saber quién te vende más barato.",
            "Los informes de compras y el inicio suman también los Egresos Varios, como en la web.",
        }),
        ("1.9.0", new[]
        {
            "Menú Inventario completo, igual que en Gescom web: Inventario con Detalle de Kardex, Conteo de Inventario, Auditoría de Inventario, Conciliación de Compras, Movimientos de Inventario, Stock Bajo Mínimo, Traspaso y Productos Duplicados.",
            "Movimientos de Inventario sirve para transformar productos: en un mismo movimiento salen los insumos (huevos, harina, sal) y entran los elaborados (marraquetas, hallullas). Todo queda en el kardex con su N°.",
            "En Inventario puedes corregir nombre, stock y precio directo en la tabla, ver los movimientos de cada producto y exportar a Excel.",
            "Conteo y Auditoría: cuenta con el lector de códigos, revisa faltantes, sobrantes y mermas, aplica los saldos al stock y exporta el informe en PDF.",
            "Conciliación de Compras: asigna cada línea de las facturas de proveedores a su producto y el stock entra solo.",
        }),
        ("1.8.0", new[]
        {
            "Las pantallas se actualizan solas: una venta hecha en otra caja aparece en tu Consulta de ventas sin que tengas que salir y volver a entrar. Lo mismo con el inicio, el inventario, la cobranza y los informes.",
            "Lo que estás escribiendo no se toca: si tienes una venta a medio armar o una ficha abierta, la pantalla espera a que termines.",
        }),
        ("1.7.5", new[]
        {
            "Al recibir los datos de la empresa ya no se quedan documentos fuera: lo que llega y todavía no puede entrar queda esperando y se reintenta solo, hasta que entra todo.",
        }),
        ("1.7.4", new[]
        {
            "La primera subida de datos a la nube ahora aguanta catálogos con fotos y facturas escaneadas: los envíos se parten por peso y no se rechazan a medio camino.",
        }),
        ("1.7.3", new[]
        {
            "Al conectar un equipo, la pregunta de qué datos se quedan ahora muestra CUÁNTOS registros hay de cada lado, y avisa si la empresa tiene mucho menos que el equipo: así no se vacía un computador lleno para recibir cuatro datos.",
        }),
        ("1.7.2", new[]
        {
            "Al conectar un equipo, si escribes por error el código de licencia (el que activa Gescom) ahora te lo dice, en vez de un «código no encontrado» que no ayuda.",
        }),
        ("1.7.1", new[]
        {
            "Al conectar un equipo a tu empresa, ahora sube también lo que ya tenías antes de conectarlo: tus productos, tus clientes y tus ventas anteriores. Si ya lo habías conectado, en Configuración → Equipos está el botón «Subir toda la historia de este equipo».",
        }),
        ("1.7.0", new[]
        {
            "Si tienes más de un equipo, ahora pueden trabajar sobre los mismos datos: lo que vendes en la caja aparece en la oficina, y al revés. Se conecta en Configuración → Equipos con el código de tu empresa; pídenoslo y te lo entregamos.",
            "Cada equipo sigue funcionando igual sin internet: lo que hagas se guarda ahí y sube solo cuando vuelve la señal. La barra lateral muestra si está todo al día o cuántos cambios quedan por subir.",
        }),
        ("1.6.0", new[]
        {
            "La pantalla de inicio ahora muestra gráficos: cada cifra del día trae su curva de los últimos 14 días, y más abajo el panorama con las ventas del mes, las del año, las ventas contra las compras y los medios de pago.",
            "Diez informes nuevos: Comparativa Anual, Ingresos por Medio de Pago, Ranking de Productos, Ranking de Proveedores, Ranking por Vendedor, Margen por Producto, Cuentas por Cobrar por Antigüedad, Clientes Inactivos, Productos sin Rotación y Stock Bajo Mínimo.",
            "Cada informe viene con el gráfico que mejor lo explica: curvas para la evolución, barras para comparar períodos, torta y dona para ver de qué se compone un total, y barras horizontales para los rankings.",
        }),
        ("1.5.0", new[]
        {
            "Nueva sección Cobranza: revisa lo que te deben cliente por cliente, registra pagos y abonos, deja anotada cada gestión de cobro y descarga la factura del SII guardada.",
            "Nueva pantalla Pedidos / Cotizaciones: edita el documento y transfórmalo en boleta o factura sin volver a escribirlo, o cópialo para hacer una cotización nueva.",
            "La vista previa de una cotización se genera en PDF, lista para descargar o enviar por correo.",
            "Antes de anular una cotización o una nota de venta, Gescom te pide confirmar; y las que ya se transformaron en boleta o factura se pueden seguir viendo.",
            "El menú lateral quedó con la misma estructura de Gescom web, para que encuentres cada cosa donde ya la buscas.",
            "Unidades y subcategorías administrables, con el mismo esquema de Gescom.",
        }),
        ("1.3.0", new[]
        {
            "En Configuración → Datos ahora puedes usar «Comprobar actualizaciones» cuando quieras.",
            "Después de actualizar, Gescom te cuenta las novedades (como este aviso).",
            "Gescom ahora también está disponible para Mac.",
        }),
        ("1.2.0", new[]
        {
            "La versión instalada ahora se ve en la pantalla de inicio y en la barra lateral.",
        }),
        ("1.1.0", new[]
        {
            "Gescom avisa solo cuando hay una versión nueva y la instala con un clic.",
            "Nueva pestaña Ley 21.719 en Configuración: entrega o suprime los datos de una persona, genera el aviso de privacidad en Word y cifra tus respaldos con clave.",
            "La vista previa de impresión deja ajustar los márgenes arrastrándolos, como al imprimir en Chrome.",
        }),
    };

    /// <summary>Mensajes fijos que cierran o reemplazan la lista de novedades.</summary>
    public const string CierreEstabilidad =
        "Además, mejoras para aumentar la estabilidad y usabilidad del sistema.";

    /// <summary>
    /// AlAbrir returns this as the only line when Desde yields nothing for an update. The title
    /// then has no "Esto es lo nuevo" suffix. Like CierreEstabilidad, it is a public const, so any
    /// other assembly that reads it gets the value copied in when that assembly is compiled, not at
    /// run time.
    /// </summary>
    public const string SoloMejoras =
        "En esta versión se mejoró la estabilidad y la experiencia de uso.";

    /// <summary>
    /// Textos traducidos al sistema sin PC (teléfonos y tablets): quita las líneas que piden
    /// un computador, clic derecho, puntero o arrastrar, pasa "con un clic" y "haz clic en"
    /// a toques y omite las líneas que aún piden un clic.
    /// </summary>
    public static List<string> ParaTelefono(IEnumerable<string> lineas)
    {
        // A new list is built on each call, so the caller's sequence is never changed. Lines come
        // out in the same order they went in, minus the dropped ones. An empty input gives an
        // empty list. A null argument would throw as soon as the foreach below starts enumerating
        // it.
        var lista = new List<string>();
        // Each line is handled on its own: first it is rejected if it mentions a desktop-only
        // action, then its click phrases are rewritten, then it is checked again for any click
        // that is left. A line is either kept whole, possibly reworded, or dropped whole. It is
        // never split or merged with another line.
        foreach (var t in lineas)
        {
            // Any line matching this case-insensitive pattern is dropped outright. It is a plain
            // substring search, so "el mouse" also hits "del mouse". The prefix "\barrastr"
            // catches "arrastra", "arrastrando" and "arrastrándolos". "\btecla\b" needs the whole
            // word, so "teclado" and "teclea" pass. Example: the 1.64.43 line "Barra superior de
            // atajos: arrastra cualquier entrada…" is removed here. So is the 1.64.34 line that
            // leaves the SII PDF "solo en Descargas".
            if (Regex.IsMatch(t,
                    @"clic derecho|botón derecho|puntero|el mouse|el ratón|\bCtrl\s*\+|\btecla\b|\barrastr|\bDescargas\b",
                    RegexOptions.IgnoreCase))
                continue;
            // This replacement ignores case but always writes lowercase "con un toque", so a line
            // starting "Con un clic" would lose its capital. Example: the 1.1.0 line "…la instala
            // con un clic." becomes "…la instala con un toque." It then survives the final check
            // because no standalone "clic" is left in it.
            string s = Regex.Replace(t, @"\bcon un clic\b", "con un toque", RegexOptions.IgnoreCase);
            // These two replacements are case-sensitive and run separately so that the imperative
            // keeps its capital: "Haz clic en" becomes "Toca" and "haz clic en" becomes "toca".
            // Any other casing, such as "HAZ CLIC EN", is left alone. Such a line then still
            // contains "clic" and is dropped by the check below.
            s = Regex.Replace(s, @"\bHaz clic en\b", "Toca");
            // This must run before the final check. Otherwise a line whose only click phrase can
            // be turned into a tap would be thrown away instead of kept in its reworded form.
            s = Regex.Replace(s, @"\bhaz clic en\b", "toca");
            // la línea que aún pide un clic no se puede pasar a toques y se omite
            if (!Regex.IsMatch(s, @"\bclic\b", RegexOptions.IgnoreCase)) lista.Add(s);
        }
        // The result holds only the reworded lines that passed both checks. Example: the 1.64.24
        // line with "el doble clic también abre la factura" has no replaceable phrase, so it still
        // contains "clic" and is not in the result. The 1.64.54 line ending "con un clic" is in
        // the result, ending "con un toque".
        return lista;
    }

    /// <summary>
    /// ¿Hay algo nuevo que avisar al abrir Gescom? null = no (primera vez de este
    /// versión del sistema o nada distinto). La versión avisada se guarda igual
    /// aunque no se muestre nada, como en el Mac.
    /// </summary>
    public static (string Titulo, List<string> Lineas)? AlAbrir()
    {
        // The whole decision runs inside a try whose catch returns null. Any exception from
        // preferences, version lookup, version comparison or the history walk therefore means
        // "show nothing" instead of failing app startup. The catch has no filter, so it also
        // swallows every exception type.
        try
        {
            // The running version comes from Licencia.VersionApp. Desde reads it again on its own
            // for every history entry, rather than receiving this value, so both places depend on
            // that call returning the same string within one opening.
            string actual = Licencia.VersionApp();
            // The last version this machine was told about is read from the
            // "novedades_version_vista" key, which holds per-machine preferences according to the
            // class summary. The value is compared below by exact string equality and by length,
            // before any version comparison is made.
            string vista = Prefs.GetTexto("novedades_version_vista", "");
            // Same string as stored means this version was already handled, so the method returns
            // early without writing anything. Reopening the same build repeatedly costs one
            // preference read and no writes. The comparison is ordinal string equality, so two
            // spellings of one version would not be equal here and would go on to the checks
            // below.
            if (vista == actual) return null;
            Prefs.SetTexto("novedades_version_vista", actual);
            // A zero-length stored value marks the first opening recorded on this machine. No
            // notice is shown, because the version has just been stored. The next update then
            // lists changes starting after this version, not the whole history.
            if (vista.Length == 0) return null;               // primera vez en este equipo
            // Notes are only gathered when Actualizador.EsMasNueva(vista, actual) returns true.
            // Otherwise the method returns null, yet the key has already been moved to actual. A
            // later update is therefore measured from this build, not from the one stored before
            // it.
            if (!Actualizador.EsMasNueva(vista, actual)) return null; // versión de pruebas/repetida

            // Desde does the filtering against the history table and, on phones, the tap
            // rewording. The list it returns is newly built on each call, so AlAbrir can append to
            // it below without touching shared state.
            var lineas = Desde(vista);
            // An empty list means no history entry falls in the window, or on a phone every line
            // in it was filtered out. Example, assuming EsMasNueva(a, b) means b is later than a:
            // going from 1.64.60 to 1.64.66 finds no entry, because the table jumps from 1.64.59
            // to 1.64.67. The notice is then only the title plus SoloMejoras.
            if (lineas.Count == 0)
                return ($"Gescom se actualizó a la versión {actual}.",
                        new List<string> { SoloMejoras });
            // The closing line is added after Desde has already done any phone filtering, so it
            // always ends a non-empty notice and is never dropped. Example, under the same reading
            // of EsMasNueva: going from 1.64.75 to 1.64.77 on a computer gives the single 1.64.77
            // line, then the three 1.64.76 lines, then this line, five lines in all.
            lineas.Add(CierreEstabilidad);
            return ($"Gescom se actualizó a la versión {actual}. Esto es lo nuevo:", lineas);
        }
        catch { return null; }
    }

    /// <summary>
    /// Líneas de las versiones más nuevas que <paramref name="versionVista"/> y hasta la
    /// instalada (sin avanzar la vista). Usa el mismo historial de <see cref="Historial"/>.
    /// </summary>
    public static List<string> Desde(string versionVista)
    {
        // A new list for each call. AlAbrir appends to it, and other callers may keep it, without
        // touching anything else. Passing a versionVista that Actualizador.EsMasNueva treats as
        // newer than every entry gives an empty list, or on a phone an empty result from
        // ParaTelefono.
        var lineas = new List<string>();
        // Entries are visited in array order and the tuple is deconstructed into its version and
        // its lines. Output order therefore follows the table, newest entry first. The filters
        // below do not rely on that order, since each entry is tested on its own against both
        // bounds.
        foreach (var (version, fila) in Historial)
        {
            // An entry is taken only when Actualizador.EsMasNueva(versionVista, version) is true.
            // If that means version is later than versionVista, the bound is exclusive: the entry
            // for the stored version is not repeated. Example: with versionVista "1.64.75", the
            // 1.64.75 entry is skipped and 1.64.76 passes this test.
            if (!Actualizador.EsMasNueva(versionVista, version)) continue; // esa versión ya se vio
            // The upper bound uses the running build, read again through Licencia.VersionApp for
            // each entry. An entry that EsMasNueva ranks above the running version is left out, so
            // a build never announces lines from table entries after its own. The entry equal to
            // the running version is kept, assuming equal versions do not count as newer.
            if (Actualizador.EsMasNueva(Licencia.VersionApp(), version)) continue; // es de pruebas
            // Each entry's lines are appended whole and in their table order, and the entries are
            // simply joined one after another. The result carries no version headings or
            // separators, so a caller cannot tell from the list alone where one version's lines
            // end and the next begin.
            lineas.AddRange(fila);
        }
        // Sin el PC: se quitan las líneas que piden algo que los toques no pueden hacer
        // y se pasan a lenguaje de toque.
        return Plataforma.EsTelefono ? ParaTelefono(lineas) : lineas;
    }
}
