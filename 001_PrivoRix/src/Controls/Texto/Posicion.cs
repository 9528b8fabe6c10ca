using System;

namespace PrivoRix.Controls.Texto;

/// <summary>
/// Posición en el documento: bloque y desplazamiento dentro de él.
///
/// Con (bloque, desplazamiento), insertar en un bloque no altera la
/// posición de ningún bloque anterior, que es lo que ocurre casi siempre
/// al escribir.
/// </summary>
public readonly record struct Posicion(int Bloque, int Desplazamiento) : IComparable<Posicion>
{
    public int CompareTo(Posicion otra)
    {
        // Block index is compared first, so any offset in an earlier block sorts before every
        // offset in a later one.
        int comp = Bloque.CompareTo(otra.Bloque);
        // Within one block the offset decides: (2,5) is less than (2,7) and greater than (1,99).
        return comp != 0 ? comp : Desplazamiento.CompareTo(otra.Desplazamiento);
    }

    public static bool operator <(Posicion a, Posicion b) => a.CompareTo(b) < 0;
    public static bool operator >(Posicion a, Posicion b) => a.CompareTo(b) > 0;
    public static bool operator <=(Posicion a, Posicion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Posicion a, Posicion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"({Bloque},{Desplazamiento})";
}
