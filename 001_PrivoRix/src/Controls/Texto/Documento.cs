using System.Globalization;
using System.Text;

namespace PrivoRix.Controls.Texto;

/// <summary>El documento de texto que se edita en la pestaña: una lista de bloques.</summary>
public sealed class Documento
{
    public List<Bloque> Bloques { get; } = new();

    /// <summary>Siempre queda al menos un bloque: el documento vacío tiene uno, sin texto.</summary>
    public Documento() { Bloques.Add(new Bloque()); }

    /// <summary>Documento sin el bloque inicial: para los que se construyen enteros a partir de una lista.</summary>
    private Documento(bool vacio)
    {
        if (!vacio)
            Bloques.Add(new Bloque());
    }

    /// <summary>Documento vacío: un bloque único, sin texto ni atributos.</summary>
    public static Documento Vacio() => new();

    /// <summary>Documento construido a partir de una lista de bloques. Si va vacía, lleva uno sin texto.</summary>
    public static Documento De(IEnumerable<Bloque> bloques)
    {
        // Starts with no block, so the list holds exactly the given blocks. A placeholder is added
        // only when the list is empty.
        var doc = new Documento(vacio: true);
        doc.Bloques.AddRange(bloques);
        if (doc.Bloques.Count == 0)
            doc.Bloques.Add(new Bloque());
        return doc;
    }

    /// <summary>Copia con los mismos bloques y atributos, pero independiente: para deshacer.</summary>
    public Documento Clonar()
    {
        var copia = new Documento(vacio: true);
        foreach (var b in Bloques)
            copia.Bloques.Add(b.Clonar());
        if (copia.Bloques.Count == 0)
            copia.Bloques.Add(new Bloque());
        return copia;
    }

    /// <summary>Principio del documento.</summary>
    public Posicion Inicio => new(0, 0);

    /// <summary>Fin del documento: el del último bloque.</summary>
    public Posicion Fin
    {
        get
        {
            var i = Bloques.Count - 1;
            return new Posicion(i, Bloques[^1].Largo);
        }
    }

    /// <summary>Si el documento está vacío: un único bloque sin texto.</summary>
    public bool EstaVacio => Bloques.Count == 1 && Bloques[0].Vacio;

    /// <summary>
    /// Texto del documento, con <c>\n</c> al fin de cada bloque menos el último.
    /// </summary>
    public string Texto => string.Join("\n", Bloques.Select(b => b.Texto));

    /// <summary>La posición acotada a un bloque y un desplazamiento que existan.</summary>
    public Posicion Acotar(Posicion p)
    {
        var b = Math.Clamp(p.Bloque, 0, Bloques.Count - 1);
        return new Posicion(b, Math.Clamp(p.Desplazamiento, 0, Bloques[b].Largo));
    }

    /// <summary>Ordena dos posiciones: la primera debe ser la anterior.</summary>
    public static (Posicion, Posicion) Ordenar(Posicion a, Posicion b) =>
        a <= b ? (a, b) : (b, a);

    /// <summary>Texto comprendido entre dos posiciones; <c>\n</c> entre bloques.</summary>
    public string TextoEntre(Posicion a, Posicion b)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        if (inicio == fin) return "";
        if (inicio.Bloque == fin.Bloque)
            return Bloques[inicio.Bloque].TextoEntre(inicio.Desplazamiento, fin.Desplazamiento);

        var sb = new StringBuilder();
        sb.Append(Bloques[inicio.Bloque].TextoEntre(inicio.Desplazamiento, Bloques[inicio.Bloque].Largo));
        for (var i = inicio.Bloque + 1; i < fin.Bloque; i++)
            sb.Append('\n').Append(Bloques[i].Texto);
        sb.Append('\n').Append(Bloques[fin.Bloque].TextoEntre(0, fin.Desplazamiento));
        return sb.ToString();
    }

    /// <summary>Atributos de la letra que hay en una posición (o la del final del texto).</summary>
    public Formato FormatoEn(Posicion p)
    {
        var pos = Acotar(p);
        return Bloques[pos.Bloque].FormatoEn(pos.Desplazamiento);
    }

    // --- Modificar ---

    /// <summary>
    /// Escribe <paramref name="texto"/> en una posición, con el formato indicado.
    /// <para>El texto puede traer <c>\n</c>: eso parte bloques, como un Enter.</para>
    /// </summary>
    public Posicion Insertar(Posicion p, string texto, Formato formato = default)
    {
        if (string.IsNullOrEmpty(texto))
            return Acotar(p);

        var pos = Acotar(p);
        // El portapapeles y el teclado traen el final de línea como les da la gana.
        var partes = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < partes.Length; i++)
        {
            // Every part after the first begins a new block, as an Enter does. A trailing "\n"
            // leaves an empty last part: the block is still split, but no text is written into it.
            if (i > 0)
                pos = Partir(pos);
            if (partes[i].Length > 0)
                pos = InsertarLlano(pos, partes[i], formato);
        }
        return pos;
    }

    /// <summary>Escribe en la misma posición: el carácter que hay encima se desplaza hacia la derecha.</summary>
    private Posicion InsertarLlano(Posicion p, string texto, Formato formato)
    {
        var bloque = Bloques[p.Bloque];
        // The piece at the offset is cut first, so the new piece can go into the list at the
        // returned index without splitting a character run.
        var i = bloque.Cortar(p.Desplazamiento);
        bloque.Trozos.Insert(i, new Trozo(texto, formato));
        bloque.Normalizar();
        return new Posicion(p.Bloque, p.Desplazamiento + texto.Length);
    }

    /// <summary>
    /// Borra lo que hay entre dos posiciones y devuelve dónde queda el cursor.
    /// <para>Si las posiciones están en bloques distintos los une: se queda el primero, con lo
    /// que sobra del último detrás, y desaparece el resto.</para>
    /// </summary>
    public Posicion Borrar(Posicion a, Posicion b)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        if (inicio == fin)
            return inicio;

        var bloque = Bloques[inicio.Bloque];
        if (inicio.Bloque == fin.Bloque)
        {
            var i = bloque.Cortar(inicio.Desplazamiento);
            // This is cut after the start, because cutting the start may add a piece. Computing j
            // afterwards keeps both indices valid for the same list.
            var j = bloque.Cortar(fin.Desplazamiento);
            bloque.Trozos.RemoveRange(i, j - i);
            bloque.Normalizar();
            return inicio;
        }

        var ultimo = Bloques[fin.Bloque];

        // Lo que queda del bloque de inicio, seguido de lo que queda del bloque del fin.
        var cortado = bloque.Cortar(inicio.Desplazamiento);
        // Drops everything after the cursor in the first block. The tail of the last block is
        // appended next.
        bloque.Trozos.RemoveRange(cortado, bloque.Trozos.Count - cortado);

        // These pieces keep their own formats. The last block's block-level attributes are lost
        // when it is removed below.
        var resto = ultimo.Cortar(fin.Desplazamiento);
        for (var i = resto; i < ultimo.Trozos.Count; i++)
            bloque.Trozos.Add(ultimo.Trozos[i]);

        // Removes every block from inicio+1 through fin inclusive. For example, with inicio 2 and
        // fin 5, blocks 3, 4 and 5 go (count 3). The last block's tail is already copied into the
        // first.
        Bloques.RemoveRange(inicio.Bloque + 1, fin.Bloque - inicio.Bloque);

        // Normalising comes after the append so that pieces from the two blocks sit in one list.
        bloque.Normalizar();
        return inicio;
    }

    /// <summary>
    /// Parte un bloque en dos: Enter. Lo de antes del cursor se queda, y a continuación
    /// aparece un bloque nuevo con lo de después y la misma forma que el de partida.
    /// </summary>
    public Posicion Partir(Posicion p)
    {
        var pos = Acotar(p);
        var bloque = Bloques[pos.Bloque];
        var corte = bloque.Cortar(pos.Desplazamiento);

        // The new block copies the form of the original and starts with no pieces; the tail pieces
        // are moved into it next.
        var nuevo = bloque.MismaForma();
        // The pieces are copied before RemoveRange, because after it the tail no longer exists in
        // the original block.
        for (var i = corte; i < bloque.Trozos.Count; i++)
            nuevo.Trozos.Add(bloque.Trozos[i]);
        bloque.Trozos.RemoveRange(corte, bloque.Trozos.Count - corte);

        bloque.Normalizar();
        nuevo.Normalizar();
        Bloques.Insert(pos.Bloque + 1, nuevo);
        // The cursor goes to the start of the new block, which is right after the split point.
        return new Posicion(pos.Bloque + 1, 0);
    }

    /// <summary>
    /// Junta un bloque con el <b>anterior</b>: lo que le seguía se añade a su final, con los
    /// atributos que traía cada uno, y el cursor queda donde estaba el fin viejo.
    /// <para>El destino se queda con sus propios atributos de bloque; el que entra es el que
    /// desaparece. El bloque 0 no tiene con qué.</para>
    /// </summary>
    public Posicion UnirConAnterior(int indiceBloque)
    {
        // An out-of-range index is clamped. Both 0 and anything below it mean the first block,
        // which has nothing to join with.
        var i = Math.Clamp(indiceBloque, 0, Bloques.Count - 1);
        if (i == 0)
            return new Posicion(0, 0);

        var destino = Bloques[i - 1];
        var origen = Bloques[i];
        // The length is read before appending, so it marks the old end where the cursor lands.
        var fin = destino.Largo;
        foreach (var trozo in origen.Trozos)
            destino.Trozos.Add(trozo);

        destino.Normalizar();
        // The origin block is removed by index only after its pieces are copied into the
        // destination.
        Bloques.RemoveAt(i);
        return new Posicion(i - 1, fin);
    }

    // --- Atributos de letra sobre un rango ---

    /// <summary>
    /// Todos los trozos del rango cumplen <paramref name="condicion"/>. Sin trozos ⇒ <c>false</c>;
    /// sin rango, se mira el formato de la posición.
    /// </summary>
    public bool TodoCumple(Posicion a, Posicion b, Func<Formato, bool> condicion)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        if (inicio == fin)
            return condicion(FormatoEn(inicio));

        var alguno = false;
        for (var i = inicio.Bloque; i <= fin.Bloque; i++)
        {
            var desde = i == inicio.Bloque ? inicio.Desplazamiento : 0;
            var hasta = i == fin.Bloque ? fin.Desplazamiento : Bloques[i].Largo;
            // Skips blocks with nothing in range, such as a range that ends at offset 0 of its
            // last block.
            if (desde >= hasta)
                continue;
            foreach (var trozo in Bloques[i].TrozosEntre(desde, hasta))
            {
                alguno = true;
                if (!condicion(trozo.Formato))
                    return false;
            }
        }
        // If every block in the range contributed no pieces, the answer is false, not a vacuous
        // true.
        return alguno;
    }

    /// <summary>Aplica <paramref name="cambio"/> a la letra de todo el rango, cortando los trozos si hace falta.</summary>
    public void AplicarFormato(Posicion a, Posicion b, Func<Formato, Formato> cambio)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        if (inicio == fin)
            return;

        for (var i = inicio.Bloque; i <= fin.Bloque; i++)
        {
            var bloque = Bloques[i];
            var desde = i == inicio.Bloque ? inicio.Desplazamiento : 0;
            var hasta = i == fin.Bloque ? fin.Desplazamiento : bloque.Largo;
            if (desde >= hasta)
                continue;

            // Both ends are cut, start first, so the pieces between p and q cover exactly the
            // range.
            var p = bloque.Cortar(desde);
            var q = bloque.Cortar(hasta);
            for (var j = p; j < q; j++)
                bloque.Trozos[j].Formato = cambio(bloque.Trozos[j].Formato);
            // Normalising lets pieces that now share a format join again.
            bloque.Normalizar();
        }
    }

    /// <summary>Quita todos los atributos de letra de un rango. No toca el tipo de los bloques.</summary>
    public void LimpiarFormato(Posicion a, Posicion b)
    {
        AplicarFormato(a, b, _ => Formato.Normal);
    }

    // --- Tipo y alineación de bloque sobre un rango ---

    /// <summary>Pone a todos los bloques del rango el tipo indicado. El cuadro no se toca.</summary>
    public void CambiarTipo(Posicion a, Posicion b, TipoBloque tipo)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        for (var i = inicio.Bloque; i <= fin.Bloque; i++)
        {
            // Table cells keep their cell type, so a range crossing a table only retypes the
            // normal blocks.
            if (Bloques[i].EsCelda)
                continue;
            Bloques[i].Tipo = tipo;
            // Only list types keep indentation. Any other type resets it to 0.
            if (tipo is not (TipoBloque.Vineta or TipoBloque.Numero))
                Bloques[i].Sangria = 0;
        }
    }

    /// <summary>Pone la alineación a todos los bloques del rango, celdas incluidas: una celda se alinea por su cuenta.</summary>
    public void CambiarAlineacion(Posicion a, Posicion b, Alineacion alineacion)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        for (var i = inicio.Bloque; i <= fin.Bloque; i++)
            Bloques[i].Alineacion = alineacion;
    }

    /// <summary>Baja o sube la indentación de todos los bloques del rango.</summary>
    public void CambiarSangria(Posicion a, Posicion b, int delta)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        for (var i = inicio.Bloque; i <= fin.Bloque; i++)
            Bloques[i].Sangria += delta;
    }

    /// <summary>El tipo común del rango, o <c>null</c> si mezcla varios: el desplegable queda vacío.</summary>
    public TipoBloque? TipoDe(Posicion a, Posicion b)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        var primero = Bloques[inicio.Bloque].Tipo;
        for (var i = inicio.Bloque + 1; i <= fin.Bloque; i++)
            if (Bloques[i].Tipo != primero)
                return null;
        return primero;
    }

    /// <summary>La alineación común del rango, o <c>null</c> si mezcla varias.</summary>
    public Alineacion? AlineacionDe(Posicion a, Posicion b)
    {
        var (inicio, fin) = Ordenar(Acotar(a), Acotar(b));
        var primero = Bloques[inicio.Bloque].Alineacion;
        for (var i = inicio.Bloque + 1; i <= fin.Bloque; i++)
            if (Bloques[i].Alineacion != primero)
                return null;
        return primero;
    }

    // --- Tablas ---

    public string NuevaTabla()
    {
        var mayor = 0;
        foreach (var b in Bloques)
        {
            // Only names of the form "t" followed by a number count. Other table names are ignored
            // when choosing the next number.
            if (!b.EsCelda || b.Tabla.Length <= 1 || b.Tabla[0] != 't')
                continue;
            if (int.TryParse(b.Tabla[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                mayor = Math.Max(mayor, n);
        }
        // One past the highest number found. For example, with t1 and t3 present this returns
        // "t4"; with no tables it returns "t1".
        return "t" + (mayor + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Tabla a la que pertenece el bloque de una posición, o <c>""</c> si no es celda.</summary>
    public string TablaEn(Posicion p) => Bloques[Acotar(p).Bloque].Tabla;

    /// <summary>Índices de los bloques de una tabla, en el orden del documento.</summary>
    public List<int> IndicesDe(string tabla)
    {
        var indices = new List<int>();
        for (var i = 0; i < Bloques.Count; i++)
            if (Bloques[i].EsCelda && Bloques[i].Tabla == tabla)
                indices.Add(i);
        return indices;
    }

    /// <summary>Filas y columnas de la tabla: la medida de la celda mayor.</summary>
    public (int Filas, int Columnas) MedidaDe(string tabla)
    {
        var filas = 0;
        var columnas = 0;
        foreach (var i in IndicesDe(tabla))
        {
            filas = Math.Max(filas, Bloques[i].Fila + 1);
            columnas = Math.Max(columnas, Bloques[i].Columna + 1);
        }
        return (filas, columnas);
    }

    /// <summary>
    /// Inserta una tabla <b>nueva</b> de <paramref name="filas"/>×<paramref name="columnas"/>.
    /// <para>La fila 0 es el encabezado. Un bloque vacío en el que está el cursor deja su sitio
    /// a la tabla.</para>
    /// </summary>
    public Posicion InsertarTabla(Posicion p, int filas, int columnas)
    {
        // Sizes are forced into 1–30 rows and 1–12 columns, so zero or negative input still gives
        // a one-cell table.
        filas = Math.Clamp(filas, 1, 30);
        columnas = Math.Clamp(columnas, 1, 12);

        var pos = Acotar(p);
        var bloque = Bloques[pos.Bloque];
        var donde = pos.Bloque;

        // Si el cursor está en una celda, el cuadro se pone después de toda su tabla, no dentro.
        if (bloque.EsCelda)
        {
            var indices = IndicesDe(bloque.Tabla);
            // The index of the table's last cell, in document order. The new table goes right
            // after it.
            donde = indices[^1];
        }

        // An empty normal block under the cursor is replaced by the table instead of being left
        // above it.
        var partiendoBloqueVacio = !bloque.EsCelda && bloque.Vacio && Bloques.Count > 0;
        var tabla = NuevaTabla();

        var celdas = new List<Bloque>();
        for (var fila = 0; fila < filas; fila++)
        {
            for (var col = 0; col < columnas; col++)
            {
                celdas.Add(new Bloque
                {
                    Tipo = TipoBloque.Celda,
                    Tabla = tabla,
                    Fila = fila,
                    Columna = col,
                    Encabezado = fila == 0,
                });
            }
        }

        // When the empty block is replaced, the cells take its index. Otherwise they go just after
        // it. For example, cursor in empty block 4 puts the cells at 4; cursor in a non-empty
        // block 4 puts them at 5.
        var insertarEn = partiendoBloqueVacio ? donde : donde + 1;
        if (partiendoBloqueVacio)
            Bloques.RemoveAt(donde);

        Bloques.InsertRange(insertarEn, celdas);

        // Un bloque normal detrás para seguir escribiendo, si no ya hay uno.
        var siguiente = insertarEn + celdas.Count;
        // A normal block is added after the table if the table would end the document or be
        // followed directly by another table's cell.
        if (siguiente >= Bloques.Count || Bloques[siguiente].EsCelda)
            Bloques.Insert(siguiente, new Bloque());

        // The cursor goes to the first cell, which is the top-left header.
        return new Posicion(insertarEn, 0);
    }

    /// <summary>Vuelve a numerar filas y columnas de una tabla quitando huecos, sin cambiar las celdas.</summary>
    private void Renumerar(string tabla)
    {
        var indices = IndicesDe(tabla);
        if (indices.Count == 0)
            return;

        // Maps the row numbers still in use onto 0, 1, 2…. For example, rows 0, 2 and 3 become 0,
        // 1 and 2. Columns are handled the same way.
        var filas = indices.Select(i => Bloques[i].Fila).Distinct().OrderBy(x => x).ToList();
        var columnas = indices.Select(i => Bloques[i].Columna).Distinct().OrderBy(x => x).ToList();
        foreach (var i in indices)
        {
            Bloques[i].Fila = filas.IndexOf(Bloques[i].Fila);
            Bloques[i].Columna = columnas.IndexOf(Bloques[i].Columna);
            // A cell stays a header only if it was one and is now in row 0. A row moved up into
            // row 0 does not gain the header mark.
            Bloques[i].Encabezado = Bloques[i].Fila == 0 && Bloques[i].Encabezado;
        }
    }

    /// <summary>
    /// Añade una fila a la tabla: justo después de <paramref name="despuesDe"/>, o al final con
    /// <c>-1</c>, con tantas celdas como columnas tiene la tabla.
    /// </summary>
    public void AgregarFila(string tabla, int despuesDe)
    {
        var (filas, columnas) = MedidaDe(tabla);
        if (filas == 0)
            return;

        // -1 or any negative value means after the last row. Other values are clamped into the
        // existing rows.
        var hasta = despuesDe < 0 ? filas - 1 : Math.Clamp(despuesDe, 0, filas - 1);

        // Las filas por debajo se corren una para hacer sitio.
        foreach (var i in IndicesDe(tabla))
            if (Bloques[i].Fila > hasta)
                Bloques[i].Fila++;

        // Las celdas nuevas se insertan justo después de la última de la fila de arriba.
        var punto = IndicesDe(tabla).Where(i => Bloques[i].Fila == hasta).DefaultIfEmpty(-1).Max();

        var celdas = new List<Bloque>();
        // One new cell per column in the table's widest extent, numbered 0 to columnas-1.
        for (var i = 0; i < columnas; i++)
        {
            celdas.Add(new Bloque
            {
                Tipo = TipoBloque.Celda,
                Tabla = tabla,
                Fila = hasta + 1,
                Columna = i,
            });
        }
        Bloques.InsertRange(punto + 1, celdas);
    }

    /// <summary>
    /// Añade una columna a la tabla: justo después de <paramref name="despuesDe"/>, o al final
    /// con <c>-1</c>. Cada fila recibe una celda nueva.
    /// </summary>
    public void AgregarColumna(string tabla, int despuesDe)
    {
        var (filas, columnas) = MedidaDe(tabla);
        if (columnas == 0)
            return;

        // As with rows, a negative value means after the last column.
        var col = despuesDe < 0 ? columnas - 1 : Math.Clamp(despuesDe, 0, columnas - 1);

        // Las columnas de la derecha se corren una para hacer sitio.
        foreach (var i in IndicesDe(tabla))
            if (Bloques[i].Columna > col)
                Bloques[i].Columna++;

        // De la última fila a la primera: así no se mueven los índices de las que faltan.
        for (var fila = filas - 1; fila >= 0; fila--)
        {
            // The indices are recomputed on each pass because earlier insertions move later
            // blocks.
            var enFila = IndicesDe(tabla).Where(i => Bloques[i].Fila == fila).ToList();
            if (enFila.Count == 0)
                continue;

            // The new cell goes after the last cell in the row at or left of col. If there is
            // none, it goes after the row's first cell.
            var punto = enFila.Where(i => Bloques[i].Columna <= col).DefaultIfEmpty(enFila[0]).Max();
            Bloques.Insert(punto + 1, new Bloque
            {
                Tipo = TipoBloque.Celda,
                Tabla = tabla,
                Fila = fila,
                Columna = col + 1,
                Encabezado = fila == 0 && Bloques[enFila[0]].Encabezado,
            });
        }
    }

    /// <summary>Quita una fila de la tabla. Si es la única, se va la tabla entera.</summary>
    public void QuitarFila(string tabla, int fila)
    {
        // Removing the only row removes the whole table.
        if (MedidaDe(tabla).Filas <= 1)
        {
            QuitarTabla(tabla);
            return;
        }

        // Cells are removed from the highest index down, so each removal leaves the remaining
        // indices unchanged. Renumerar then closes the gap in the row numbers.
        foreach (var i in IndicesDe(tabla).OrderByDescending(x => x))
            if (Bloques[i].Fila == fila)
                Bloques.RemoveAt(i);
        Renumerar(tabla);
    }

    /// <summary>Quita una columna de la tabla. Si es la única, se va la tabla entera.</summary>
    public void QuitarColumna(string tabla, int columna)
    {
        if (MedidaDe(tabla).Columnas <= 1)
        {
            QuitarTabla(tabla);
            return;
        }

        foreach (var i in IndicesDe(tabla).OrderByDescending(x => x))
            if (Bloques[i].Columna == columna)
                Bloques.RemoveAt(i);
        Renumerar(tabla);
    }

    /// <summary>Quita todas las celdas de una tabla. El documento conserva al menos un bloque.</summary>
    public void QuitarTabla(string tabla)
    {
        // Removing from the highest index down keeps the indices still to be removed valid.
        foreach (var i in IndicesDe(tabla).OrderByDescending(x => x))
            Bloques.RemoveAt(i);
        // If the table was the whole document, an empty block is put back so the document never
        // has zero blocks.
        if (Bloques.Count == 0)
            Bloques.Add(new Bloque());
    }

    /// <summary>
    /// La celda que queda <paramref name="delta"/> pasos más allá de la del cursor, recorriendo
    /// la tabla por filas y luego por columnas; <c>null</c> si no es celda o se sale de la tabla.
    /// </summary>
    public Posicion? CeldaVecina(Posicion p, int delta)
    {
        var pos = Acotar(p);
        var bloque = Bloques[pos.Bloque];
        if (!bloque.EsCelda)
            return null;

        // Cells are ordered by row, then column. A position occupied by more than one block counts
        // once, using its first block in the document.
        var celdas = IndicesDe(bloque.Tabla)
            .Select(i => (Indice: i, Fila: Bloques[i].Fila, Columna: Bloques[i].Columna))
            .GroupBy(x => (x.Fila, x.Columna))
            .OrderBy(g => g.Key.Fila)
            .ThenBy(g => g.Key.Columna)
            .Select(g => g.Min(x => x.Indice))
            .ToList();

        // The current cell is looked up by its row and column, not by its index, so a duplicate
        // cell resolves to the first block at that position.
        var actual = celdas.FindIndex(i => Bloques[i].Fila == bloque.Fila && Bloques[i].Columna == bloque.Columna);
        if (actual < 0)
            return null;

        var destino = actual + delta;
        if (destino < 0 || destino >= celdas.Count)
            return null;

        var indice = celdas[destino];
        // Moving forward lands at the start of the target cell; moving back lands at its end.
        return new Posicion(indice, delta > 0 ? 0 : Bloques[indice].Largo);
    }

    // --- Moverse ---

    /// <summary>La posición anterior: un carácter atrás (un par sustituto cuenta como uno) o el fin del bloque anterior.</summary>
    public Posicion Anterior(Posicion p)
    {
        var pos = Acotar(p);
        if (pos.Desplazamiento > 0)
        {
            var texto = Bloques[pos.Bloque].Texto;
            // If the character before the offset is the low half of a surrogate pair, the step is
            // 2, so the cursor never lands between the two halves.
            var paso = pos.Desplazamiento >= 2
                       && char.IsLowSurrogate(texto[pos.Desplazamiento - 1])
                       && char.IsHighSurrogate(texto[pos.Desplazamiento - 2]) ? 2 : 1;
            return new Posicion(pos.Bloque, pos.Desplazamiento - paso);
        }
        if (pos.Bloque <= 0)
            return pos;
        return new Posicion(pos.Bloque - 1, Bloques[pos.Bloque - 1].Largo);
    }

    /// <summary>La posición siguiente: un carácter adelante (un par sustituto cuenta como uno) o el principio del bloque siguiente.</summary>
    public Posicion Siguiente(Posicion p)
    {
        var pos = Acotar(p);
        var largo = Bloques[pos.Bloque].Largo;
        if (pos.Desplazamiento < largo)
        {
            var texto = Bloques[pos.Bloque].Texto;
            // The same check looking forward: a high surrogate followed by a low one is stepped
            // over as one unit.
            var paso = pos.Desplazamiento + 2 <= largo
                       && char.IsHighSurrogate(texto[pos.Desplazamiento])
                       && char.IsLowSurrogate(texto[pos.Desplazamiento + 1]) ? 2 : 1;
            return new Posicion(pos.Bloque, pos.Desplazamiento + paso);
        }
        if (pos.Bloque >= Bloques.Count - 1)
            return pos;
        return new Posicion(pos.Bloque + 1, 0);
    }

    /// <summary>Principio de la palabra anterior; al principio de un bloque, el fin del anterior.</summary>
    public Posicion PalabraAnterior(Posicion p)
    {
        var pos = Acotar(p);
        if (pos.Desplazamiento == 0)
            return Anterior(pos);

        var texto = Bloques[pos.Bloque].Texto;
        var i = pos.Desplazamiento;
        // Skips separators first, then the word, so repeated presses land at the start of each
        // previous word.
        while (i > 0 && !EsPalabra(texto[i - 1]))
            i--;
        while (i > 0 && EsPalabra(texto[i - 1]))
            i--;
        return new Posicion(pos.Bloque, i);
    }

    /// <summary>Fin de la palabra siguiente; al fin de un bloque, el principio del siguiente.</summary>
    public Posicion PalabraSiguiente(Posicion p)
    {
        var pos = Acotar(p);
        var texto = Bloques[pos.Bloque].Texto;
        if (pos.Desplazamiento >= texto.Length)
            return Siguiente(pos);

        var i = pos.Desplazamiento;
        // Mirrors PalabraAnterior: skips separators, then stops at the end of the next word.
        while (i < texto.Length && !EsPalabra(texto[i]))
            i++;
        while (i < texto.Length && EsPalabra(texto[i]))
            i++;
        return new Posicion(pos.Bloque, i);
    }

    /// <summary>La palabra que hay en una posición; si no hay, el carácter suelto.</summary>
    public (Posicion, Posicion) Palabra(Posicion p)
    {
        var pos = Acotar(p);
        var texto = Bloques[pos.Bloque].Texto;
        if (texto.Length == 0)
            return (pos, pos);

        var i = Math.Clamp(pos.Desplazamiento, 0, texto.Length);
        // At the end of the text, or on a non-word character, the check moves to the character
        // before. A cursor just after a word therefore selects that word.
        if (i > 0 && (i == texto.Length || !EsPalabra(texto[i])))
            i--;

        // A non-word character is returned alone as a range one unit wide.
        if (!EsPalabra(texto[i]))
            return (new Posicion(pos.Bloque, i), new Posicion(pos.Bloque, i + 1));

        var desde = i;
        while (desde > 0 && EsPalabra(texto[desde - 1]))
            desde--;
        var hasta = i;
        while (hasta < texto.Length && EsPalabra(texto[hasta]))
            hasta++;
        return (new Posicion(pos.Bloque, desde), new Posicion(pos.Bloque, hasta));
    }

    /// <summary>
    /// The apostrophe counts as part of a word, so a word like "don't" is treated as one word.
    /// </summary>
    private static bool EsPalabra(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '\'';

    /// <summary>Deja el documento con al menos un bloque y cada bloque con sus trozos en orden.</summary>
    public void Normalizar()
    {
        if (Bloques.Count == 0)
            Bloques.Add(new Bloque());
        foreach (var b in Bloques)
            b.Normalizar();
    }

    /// <summary>
    /// Descripción compacta del documento, una línea por bloque: tipo, celda, alineación,
    /// sangría y cada trozo con sus marcas de letra.
    /// </summary>
    public string Resumen()
    {
        var sb = new StringBuilder();
        foreach (var b in Bloques)
        {
            sb.Append(b.Tipo.ToString().ToLowerInvariant());
            if (b.EsCelda)
            {
                sb.Append('{').Append(b.Tabla).Append(' ')
                  .Append(b.Fila.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(b.Columna.ToString(CultureInfo.InvariantCulture))
                  .Append(b.Encabezado ? "!" : "").Append('}');
            }
            // Only non-default alignment is written, which keeps lines for ordinary blocks short.
            if (b.Alineacion != default)
                sb.Append('/').Append(b.Alineacion.ToString().ToLowerInvariant());
            if (b.Sangria > 0)
                sb.Append('+').Append(b.Sangria.ToString(CultureInfo.InvariantCulture));
            sb.Append(':');

            foreach (var trozo in b.Trozos)
            {
                var marcas = "";
                if (trozo.Negrita)
                    marcas += "B";
                if (trozo.Cursiva)
                    marcas += "I";
                if (trozo.Subrayado)
                    marcas += "U";
                if (trozo.Tachado)
                    marcas += "S";
                if (!string.IsNullOrEmpty(trozo.Color))
                    marcas = marcas + "C" + trozo.Color;
                if (!string.IsNullOrEmpty(trozo.Enlace))
                    marcas = marcas + "A" + trozo.Enlace;
                if (!string.IsNullOrEmpty(trozo.Tamano))
                    marcas = marcas + "T" + trozo.Tamano;
                // Each piece ends with '|', so piece boundaries show even when pieces have equal
                // formats.
                sb.Append(marcas.Length > 0 ? "[" + marcas + "]" : "").Append(trozo.Texto).Append('|');
            }
            sb.Append('\n');
        }
        // The final block's line break is trimmed, so the summary has exactly one line per block.
        return sb.ToString().TrimEnd('\n');
    }

    public override string ToString() => Resumen();
}
