namespace PrivoRix.Controls;

/// <summary>Un paso del flujo (caja de proceso): nombre, color, centro, tiempo de pieza,
/// la lista de tareas y la de controles; <c>Externo</c> para pasos que ocurren fuera del taller.</summary>
public sealed record PasoFlujo(string Nombre, string Color, string Centro, string Tiempo,
    System.Collections.Generic.IReadOnlyList<string> Tareas,
    System.Collections.Generic.IReadOnlyList<string> Controles,
    bool Externo = false);

/// <summary>Datos del diagrama de flujo de proceso: título, inicio, fin, pasos y materiales.</summary>
public sealed record FlujoDatos(string Titulo, string Inicio, string Fin,
    System.Collections.Generic.IReadOnlyList<PasoFlujo> Pasos,
    string Materiales = "");
