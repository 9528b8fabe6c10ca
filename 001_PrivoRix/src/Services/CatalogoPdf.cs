using PrivoRix.Data;
using PrivoRix.ViewModels;
using PrivoRix.Controls.Texto;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Genera el PDF del catálogo de productos: una portada con el logo de la empresa, el título y
/// el mes, y después cada sección en su propia página con una tarjeta por artículo (caja de foto
/// a la izquierda y, a la derecha, precio o precio de oferta con el normal tachado, código,
/// nombre y descripción).
/// </summary>
public static class CatalogoPdf
{
    // --- Colores ---
    const string Texto    = "#212529"; // black #212529
    const string Gris     = "#6c757d"; // Gris muteado #6c757d
    const string Rojo     = "#dc3545"; // Precio #dc3545
    const string BordeCard = "#e5e5e5"; // card #e5e5e5
    const string GrisIcono = "#888888"; // icono sin imagen

    // --- Medidas, en pt (px del diseño × 0,75) ---
    const double Px = 0.75;
    // Margen de la página, el mismo por los cuatro lados.
    const double Margen = 22.68;
    // Página carta de 612 × 792 pt.
    const double X0 = Margen;
    /// <summary>
    /// Letter width 612 minus the margin gives X1 = 589.32, W = 566.64 and YTope = 769.32.
    /// </summary>
    const double X1 = 612 - Margen;
    const double W = X1 - X0;
    const double YTope = 792 - Margen;

    /// <summary>
    /// These pt values mirror the layout and must stay consistent with FotoAnchoMax and FotoAltoMax
    /// in Tarjeta.
    /// </summary>
    const double ColFoto = 195; // ancho de la columna de la foto
    const double GapCol = 12;   // hueco entre la foto y el cuerpo
    const double CajaFotoAlto = 165;
    const double PadFotoV = 12, PadFotoH = 13.5;
    const double PadCuerpoV = 9, PadCuerpoDer = 12;
    const double EntreTarjetas = 17;
    const double RadioCard = 15;

    const double TamBase = 12;
    const double TamMeta = 9.36;
    const double TamSmall = 10.5;   // precio original de oferta
    const double TamH5 = 15;        // título de sección
    /// <summary>
    /// The name lines use TamBase × 1.2 = 14.4 instead of this value; AltoCuerpo and Tarjeta must
    /// use the same step for each kind of line.
    /// </summary>
    const double LineaBase = 18;    // 12 × 1,5
    // Líneas máximas de la descripción; lo que sobra se corta con puntos suspensivos.
    const int MaxLineasDesc = 7;

    public static string Generar(IReadOnlyList<CatalogoSeccion> secciones)
    {
        var nombre = ""; var logo = "";
        using (var conn = Db.Open())
        {
            // Only the first company row by id is read. With no rows, the name and logo stay empty
            // and the cover has no logo.
            var r = Db.Query(conn, "SELECT nombre, logo_base64 FROM config_empresa ORDER BY id LIMIT 1").FirstOrDefault();
            if (r != null)
            {
                nombre = (Convert.ToString(r["nombre"]) ?? "").Trim();
                logo = (Convert.ToString(r["logo_base64"]) ?? "").Trim();
            }
        }

        string mesAnio = CatalogoProductosViewModel.MesAnio(DateTime.Now);
        var pdf = new Pdf();
        Portada(pdf, logo, mesAnio);

        // Cada sección en su propia página y sin tarjetas cortadas por el final: si no cabe una
        // tarjeta entera, salta a la página siguiente.
        for (int s = 0; s < secciones.Count; s++)
        {
            var sec = secciones[s];
            // The page break comes before every section, including the first, so the cover always
            // stays alone on its page.
            pdf.NuevaPagina();
            // La primera sección deja 17 pt más de aire arriba.
            double yt = Margen + (s == 0 ? 17 : 0);
            // Título de la sección, en negrita y envuelto al ancho útil.
            foreach (var l in pdf.Envolver(sec.Nombre, W, TamH5, true))
            {
                pdf.Texto(Margen, yt, l, TamH5, bold: true, Texto);
                yt += LineaBase;
            }
            yt += 9;

            foreach (var it in sec.Items)
            {
                double alto = AltoTarjeta(pdf, it);
                // The yt > Margen + 1 check stops a break when a card is already at the top of a
                // fresh page. A card taller than the page is drawn anyway and runs past the bottom
                // margin, rather than looping on new pages.
                if (yt + alto > YTope && yt > Margen + 1) { pdf.NuevaPagina(); yt = Margen; }
                Tarjeta(pdf, it, yt, alto);
                yt += alto + EntreTarjetas;
            }
        }

        // The name goes through Limpiar, so accented letters survive and symbols become hyphens.
        // An empty company name is replaced by "Empresa".
        var destino = Carpetas.RutaLibre("Catálogo " + (nombre.Length > 0 ? nombre : "Empresa") + " " + mesAnio, ".pdf");
        return pdf.Guardar(destino);
    }

    // ---------------- Portada: logo centrado, CATÁLOGO en negrita a 28 pt con espaciado
    //                 y mes y año a 14 pt ----------------

    static void Portada(Pdf pdf, string? logo64, string mesAnio)
    {
        var logo = CatalogoProductosViewModel.DecodificarBase64(logo64);
        // Contenido centrado verticalmente en la página.
        double logoW = 0, logoH = 0;
        if (logo != null)
        {
            var (imgW, imgH) = Pdf.MedirImagen(logo);
            if (imgW > 0 && imgH > 0)
            {
                // Encaja en 220×220 px conservando proporciones; no se amplía una imagen
                // pequeña más allá de su tamaño real.
                var escala = Math.Min(1.0, Math.Min(220.0 / imgW, 220.0 / imgH));
                logoW = imgW * escala * Px;
                logoH = imgH * escala * Px;
            }
            else logo = null; // imagen ilegible: portada sin logo
        }
        const double LogoPad = 45.35; // aire bajo el logo
        // The logo block includes the image, the 45.35 pt gap and one extra margin, matching the
        // step applied to y after drawing it.
        double altoLogo = logo != null ? logoH + LogoPad + Margen : 0;
        // CATÁLOGO a 28 pt con 1,68 pt de espaciado entre letras.
        const double EspEl = 1.68;
        // The title is measured letter by letter, with the spacing added between letters but not
        // after the last one, so its width matches the drawing loop.
        double anchoTit = "CATÁLOGO".Sum(c => pdf.Medir(c.ToString(), 28, true)) + EspEl * ("CATÁLOGO".Length - 1);
        // This height must match the y steps below: logo block, then 33.6 + 17 + 22.68 for the
        // title, then 16.8 for the month line. Otherwise the cover is no longer vertically
        // centred.
        double alto = altoLogo + 33.6 + EntreTarjetas + Margen + 16.8;
        double y0 = (792 - alto) / 2;
        double xc = 306;
        double y = y0;
        if (logo != null)
        {
            pdf.Imagen(logo, xc - logoW / 2, y, logoW, logoH);
            y += logoH + LogoPad + Margen;
        }

        double x = xc - anchoTit / 2;
        foreach (var ch in "CATÁLOGO")
        {
            pdf.Texto(x, y, ch.ToString(), 28, bold: true, Texto);
            x += pdf.Medir(ch.ToString(), 28, bold: true) + EspEl;
        }
        y += 33.6 + EntreTarjetas + Margen;
        pdf.Texto(xc, y, mesAnio, 14, false, Texto, Alineacion.Centro);
    }

    // ---------------- Tarjeta ----------------

    // Izquierda del cuerpo: tras la columna de la foto y su hueco.
    static double XCuerpo => Margen + ColFoto + GapCol; // = 229,68
    /// <summary>
    /// 589.32 − 12 − 229.68 = 347.64 pt.
    /// </summary>
    static double WCuerpo => X1 - PadCuerpoDer - XCuerpo; // Ancho del interior hasta su padding derecho

    static (List<string> outDesc, List<string> outNom, double altoOferta, double anchoLinea) Medidas(Pdf pdf, CatalogoItem it)
    {
        double altoOferta, anchoLinea;
        if (it.TieneOferta)
        {
            anchoLinea = Math.Max(pdf.Medir(it.OfertaTexto, TamBase, bold: true), pdf.Medir(it.NormalTexto, TamSmall));
            // 45 × 0.75 = 33.75 pt.
            altoOferta = 45 * Px; // alto de los dos precios, uno encima del otro
        }
        else
        {
            anchoLinea = pdf.Medir(it.PrecioTexto, TamBase, bold: true);
            altoOferta = LineaBase;
        }

        // La descripción se corta a MaxLineasDesc líneas y la última acaba en puntos suspensivos.
        var nom = pdf.Envolver(it.Nombre, WCuerpo, TamBase, bold: true);
        var desc = new List<string>();
        // An empty description yields no lines, so it adds nothing to the card height.
        if (it.Descripcion.Length > 0)
        {
            desc = pdf.Envolver(it.Descripcion, WCuerpo, TamBase);
            if (desc.Count > MaxLineasDesc)
            {
                desc = desc.Take(MaxLineasDesc).ToList();
                var last = desc[^1];
                // Characters are removed one at a time until the line plus "..." fits. An empty
                // line ends as just "...".
                while (last.Length > 0 && pdf.Medir(last + "...", TamBase) > WCuerpo)
                    last = last[..^1];
                desc[^1] = last.TrimEnd() + "...";
            }
        }
        return (desc, nom, altoOferta, anchoLinea);
    }

    static double AltoCuerpo(Pdf pdf, CatalogoItem it)
    {
        var (desc, nom, altoOferta, anchoLinea) = Medidas(pdf, it);
        // The price-block height here must equal the innerY step in Tarjeta; otherwise the drawn
        // text will not match the reserved card height.
        double altoPrecio = Math.Max(LineaBase * 0.78, altoOferta) + 3;
        return PadCuerpoV + altoPrecio + nom.Count * TamBase * 1.2 + 4 * Px
             + desc.Count * LineaBase + PadCuerpoV;
    }

    static double AltoTarjeta(Pdf pdf, CatalogoItem it)
    {
        // A card is never shorter than the photo box, so short bodies still get 165 pt.
        return Math.Max(CajaFotoAlto, AltoCuerpo(pdf, it));
    }

    static void Tarjeta(Pdf pdf, CatalogoItem it, double y, double alto)
    {
        pdf.Rect(Margen, y, W, alto, fill: "#ffffff", stroke: BordeCard, grosor: Px, r: RadioCard, c1: RadioCard, c2: RadioCard, c3: RadioCard);

        // When the body is shorter than the photo box, alto is 165 and the box starts at the top
        // of the card.
        double cajaY = y + (alto - CajaFotoAlto) / 2;
        // Caja de la foto: la columna izquierda, centrada en vertical en la tarjeta y con su padding.
        double cajaX = Margen + PadFotoH;
        double fotoY = cajaY + PadFotoV;
        const double FotoAnchoMax = 168; // 195 menos el padding lateral de 13,5 a cada lado
        const double FotoAltoMax = 141;  // 165 menos los 12 de arriba y 12 de abajo
        // Foto: la de la tabla; si no la tiene, el icono de imagen.
        if (it.TieneFotoTabla)
        {
            var bytes = it.FotoBytes;
            // If a photo is flagged but has no bytes or cannot be read, the box is left empty; the
            // placeholder icon appears only when TieneFotoTabla is false.
            if (bytes != null && bytes.Length > 0)
            {
                var (fw, fh) = Pdf.MedirImagen(bytes);
                if (fw > 0 && fh > 0)
                {
                    // Escala para caber en la caja conservando proporciones.
                    var escala = Math.Min(FotoAnchoMax / fw, FotoAltoMax / fh);
                    var anchoF = fw * escala;
                    var altoF = fh * escala;
                    // La imagen va centrada dentro de su caja, no pegada a su esquina superior.
                    pdf.Imagen(bytes, cajaX + (FotoAnchoMax - anchoF) / 2, fotoY + (FotoAltoMax - altoF) / 2, anchoF, altoF);
                }
            }
        }
        else
        {
            IconoImagen(pdf, Margen + ColFoto / 2, cajaY + CajaFotoAlto / 2);
        }

        var (outDesc, outNom, altoOferta, anchoLinea) = Medidas(pdf, it);

        double innerY = y + PadCuerpoV;
        double precioLeft = XCuerpo;   // margen izquierdo del cuerpo
        double precioRight = X1 - PadCuerpoDer; // derecha del cuerpo

        // Código del artículo, recortado para que no llegue al precio.
        double maxAncho = Math.Max(20, WCuerpo - anchoLinea - PadCuerpoV);
        string shown = it.CodigoTexto ;
        while (shown.Length > 0 && pdf.Medir(shown, TamMeta) > maxAncho)
            shown = shown[..^1];
        pdf.Texto(precioLeft, innerY + (LineaBase - TamMeta * 1.5) + 2, shown, TamMeta, color: Gris);

        if (it.TieneOferta)
        {
            pdf.Texto(precioRight, innerY + 3, it.OfertaTexto, TamBase, true, Rojo, Alineacion.Derecha);
            double linea = innerY + LineaBase + 2;
            pdf.Texto(precioRight, linea, it.NormalTexto, TamSmall, false, Gris, Alineacion.Derecha);
            // Tachado del precio normal, de su mismo ancho.
            double wNorm = pdf.Medir(it.NormalTexto, TamSmall);
            // The strike line sits at 0.45 of the font size below the text's y position, about
            // mid-height of the digits.
            double rayaY = linea + TamSmall * 0.45;
            pdf.Linea(precioRight - wNorm, rayaY, precioRight, rayaY, Gris, 0.7);
        }
        else
        {
            pdf.Texto(precioRight, innerY + 3, it.PrecioTexto, TamBase, true, Texto, Alineacion.Derecha);
        }

        // Nombre + descripción bajo la línea del precio.
        innerY += Math.Max(LineaBase * 0.78, altoOferta) + 3;
        foreach (var l in outNom)
        {
            pdf.Texto(precioLeft, innerY + 1, l, TamBase, bold: true, color: Texto);
            innerY += TamBase * 1.2;
        }

        innerY += 3;
        foreach (var l in outDesc)
        {
            pdf.Texto(precioLeft, innerY + 3, l, TamBase, color: Texto);
            innerY += LineaBase;
        }
    }

    // ---------------- Icono que suple a la foto cuando el artículo no la tiene ----------------

    // Marco redondeado con un sol y la silueta de una montaña, dibujado en vectorial.
    static void IconoImagen(Pdf pdf, double cx, double cy)
    {
        double ancho = 22, alto = 18;
        double x = cx - ancho / 2, y = cy - alto / 2;
        // The frame and the sun are drawn with Rect. The sun is a 3.6 pt square with 1.8 pt
        // corners, which makes it a circle.
        pdf.Rect(x, y, ancho, alto, null, stroke: GrisIcono, grosor: 1.4, r: 2.5, c1: 2.5, c2: 2.5, c3: 2.5);
        pdf.Rect(x + 5, y + 4, 3.6, 3.6, fill: GrisIcono, stroke: null, grosor: 1, r: 1.8, c1: 1.8, c2: 1.8, c3: 1.8);
        // Silueta de la montaña, abierta por la base.
        pdf.Linea(x + 2, y + alto - 3, x + 8.5, y + 9.5, GrisIcono, 1.4);
        pdf.Linea(x + 8.5, y + 9.5, x + 12, y + 12.5, GrisIcono, 1.4);
        pdf.Linea(x + 12, y + 12.5, x + 15.5, y + 8.5, GrisIcono, 1.4);
        pdf.Linea(x + 15.5, y + 8.5, x + ancho - 2, y + alto - 3, GrisIcono, 1.4);
    }
}
