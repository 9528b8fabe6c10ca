namespace PrivoRix.Controls.Texto;

/// <summary>Alineación de un Bloque.</summary>
public enum Alineacion
{
    Izquierda,
    Centro,
    Derecha,
    Justificado,
}
