using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Servicio de emisión de facturas en el portal del SII: partición de grandes ventas, normalización del
/// texto al formato del portal, armado de la solicitud SII y orquestación con el puente.
/// </summary>
public static class EmisionFacturas
{
    /// <summary>Líneas máximas por factura.</summary>
    public const int MaxLineas = 10;

    /// <summary>Renglones útiles por factura.</summary>
    public const int MaxRenglones = 17;

    /// <summary>Caracteres máximos del nombre del producto; lo que sobra pasa a la descripción.</summary>
    public const int NombreMax = 25;

    /// <summary>Caracteres por renglón de la descripción, con los que se cuentan y recortan los renglones.</summary>
    public const int CaracteresPorRenglon = 45;

    /// <summary>Largo máximo de una palabra sin espacios; las más largas se parten.</summary>
    public const int PalabraMax = 30;

    /// <summary>Largo máximo de la descripción de una línea.</summary>
    public const int DescripcionMax = 990;

    /// <summary>
    /// Uses the giro name when the client's giro matches a giros id as text; otherwise keeps the
    /// stored value as it is, or an empty string if there is none.
    /// </summary>
    private const string GiroSql = "IFNULL((SELECT g.nombre FROM giros g WHERE CAST(g.id AS TEXT) = TRIM(CAST(c.giro AS TEXT))), IFNULL(c.giro, ''))";

    /// <summary>Intervalo de sondeo del puente mientras se espera la emisión.</summary>
    public static int EsperaSondeoMs { get; set; } = 3000;

    public static readonly System.Globalization.CultureInfo Cl = new System.Globalization.CultureInfo("es-CL");

    /// <summary>Datos de la venta que se guarda por cada factura emitida.</summary>
    public sealed record DatosVenta(
        long IdCliente,
        string RazonSocial,
        string Rut,
        long? MedioId,
        string MedioNombre,
        string Atencion = "",
        string Detalle = "",
        AbonosVenta? Abonos = null,
        long? ListaPrecioId = null,
        long PuntosClienteId = 0L,
        long PuntosCanje = 0L);

    /// <summary>
    /// Normaliza el texto al juego de caracteres que acepta el portal: comillas, guiones y puntos
    /// suspensivos tipográficos pasan a su forma simple y se quitan los caracteres fuera de Latin-1.
    /// </summary>
    public static string TextoSii(string? t)
    {
        if (string.IsNullOrEmpty(t)) return "";
        var s = new System.Text.StringBuilder(t.Length);
        // CRLF and a lone CR become LF first, so only '\n' has to be kept as a control character
        // below.
        foreach (var ch in t.Replace("\r\n", "\n").Replace('\r', '\n'))
            s.Append(ch is '\t' ? " " :
                     ch is '‘' or '’' or '‚' or '′' ? "'" :
                     ch is '“' or '”' or '„' or '″' ? "\"" :
                     ch is '–' or '—' or '•' or '−' ? "-" :
                     ch == '…' ? "..." :
                     ch == '\u00A0' ? " " :
                     ch == '\n' || (ch >= ' ' && ch <= 255) ? ch.ToString() : "");
        var t2 = s.ToString();
        // Las palabras de más de PalabraMax caracteres se parten en trozos de PalabraMax.
        return System.Text.RegularExpressions.Regex.Replace(t2, @"[^ \n]{" + (PalabraMax + 1) + @",}", m =>
            string.Join(" ", Enumerable.Range(0, (m.Length + PalabraMax - 1) / PalabraMax)
                .Select(i => m.Value.Substring(i * PalabraMax, Math.Min(PalabraMax, m.Length - i * PalabraMax)))));
    }

    /// <summary>Parte el nombre en lo que cabe en NombreMax (cortando en un espacio si se puede) y el resto.</summary>
    public static (string Nombre, string Resto) PartirNombre(string nombre)
    {
        var limpio = System.Text.RegularExpressions.Regex.Replace(TextoSii(nombre).Replace('\n', ' '), @"\s+", " ").Trim();
        if (limpio.Length <= NombreMax) return (limpio, "");
        int corte = limpio.LastIndexOf(' ', NombreMax);
        // A space in the first half of the name would leave too short a name, so the cut falls
        // hard at NombreMax. For a 25-character limit, a space before 12.5 is ignored.
        if (corte < NombreMax / 2.0) corte = NombreMax;
        return (limpio.Substring(0, corte).Trim(), limpio.Substring(corte).Trim());
    }

    /// <summary>Descripción de la línea: el resto del nombre (un renglón como máximo) y la descripción propia.</summary>
    public static string DescripcionSii(LineaFacturaSii l)
    {
        var resto = PartirNombre(l.Nombre).Resto;
        if (resto.Length > CaracteresPorRenglon)
        {
            int corte = resto.LastIndexOf(' ', CaracteresPorRenglon);
            // Same rule as the name: a space before half a renglón is ignored and the remainder is
            // cut at exactly CaracteresPorRenglon characters.
            resto = resto.Substring(0, corte >= CaracteresPorRenglon / 2 ? corte : CaracteresPorRenglon).TrimEnd();
        }
        var descripcion = TextoSii(l.Descripcion).Trim();
        var texto = resto.Length > 0 && descripcion.Length > 0 ? resto + " - " + descripcion : resto + descripcion;
        return texto.Length <= DescripcionMax ? texto : texto.Substring(0, DescripcionMax).TrimEnd();
    }

    /// <summary>Renglones que ocupa una descripción con CaracteresPorRenglon caracteres por renglón.</summary>
    public static int RenglonesDescripcion(string d)
    {
        if (string.IsNullOrEmpty(d)) return 0;
        // Each newline-separated segment rounds up to whole renglones and an empty one counts as
        // 1: a 46-character segment plus an empty one gives 2 + 1 = 3.
        return d.Split('\n').Sum(t => Math.Max(1, (t.Length + CaracteresPorRenglon - 1) / CaracteresPorRenglon));
    }

    /// <summary>Renglones que ocupa una parte: sus líneas, sus descripciones y los renglones extra.</summary>
    public static int Renglones(IReadOnlyCollection<LineaFacturaSii> parte, int extras = 0)
        => parte.Count + parte.Count / 4 + parte.Sum(l => RenglonesDescripcion(DescripcionSii(l))) + extras;

    /// <summary>Renglones de referencias y pagos: un título más uno por anotación; 0 si no hay ninguna.</summary>
    public static int RenglonesExtras(int referencias, int pagos)
        => (referencias > 0 ? referencias + 1 : 0) + (pagos > 0 ? pagos + 1 : 0);

    /// <summary>Recorta la descripción a los renglones indicados.</summary>
    public static string RecortarDescripcion(string d, int renglones)
    {
        if (renglones <= 0) return "";
        var lineas = new List<string>();
        foreach (var t in d.Split('\n'))
        {
            // An empty segment still takes one renglón, matching RenglonesDescripcion, so both
            // count the same way.
            int ocupa = Math.Max(1, (t.Length + CaracteresPorRenglon - 1) / CaracteresPorRenglon);
            if (ocupa <= renglones)
            {
                lineas.Add(t);
                renglones -= ocupa;
                if (renglones == 0) break;
                continue;
            }
            // The segment needs more renglones than remain, so it is cut to exactly the remaining
            // renglones times CaracteresPorRenglon characters, e.g. 2 renglones left keeps 90
            // characters.
            lineas.Add(t.Substring(0, renglones * CaracteresPorRenglon).TrimEnd());
            break;
        }
        return string.Join("\n", lineas);
    }

    /// <summary>Emite una parte de la venta: arma la solicitud, la llena en la ventana del SII y espera el folio.</summary>
    public static async Task<(string? Error, FacturaEmitida? Factura)> EmitirParteAsync(
        int parte,
        string empresa,
        string ciudad,
        string receptorRut,
        SiiBridge.DatosReceptor receptor,
        DateTime fecha,
        string formaPago,
        string sucursal,
        IReadOnlyList<LineaFacturaSii> lineas,
        Action<string> avance,
        CancellationToken ct,
        SiiBridge.OpcionalesFactura? opcionales = null)
    {
        // Los renglones que sobran se quitan de las descripciones, en orden.
        var extras = RenglonesExtras(opcionales?.Referencias.Count ?? 0, opcionales?.Pagos.Count ?? 0);
        // Positive when the part needs more than MaxRenglones; the excess is then taken from
        // descriptions in line order, so earlier lines lose text first. Zero or negative leaves
        // every description whole.
        int sobra = Renglones(lineas, extras) - MaxRenglones;
        var detalles = lineas.Select(l =>
        {
            var descripcion = DescripcionSii(l);
            if (sobra > 0 && descripcion.Length > 0)
            {
                int antes = RenglonesDescripcion(descripcion);
                descripcion = RecortarDescripcion(descripcion, Math.Max(0, antes - sobra));
                // Subtracts only the renglones actually freed; a description that cannot shrink
                // enough leaves the rest of the excess for the following lines.
                sobra -= antes - RenglonesDescripcion(descripcion);
            }
            return new SiiBridge.LineaFactura(
                TextoSii(l.Codigo).Trim(), PartirNombre(l.Nombre).Nombre, descripcion,
                l.Cantidad, l.Unidad, Math.Round(l.PrecioNeto, 2), l.DescuentoPct);
        }).ToList();

        var solicitud = new SiiBridge.SolicitudFactura(
            empresa, ciudad.ToUpperInvariant(), receptorRut, fecha, formaPago,
            detalles, sucursal, receptor, opcionales);

        // Referencias, pagos and transporte need puente version 0.9.1 or later. The version is
        // checked only when opcionales are sent, so a plain invoice does not make that extra
        // query.
        if (opcionales is not null)
        {
            var v = (await SiiBridge.ConsultarEstadoAsync(ct)).Version;
            if (SiiBridge.EsVersionAnterior(v, "0.9.1"))
                return ("El puente SII de este equipo (" + v + ") todavía no llena referencias, pagos ni transporte: " +
                        "se actualiza solo en unos minutos (o en Impuestos → Configuración SII). También puedes " +
                        "quitar esos datos y emitir.", null);
        }

        var n = await SiiBridge.LlenarFacturaAsync(solicitud, ct, false);

        avance("Revisa el borrador en la ventana del SII: corrige lo que haga falta y firma allí. Gescom espera la factura…");
        var (avisoEspera, emitida) = await EsperarEmisionAsync(n.EmisionId, "la factura", avance, ct);
        if (avisoEspera is not null) return (avisoEspera, null);
        return (null, new FacturaEmitida(parte, emitida!.Folio, emitida.Pdf,
            emitida.Monto, lineas));
    }

    /// <summary>
    /// Espera a que el puente confirme la emisión (sondeo cada EsperaSondeoMs, hasta 15 minutos). Devuelve el
    /// aviso a mostrar si la emisión no se completó (cancelada, ventana cerrada, sin respuesta) o la emisión
    /// con su folio.
    /// </summary>
    public static async Task<(string? Aviso, SiiBridge.EmisionFactura? Emitida)> EsperarEmisionAsync(
        string id, string que, Action<string> avance, CancellationToken ct)
    {
        var fin = DateTime.UtcNow.AddMinutes(15);
        while (DateTime.UtcNow < fin)
        {
            // Cancelling the token during the delay ends the wait. Cancelling during the query
            // itself throws out of this method without calling CancelarEmisionAsync.
            try { await Task.Delay(EsperaSondeoMs, ct); }
            catch (OperationCanceledException)
            {
                // Cancelado por el usuario: el puente cierra su ventana.
                try { await SiiBridge.CancelarEmisionAsync(id, CancellationToken.None); } catch { }
                return ("Cancelaste la emisión: no se emitió " + que + ".", null);
            }

            SiiBridge.EmisionFactura emi;
            try { emi = await SiiBridge.ConsultarEmisionAsync(id, ct); }
            catch (Exception ex)
            {
                // Only this message from the puente means it lost track of the emission. Any other
                // error is treated as temporary: it is shown as progress and polling continues
                // until the deadline.
                if (ex.Message.Contains("No hay una emisión en curso"))
                    return ("Se perdió el seguimiento de " + que +
                            " (el puente SII se reinició). Revisa en Consulta de ventas o en el SII si quedó " +
                            "emitida antes de reintentar.", null);
                avance($"Esperando {que}… ({ex.Message})");
                continue;
            }

            // An "emitida" state without a folio does not count; polling continues until the folio
            // arrives.
            if (emi.Estado == "emitida" && emi.Folio.Length > 0)
                return (null, emi);

            // Does not return: the user corrects the draft in the SII window and polling goes on
            // with the same id.
            if (emi.Estado == "esperando" && emi.AvisoSii.Length > 0)
                avance("El SII no aceptó el borrador: «" + emi.AvisoSii + "» Corrígelo en la ventana del SII y " +
                       "vuelve a presionar «Validar y visualizar». Gescom sigue esperando…");
            if (emi.Estado == "cancelada")
                return ("Se canceló la firma en el SII: no se emitió " + que + ".", null);
            if (emi.Estado is "cerrada" or "vencida")
                return ("La ventana del SII se cerró sin emitir " + que + ".", null);
        }
        return ("El SII no confirmó " + que + " en 15 minutos.", null);
    }

    /// <summary>Datos del receptor: los indicados y, donde falten, los del cliente registrado (por id o por RUT).</summary>
    public static SiiBridge.DatosReceptor ReceptorDeCliente(long idCliente, string rut, string razonSocial, string direccion = "")
    {
        try
        {
            using var cn = PrivoRix.Data.Db.Open();
            var c = (idCliente > 0
                    ? PrivoRix.Data.Db.Query(cn,
                        "SELECT razon_social, " + GiroSql + " AS giro, direccion, comuna, contacto FROM clientes c WHERE id = $id",
                        ("$id", idCliente))
                    : PrivoRix.Data.Db.Query(cn,
                        "SELECT razon_social, " + GiroSql + @" AS giro, direccion, comuna, contacto FROM clientes c WHERE REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r LIMIT 1",
                        ("$r", (rut ?? "").Replace(".", "").Replace(" ", "").ToUpperInvariant())))
                .FirstOrDefault();
            // When no client is found, every field falls back to an empty string.
            string T(string k) => (c is null ? "" : Convert.ToString(c[k]) ?? "").Trim();
            var rs = (razonSocial ?? "").Trim();
            var dir = (direccion ?? "").Trim();
            var comuna = T("comuna");
            return new SiiBridge.DatosReceptor(
                rs.Length > 0 ? rs : T("razon_social"),
                T("giro"),
                dir.Length > 0 && direccion != "-" ? dir : T("direccion"),
                comuna,
                comuna,
                T("contacto"));
        }
        catch { return new SiiBridge.DatosReceptor(razonSocial ?? "", "", direccion ?? "", "", "", ""); }
    }

    /// <summary>Líneas de una venta guardada, listas para facturar.</summary>
    public static List<LineaFacturaSii> LineasDeVenta(long ventaId)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return PrivoRix.Data.Db.Query(cn, @"SELECT d.producto_id, IFNULL(p.codigo, '') AS codigo, IFNULL(p.nombre, 'Producto') AS nombre,
                                     IFNULL(NULLIF(TRIM(d.descripcion), ''), '') AS descripcion,
                                     d.cantidad, d.precio_unitario, IFNULL(d.descuento, 0) AS descuento,
                                     IFNULL(p.iva_exento, 0) AS exento, IFNULL(u.nombre, '') AS unidad
                                FROM ventas_detalles d
                                LEFT JOIN productos p ON p.id = d.producto_id
                                LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE d.venta_id = $v ORDER BY d.id",
                ("$v", ventaId))
            .Select(r =>
            {
                var pid = Convert.ToInt64(r["producto_id"] ?? 0L);
                var codigo = r["codigo"] as string ?? "";
                var nombre = r["nombre"] as string ?? "";
                // A stored description equal to the product name is dropped, so the name does not
                // show up twice on the invoice.
                var descripcion = (r["descripcion"] as string ?? "") == (r["nombre"] as string ?? "")
                    ? "" : r["descripcion"] as string ?? "";
                return LineaFacturaSii.DesdeVenta(pid, codigo, nombre, descripcion,
                    r["unidad"] as string ?? "", Convert.ToDouble(r["cantidad"] ?? 0d),
                    Convert.ToDouble(r["precio_unitario"] ?? 0d), Convert.ToDouble(r["descuento"] ?? 0d),
                    Convert.ToInt64(r["exento"] ?? 0L) == 1L);
            })
            .ToList();
    }

    /// <summary>RUT y ciudad SII del emisor (config_empresa), o el aviso de lo que falta en Parámetros → Empresa.</summary>
    public static (string? Error, string? Rut, string? Ciudad) DatosEmisor()
    {
        using var cn = PrivoRix.Data.Db.Open();
        var e = PrivoRix.Data.Db.Query(cn, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
        var rut = e is null ? "" : (Convert.ToString(e["rut"]) ?? "").Trim();
        var ciudad = e is null ? "" : (Convert.ToString(e["ciudad_sii"]) ?? "").Trim();
        if (rut.Length == 0) return ("Falta el RUT de la empresa en Parámetros → Empresa.", null, null);
        if (ciudad.Length == 0) return ("Indica la Ciudad para emisión SII en Parámetros → Empresa.", null, null);
        return (null, rut, ciudad);
    }

    /// <summary>Aviso que impide emitir (sin turno de caja abierto), o <c>null</c> si se puede.</summary>
    public static string? AntesDeEmitir()
    {
        using var cn = PrivoRix.Data.Db.Open();
        return CajaService.Abierta(cn) is null
            ? "No tienes un turno de caja abierto: ábrelo (Caja) antes de facturar."
            : null;
    }

    /// <summary>Guarda una venta por cada factura emitida, con la nota del grupo y el PDF adjunto.</summary>
    public static (List<long> Ids, string? Error) GuardarVentas(
        IReadOnlyList<FacturaEmitida> facturas, DatosVenta d)
    {
        // The group size is the largest of: the invoices received, the DePartes each one declares,
        // and the highest part number. If only some invoices of a split sale are saved, they still
        // get a partial note such as "2 de 3".
        int Total(FacturaEmitida f) => Math.Max(Math.Max(facturas.Count, f.DePartes), facturas.Max(x => x.Parte));

        string NotaGrupo(FacturaEmitida f)
        {
            if (Total(f) <= 1) return "";
            return facturas.Count < Total(f)
                ? NotaParcial(f.Parte, Total(f))
                : NotaCompleta(f.Parte, Total(f), facturas.Select(x => x.Folio));
        }

        var ids = new List<long>();
        foreach (var f in facturas)
        {
            var nota = NotaGrupo(f);
            var detalle = (d.Detalle.Trim() + (d.Detalle.Trim().Length > 0 && nota.Length > 0 ? "\n" : "") + nota).Trim();
            var resultado = VentaService.Finalizar(
                f.Lineas.Select(l => new LineaVenta
                {
                    ProductoId = l.ProductoId,
                    Codigo = l.Codigo,
                    Nombre = l.Nombre,
                    Descripcion = l.Descripcion,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioBrutoVenta,
                    DescuentoPct = l.DescuentoPct
                }).ToList(),
                "FACTURA", f.Folio, d.MedioId, d.MedioNombre, d.IdCliente, d.RazonSocial, d.Rut, d.Atencion, "", "",
                detalle, Total(f) == 1 ? d.Abonos : null, true, null, d.ListaPrecioId, d.PuntosClienteId,
                ids.Count == 0 && f.Parte <= 1 ? d.PuntosCanje : 0L, true);
            // Stops at the first failure. Ventas already saved stay saved, and their ids are
            // returned together with the error.
            if (resultado.Error != null)
                return (ids, "Factura N° " + f.Folio + ": " + resultado.Error);
            if (f.Pdf != null)
                FacturaAdjunta.Guardar(resultado.VentaId, "Factura_" + f.Folio + ".pdf", f.Pdf, true);
            ids.Add(resultado.VentaId);
        }
        return (ids, null);
    }

    private static string NotaParcial(int parte, int total) => $"Venta en {total} facturas: esta es la {parte} de {total}.";

    private static string NotaCompleta(int parte, int total, IEnumerable<string> folios)
        => $"Venta en {total} facturas (N° {string.Join(", ", folios)}): esta es la {parte} de {total}.";

    /// <summary>Reemplaza en las ventas guardadas la nota parcial del grupo por la nota con todos los folios.</summary>
    public static void CompletarNotaGrupo(IReadOnlyList<long> ventas, IReadOnlyList<FacturaEmitida> facturas)
    {
        if (facturas.Count <= 1) return;
        try
        {
            using var cn = PrivoRix.Data.Db.Open();
            int total = Math.Max(facturas.Count,
                facturas.Max(f => Math.Max(f.Parte, f.DePartes)));
            // Every total from 2 up to total + 1 is tried, because a partial note may have been
            // written with a different total than the final one. The UPDATE only changes rows
            // whose detalle contains that exact partial note.
            for (int i = 0; i < ventas.Count && i < facturas.Count; i++)
                foreach (int t in Enumerable.Range(2, Math.Max(1, total)).Append(total).Distinct())
                    PrivoRix.Data.Db.Execute(cn,
                        "UPDATE ventas SET detalle = REPLACE(detalle, $p, $c), actualizado_en = datetime('now','localtime')" +
                        " WHERE id = $v AND INSTR(IFNULL(detalle,''), $p) > 0",
                        ("$p", NotaParcial(facturas[i].Parte, t)),
                        ("$c", NotaCompleta(facturas[i].Parte, facturas.Count, facturas.Select(f => f.Folio))),
                        ("$v", ventas[i]));
        }
        catch (Exception ex) { Bitacora.Escribir("EmisionFacturas.CompletarNotaGrupo", ex); }
    }

    /// <summary>Parte las líneas en grupos que caben en una factura.</summary>
    public static List<List<LineaFacturaSii>> Partes(IEnumerable<LineaFacturaSii> lineas, int extras = 0)
    {
        var partes = new List<List<LineaFacturaSii>>();
        var actual = new List<LineaFacturaSii>();
        foreach (var l in lineas)
        {
            var intento = actual.Append(l).ToList();
            // A line always goes into an empty part, even if it alone exceeds the limits, so the
            // loop never produces an empty part. Any excess renglones are trimmed later, at
            // emission.
            if (actual.Count == 0 || (intento.Count <= MaxLineas && Renglones(intento, extras) <= MaxRenglones))
                actual.Add(l);
            else
            {
                partes.Add(actual);
                actual = new List<LineaFacturaSii> { l };
            }
        }
        if (actual.Count > 0) partes.Add(actual);
        return partes;
    }

    /// <summary>Neto afecto, exento, IVA y total de las líneas.</summary>
    public static (double Neto, double Exento, double Iva, double Total) Totales(IEnumerable<LineaFacturaSii> lineas)
    {
        var ls = lineas.ToList();
        double neto = ls.Where(x => !x.Exento).Sum(x => x.SubtotalNeto);
        double exento = ls.Where(x => x.Exento).Sum(x => x.SubtotalNeto);
        // IVA is 19% of the taxable net, rounded to whole units: a net of 10,500 gives 1,995.
        // Exempt amounts carry no IVA.
        double iva = Math.Round(neto * 0.19);
        return (neto, exento, iva, neto + exento + iva);
    }
}
