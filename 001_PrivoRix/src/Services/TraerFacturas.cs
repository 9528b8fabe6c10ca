using PrivoRix.Services;

namespace PrivoRix.Services;

/// <summary>
/// Trae las facturas de compra desde su origen y las deja en el sistema:
/// desde el SII o desde MercadoLibre, las compras hechas con la cuenta de la empresa.
///
/// Del SII se usan dos listas que no son lo mismo:
///   · la de documentos recibidos, con paginación; cada documento viene SIN detalle
///     y el detalle se pide aparte, documento por documento;
///   · el Registro de Compras, mes a mes, que trae los montos pero no qué se compró.
///
///   1) lo recibido en el rango que todavía no está en el sistema (o que espera su
///      detalle) se trae con su detalle (ítems, cuentas, afectos/exentos);
///   2) lo que está en el Registro de Compras, no vino entre los recibidos y todavía
///      no está en el sistema se anota sin detalle, para que toda compra aparezca.
/// </summary>
public static class TraerFacturas
{
    /// <summary>Lo que se trajo.</summary>
    public sealed record Resultado(int Nuevas, int Completadas, int SinDetalle, int YaEstaban, int Fallas, string Primera)
    {
        public string Texto(string origen)
        {
            var partes = new List<string>();
            if (Nuevas > 0) partes.Add(Nuevas == 1 ? "1 factura nueva con detalle" : $"{Nuevas} facturas nuevas con detalle");
            if (Completadas > 0) partes.Add(Completadas == 1 ? "1 que faltaba completada" : $"{Completadas} que faltaban completadas");
            if (SinDetalle > 0) partes.Add(SinDetalle == 1 ? "1 solo del registro (sin detalle)" : $"{SinDetalle} solo del registro (sin detalle)");
            string resumen = partes.Count == 0 ? "no había nada nuevo" : string.Join(", ", partes);
            // The failure text only appears when something failed. Primera holds the first failure
            // only.
            return origen + ": " + resumen + "."
                + (Fallas > 0 ? $" {Fallas} no se pudieron traer ({Primera})." : "");
        }
    }

    /// <summary>
    /// Trae del SII las compras recibidas en el rango.
    /// </summary>
    /// <param name="avance">Avisa qué va haciendo (para la ventana de espera).</param>
    public static async Task<Resultado> DesdeSiiAsync(DateTime desde, DateTime hasta,
                                                      Action<string, double?>? avance = null)
    {
        string empresa = CompraSiiService.RutEmpresa();
        if (empresa.Length == 0)
            throw new InvalidOperationException("Falta el RUT de la empresa en Parámetros → Empresa.");

        avance?.Invoke("Conectando con el SII…", null);
        await SiiBridge.AsegurarSesionAsync();
        string desdeIso = desde.ToString("yyyy-MM-dd");
        string hastaIso = hasta.ToString("yyyy-MM-dd");

        // 1) La lista completa de los recibidos, que pagina. Cada documento
        //    viene SIN detalle (montos y cuentas en cero).
        var recibidos = new List<SiiBridge.DocumentoRecibido>();
        // Reads at most 30 pages. It stops early when a page brings nothing new or its oldest date
        // falls before the start of the range, so documents older than page 30 are never reached.
        for (int pagina = 1; pagina <= 30; pagina++)
        {
            avance?.Invoke($"Trayendo del SII… ({recibidos.Count} documentos)", null);
            // Drops documents whose Codigo was already collected. A page that only repeats earlier
            // ones ends the loop just like an empty page.
            var lote = (await SiiBridge.ListarRecibidosAsync(empresa, pagina))
                       .Where(d => recibidos.All(x => x.Codigo != d.Codigo)).ToList();
            if (lote.Count == 0) break;                  // se acabó la lista
            recibidos.AddRange(lote);
            string? masViejo = lote.Min(d => d.Fecha);
            // The ordinal compare works because dates are "yyyy-MM-dd": "2024-03-05" sorts before
            // "2024-03-10". A missing date never stops the paging.
            if (masViejo is { Length: > 0 } && string.CompareOrdinal(masViejo, desdeIso) < 0) break;
        }
        // The range includes both ends. Documents from later pages that are older than the range
        // were only needed to know when to stop, and they are discarded here.
        var enRango = recibidos
            .Where(d => string.CompareOrdinal(d.Fecha, desdeIso) >= 0
                     && string.CompareOrdinal(d.Fecha, hastaIso) <= 0)
            .Select(d => new CompraSiiService.DocumentoSii(
                d.Codigo, false, d.EmisorRut, d.RazonSocial, d.Tipo, d.Folio,
                d.Fecha, d.Monto, 0, 0, 0))
            .ToList();

        // Documents without a type code can't form a key, so they are neither looked up nor
        // fetched.
        var esta = CompraSiiService.Existentes(enRango.Where(d => d.CodigoTipo != null)
                                                       .Select(d => (d.CodigoTipo!.Value, d.Folio, d.EmisorRut)));
        int nuevas = 0, completadas = 0, ya = 0, fallas = 0;
        string primera = "";

        // 2) A quienes falten y estén en el rango se les baja el detalle, uno por uno.
        //    Una factura puede estar cargada SIN detalle (la trajo el paso 3 de una
        //    revisión anterior). Mientras espera el detalle, se vuelve a buscar.
        var porTraer = enRango.Where(d => d.CodigoTipo != null && (!esta.Contains(d.Clave) || EsperaDetalle(d))).ToList();
        for (int i = 0; i < porTraer.Count; i++)
        {
            var d = porTraer[i];
            avance?.Invoke($"Leyendo la factura N° {d.Folio} del SII: {i + 1} de {porTraer.Count} (faltan {porTraer.Count - i})…",
                           porTraer.Count == 0 ? null : (double)i / porTraer.Count);
            try
            {
                var rep = await SiiBridge.ObtenerRecibidoAsync(empresa, d.Codigo);
                // The import runs off the calling thread, so the progress window keeps responding
                // while each document is parsed and saved.
                var r = await Task.Run(() => FacturaCompraService.ImportarContenido(
                    $"SII_{d.CodigoTipo}_{d.Folio}.xml", CompraSiiService.ArmarXml(d, rep, empresa)));
                // The order matters. A completed document counts once, even if the import also
                // reports other counts. A result with no completed, imported or duplicate counts
                // is a failure, and only the first failure message is kept.
                if (r.Completados > 0) completadas++;
                else if (r.Importados > 0) nuevas++;
                else if (r.Duplicados > 0) ya++;
                else { fallas++; if (primera.Length == 0)
                        primera = "N° " + d.Folio + ": " + (r.Errores.Concat(r.Advertencias).FirstOrDefault() ?? "no se importó"); }
            }
            catch (Exception ex) { fallas++; if (primera.Length == 0) primera = "N° " + d.Folio + ": " + ex.Message; }
        }
        // Los que ya están cargados y no esperan detalle.
        ya += enRango.Count - porTraer.Count;

        // 3) Lo que está en el Registro de Compras, no vino en la lista de arriba y
        //    todavía no está en el sistema se anota de una, SIN detalle —así toda
        //    compra aparece—; el detalle se completa en una revisión posterior.
        var sinDetalle = new List<CompraSiiService.DocumentoSii>();
        // Walks whole months, from the first day of the month of desde up to hasta. With desde on
        // 15 Jan and hasta on 3 Mar, it checks Jan, Feb and Mar. Register rows dated outside the
        // day range but inside those months are still recorded.
        for (var mes = new DateTime(desde.Year, desde.Month, 1); mes <= hasta; mes = mes.AddMonths(1))
        {
            string dt = mes.ToString("yyyy-MM");
            avance?.Invoke($"Revisando el Registro de Compras de {mes:MM-yyyy}…", null);
            var detalle = await SiiBridge.ConsultarRegistroAsync(dt, venta: false, rutEmpresa: empresa);
            foreach (var r in detalle.Documentos)
            {
                // Rows whose type isn't numeric are skipped silently.
                if (!int.TryParse(r.TipoDte, out var cod)) continue;
                string folio = r.Folio.Trim();
                // The RUT is trimmed and upper-cased so the key and the existence check see the
                // same text for the same issuer.
                string rutQ = r.RutContraparte.Trim().ToUpperInvariant();
                // Matches on type and folio only, not on RUT. A register row shares a received
                // document's type and folio but comes from another issuer is therefore treated as
                // already covered.
                bool estaEnRango = enRango.Any(d => d.CodigoTipo == cod && d.Folio == folio);
                if (estaEnRango) continue;          // ya viene arriba, con su detalle
                // (la existencia se revisa después, en bloque, con Existentes)
                sinDetalle.Add(new CompraSiiService.DocumentoSii(
                    $"rcv-{cod}-{folio}-{rutQ}", true, rutQ, r.RazonSocial,
                    CompraSiiService.NombreTipo.TryGetValue(cod, out var nt) ? nt : $"Documento tipo {cod}",
                    folio, SiiBridge.FechaIsoDe(r.FechaEmision), r.Total, r.Neto, r.Iva, r.Exento));
            }
        }
        // One lookup for the whole set instead of one query per row.
        var yaRcv = CompraSiiService.Existentes(sinDetalle.Where(d => d.CodigoTipo != null)
                                                        .Select(d => (d.CodigoTipo!.Value, d.Folio, d.EmisorRut)));
        var crear = sinDetalle.Where(d => d.CodigoTipo != null && !yaRcv.Contains(d.Clave)).ToList();
        int creadas = 0;
        if (crear.Count > 0)
        {
            avance?.Invoke($"Anotando {crear.Count} documento(s) del Registro de Compras…", null);
            foreach (var r in await Task.Run(() => CompraSiiService.CrearSinDetalle(crear)))
            {
                // Duplicates reported by CrearSinDetalle count neither as created nor as failures.
                if (r.Ok && !r.Duplicada) creadas++;
                else if (!r.Ok) { fallas++; if (primera.Length == 0) primera = r.Mensaje; }
            }
        }

        return new Resultado(nuevas, completadas, creadas, ya, fallas, primera);
    }

    /// <summary>¿Esta factura quedó cargada sin detalle y todavía espera que se le baje?</summary>
    private static bool EsperaDetalle(CompraSiiService.DocumentoSii d)
    {
        // Opens a separate connection for each document in the received range.
        using var conexion = PrivoRix.Data.Db.Open();
        // Uses the standard type name when the code is known, otherwise the name the SII sent, so
        // the lookup matches how the invoice was stored.
        string nombreTipo = CompraSiiService.NombreTipo.TryGetValue(d.CodigoTipo ?? 0, out var n) ? n : d.Tipo;
        return FacturaCompraService.EsperaDetalle(conexion, d.Folio, nombreTipo, d.EmisorRut) > 0;
    }

    /// <summary>
    /// Trae de MercadoLibre las compras del rango, como el SII.
    /// </summary>
    public static async Task<Resultado> DesdeMercadoLibreAsync(DateTime desde, DateTime hasta,
                                                               Action<string, double?>? avance = null)
    {
        avance?.Invoke("Conectando con MercadoLibre…", null);
        var (ok, razon) = await MercadoLibreCompras.ObtenerTokenAsync();
        if (!ok) throw new InvalidOperationException(MercadoLibreCompras.UltimaFueSinConexion
            ? "la cuenta de MercadoLibre de la empresa todavía no está conectada (Compras → Facturas → Descargar facturas → MercadoLibre)."
            : (razon ?? "no respondió")
              + (razon != null && razon.Contains("nube", StringComparison.OrdinalIgnoreCase)
                 ? " MercadoLibre se conecta por la nube de la empresa: en un equipo sin nube (como la Vista Previa) no se puede traer." : ""));

        avance?.Invoke("Buscando tus compras en MercadoLibre…", null);
        var ordenes = await MercadoLibreCompras.ListarOrdenesAsync(
            DateOnly.FromDateTime(desde), DateOnly.FromDateTime(hasta));
        // No orders means an empty result, not an error.
        if (ordenes.Count == 0) return new Resultado(0, 0, 0, 0, 0, "");

        // Las órdenes que ya quedaron revisadas (importadas o que ya estaban) no se
        // piden de nuevo.
        var hechas = MercadoLibreRevision.OrdenesHechas();
        var porRevisar = ordenes.Where(o => !hechas.Contains(o.Id)).ToList();
        int yaAntes = ordenes.Count - porRevisar.Count;
        // Every order was already reviewed earlier. They are reported as already present and
        // nothing is requested.
        if (porRevisar.Count == 0) return new Resultado(0, 0, 0, yaAntes, 0, "");   // todas ya estaban

        avance?.Invoke($"Trayendo las facturas: 0 de {porRevisar.Count}" + (yaAntes > 0 ? $" ({yaAntes} ya estaban)" : "") + "…", 0);
        var traer = await MercadoLibreRevision.TraerAsync(
            porRevisar.Select(o => (o.Id, o.PackId)), (i, n) =>
            {
                // The callback passes the number of finished orders and the total. The ratio i/n
                // feeds the progress bar.
                avance?.Invoke($"Trayendo las facturas: {i} de {n} · faltan {n - i}"
                               + (yaAntes > 0 ? $" ({yaAntes} ya estaban)" : "") + "…", (double)i / n);
            });
        // Quedan hechas las que quedaron bien: no vuelve a pedirse una por una.
        MercadoLibreRevision.AnotarHechas(traer
            .Where(t => t.Accion is "importada" or "nueva" or "completada" or "ya_esta")
            .Select(t => t.Id));
        // "importada" and "nueva" both count as new invoices.
        int nuevas = traer.Count(t => t.Accion is "importada" or "nueva");
        int completadas = traer.Count(t => t.Accion == "completada");
        int ya = traer.Count(t => t.Accion == "ya_esta") + yaAntes;
        int fallas = traer.Count(t => t.Accion == "error");
        string primera = traer.FirstOrDefault(t => t.Accion == "error")?.Mensaje ?? "";
        return new Resultado(nuevas, completadas, 0, ya, fallas, primera);
    }
}
