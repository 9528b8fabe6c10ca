using System;
using System.Collections.Generic;

namespace PrivoRix.Controls.Texto;

/// <summary>
/// Un párrafo o elemento de un documento: una lista de trozos.
///
/// El texto de un bloque nunca contiene un salto de línea. Si se quiere
/// uno, se crea un bloque nuevo. Así los bloques son unidades completas
/// de edición, de fila y de alineación.
///
/// Una tabla se modela como una secuencia de bloques de tipo Celda (ver
/// TipoBloque). Así, todo lo que sabe manejar un bloque sabe manejar
/// también una tabla.
/// </summary>
public sealed class Bloque
{
    private int _sangria;

    public Bloque() { }

    public TipoBloque Tipo { get; set; }

    public Alineacion Alineacion { get; set; }

    /// <summary>
    /// Sangría de lista en niveles (0..6). Solo la usan los bloques de
    /// lista, pero el campo vive en el bloque y no en la lista para que
    /// cada ítem pueda tener la suya.
    /// </summary>
    public int Sangria
    {
        get => _sangria;
        // Out-of-range levels are clamped, not rejected: setting 9 stores 6, setting -1 stores 0.
        set => _sangria = Math.Clamp(value, 0, 6);
    }

    /// <summary>Tabla a la que pertenece, cuando es una celda.</summary>
    public string? Tabla { get; set; }

    public int Fila { get; set; }
    public int Columna { get; set; }

    /// <summary>Si es la fila de encabezado de su tabla.</summary>
    public bool Encabezado { get; set; }

    /// <summary>
    /// A Celda with no table name does not count as a cell.
    /// </summary>
    public bool EsCelda => Tipo == TipoBloque.Celda && !string.IsNullOrEmpty(Tabla);

    public bool EsLista
        => Tipo is TipoBloque.Vineta or TipoBloque.Numero;

    // ------------------------------------------------------------------
    // Texto
    // ------------------------------------------------------------------

    public List<Trozo> Trozos { get; } = new();

    /// <summary>Texto del bloque, sin formato.</summary>
    public string Texto
    {
        get
        {
            // With one piece its string is returned directly; with none, the loop yields an empty
            // string.
            if (Trozos.Count == 1) return Trozos[0].Texto; // caso común, sin copiar
            var sb = new System.Text.StringBuilder();
            foreach (var trozo in Trozos) sb.Append(trozo.Texto);
            return sb.ToString();
        }
    }

    /// <summary>Largo en caracteres.</summary>
    public int Largo
    {
        get
        {
            int total = 0;
            foreach (var trozo in Trozos) total += trozo.Texto.Length;
            return total;
        }
    }

    public bool Vacio => Largo == 0;

    public static Bloque De(string texto, Formato formato = default, TipoBloque tipo = TipoBloque.Parrafo)
    {
        var bloque = new Bloque { Tipo = tipo };
        // An empty text leaves the block with no pieces rather than one empty piece.
        if (!string.IsNullOrEmpty(texto)) bloque.Trozos.Add(new Trozo(texto, formato));
        return bloque;
    }

    public Bloque Clonar()
    {
        var copia = MismaForma();
        foreach (var trozo in Trozos) copia.Trozos.Add(trozo.Clonar());
        return copia;
    }

    /// <summary>Un bloque vacío con la misma forma (alineación, sangría, celda).</summary>
    public Bloque MismaForma() => new()
    {
        Tipo = Tipo,
        Alineacion = Alineacion,
        Sangria = Sangria,
        Tabla = Tabla,
        Fila = Fila,
        Columna = Columna,
        Encabezado = Encabezado,
    };

    /// <summary>
    /// Vuelve a dejar el bloque con los trozos mínimos: sin trozos vacíos y
    /// con los contiguos del mismo formato fundidos.
    /// </summary>
    public void Normalizar()
    {
        // Empty pieces are dropped first, so the merge pass compares pieces that really touch in
        // the text.
        for (int i = Trozos.Count - 1; i >= 0; i--)
            if (Trozos[i].Texto.Length == 0) Trozos.RemoveAt(i);

        // Walking backwards lets RemoveAt run without skipping the next index; a run of three
        // equal pieces folds right to left into the first.
        for (int i = Trozos.Count - 1; i > 0; i--)
        {
            if (Trozos[i].Formato == Trozos[i - 1].Formato)
            {
                Trozos[i - 1].Texto += Trozos[i].Texto;
                Trozos.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Divide el bloque en dos en el desplazamiento indicado y devuelve el
    /// índice del trozo donde empieza la segunda parte.
    /// </summary>
    public int Cortar(int desplazamiento)
    {
        // The offset is clamped to 0..Largo, so cutting past the end returns Trozos.Count and adds
        // nothing.
        int resto = Math.Clamp(desplazamiento, 0, Largo);
        int recorrido = 0;

        for (int i = 0; i < Trozos.Count; i++)
        {
            int largo = Trozos[i].Texto.Length;
            // On an exact boundary nothing is split; the returned piece already starts there.
            if (resto == recorrido)
                return i;

            if (resto < recorrido + largo)
            {
                // Example: pieces "abc","def" and offset 4 give corte 1, leaving "abc","d","ef"
                // and returning 2.
                int corte = resto - recorrido;
                var cola = Trozos[i].Clonar();
                cola.Texto = Trozos[i].Texto[corte..];
                Trozos[i].Texto = Trozos[i].Texto[..corte];
                Trozos.Insert(i + 1, cola);
                return i + 1;
            }
            recorrido += largo;
        }
        return Trozos.Count;
    }

    /// <summary>Texto contenido entre dos desplazamientos del bloque.</summary>
    public string TextoEntre(int desde, int hasta)
    {
        string texto = Texto;
        int inicio = Math.Clamp(desde, 0, texto.Length);
        // The end is clamped to at least the start, so reversed bounds give an empty string
        // instead of throwing.
        int fin = Math.Clamp(hasta, inicio, texto.Length);
        return texto[inicio..fin];
    }

    /// <summary>
    /// Formato del trozo donde cae el desplazamiento. En un límite entre dos
    /// trozos manda el de la izquierda.
    /// </summary>
    public Formato FormatoEn(int desplazamiento)
    {
        // A block with no pieces reports the default format.
        if (Trozos.Count == 0) return new Formato();

        int resto = Math.Clamp(desplazamiento, 0, Largo);
        int recorrido = 0;
        foreach (var trozo in Trozos)
        {
            int largo = trozo.Texto.Length;
            // The test is strictly greater than the start, so offset 3 in "abc","def" returns the
            // format of "abc".
            if (resto > recorrido && resto <= recorrido + largo)
                return trozo.Formato;
            recorrido += largo;
        }
        // Only offset 0 gets here, and it takes the first piece's format.
        return Trozos[0].Formato;
    }

    /// <summary>Los trozos que cubre el intervalo, en orden.</summary>
    public IEnumerable<Trozo> TrozosEntre(int desde, int hasta)
    {
        int inicio = Math.Clamp(desde, 0, Largo);
        int fin = Math.Clamp(hasta, inicio, Largo);

        // An empty interval still yields the first piece, so callers reading a format at a
        // collapsed selection get one.
        if (inicio == fin)
        {
            if (Trozos.Count > 0) yield return Trozos[0];
            yield break;
        }

        int recorrido = 0;
        foreach (var trozo in Trozos)
        {
            int largo = trozo.Texto.Length;
            // A piece counts if it overlaps the half-open interval at all; one that only touches
            // an end is left out.
            if (recorrido < fin && recorrido + largo > inicio)
                yield return trozo;
            recorrido += largo;
        }
    }

    public override string ToString() => $"{Tipo}: {Texto}";
}
