using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Enviar un documento o un mensaje a un cliente o proveedor: por WhatsApp (wa.me) o por correo,
/// abriendo el mensaje ya escrito en el programa o el correo web que se elija. El envío lo hace
/// la persona desde ahí. El archivo que va adjunto queda a la vista en su carpeta para arrastrarlo
/// (Outlook de escritorio en Windows lo adjunta solo). También arma los textos de siempre: el
/// nombre del documento, el mensaje con el documento y el de cobranza.
/// </summary>
public static class EnvioDocumento
{
    /// <summary>Con qué se escribe el correo.</summary>
    public enum ServicioCorreo
    {
        /// <summary>El programa de correo del equipo (mailto:).</summary>
        Sistema,
        Gmail,
        OutlookEscritorio,
        OutlookWeb,
        Yahoo,
    }

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Monto en pesos chilenos: 1234567,4 → «$1.234.567».</summary>
    public static string Pesos(double monto) => (monto < 0 ? "-$" : "$") + Math.Round(Math.Abs(monto)).ToString("#,##0", Cl);

    /// <summary>Los servicios de correo que se ofrecen, con su nombre: Outlook de escritorio solo en Windows.</summary>
    public static IEnumerable<(ServicioCorreo Servicio, string Nombre)> Servicios()
    {
        yield return (ServicioCorreo.Sistema, "Programa de correo del equipo");
        yield return (ServicioCorreo.Gmail, "Gmail");
        if (OperatingSystem.IsWindows()) yield return (ServicioCorreo.OutlookEscritorio, "Outlook (programa)");
        yield return (ServicioCorreo.OutlookWeb, "Outlook en la web");
        yield return (ServicioCorreo.Yahoo, "Yahoo Mail");
    }

    /// <summary>Los teléfonos de una ficha, que suelen venir juntos («9 1234 5678 / 2 2345 6789, 912345678»).
    /// Quedan los que traen al menos 8 dígitos, sin repetir.</summary>
    public static List<string> Telefonos(string? texto)
        => Regex.Split(texto ?? "", @"[,;/|\n\r]+|\s+y\s+|\s+o\s+")
            .Select(t => t.Trim())
            .Where(t => t.Count(char.IsDigit) >= 8)
            .DistinctBy(t => new string(t.Where(char.IsDigit).ToArray()))
            .ToList();

    /// <summary>
    /// El número como lo pide wa.me (solo dígitos, con código de país), o null si no sirve para
    /// WhatsApp. Un celular chileno puede venir sin el 56 o sin el 9 («912345678», «12345678»);
    /// un número de otro país tiene que venir con su «+».
    /// </summary>
    public static string? NumeroWsp(string? telefono)
    {
        var t = (telefono ?? "").Trim();
        var d = new string(t.Where(char.IsDigit).ToArray());
        if (d.StartsWith("56") && d.Length == 11) return d[2] == '9' ? d : null;
        if (d.Length == 9 && d[0] == '9') return "56" + d;
        if (d.Length == 8 && !t.StartsWith('+')) return "569" + d;
        if (t.StartsWith('+') && !d.StartsWith("56") && d.Length is >= 8 and <= 15) return d;
        return null;
    }

    /// <summary>El nombre del documento para el mensaje: «Factura N° 1234»; sin folio, «Venta N° 88».</summary>
    public static string NombreDocumento(string tipo, string folio, long ventaId)
    {
        var t = Regex.Replace((tipo ?? "").Trim(), @"\s+", " ");
        // «FACTURA ELECTRONICA» se escribe «Factura electronica».
        if (t.Length > 0 && t == t.ToUpperInvariant()) t = char.ToUpper(t[0], Cl) + t[1..].ToLower(Cl);
        if (t.Length == 0) t = "Venta";
        var f = (folio ?? "").Trim();
        return f.Length > 0 ? $"{t} N° {f}" : $"{t} N° {ventaId}";
    }

    /// <summary>Asunto y texto para mandar un documento de venta.</summary>
    public static (string Asunto, string Mensaje) MensajeDocumento(string cliente, string nombreDoc, double total)
    {
        var empresa = Empresa();
        var saludo = (cliente ?? "").Trim().Length > 0 ? $"Hola {cliente.Trim()}," : "Hola,";
        var asunto = nombreDoc + (empresa.Length > 0 ? " — " + empresa : "");
        var mensaje = $"{saludo}\n\nTe enviamos la {nombreDoc}" + (total > 0 ? $" por {Pesos(total)}" : "") + ".\n\n"
                      + "Saludos" + (empresa.Length > 0 ? ",\n" + empresa : ".");
        return (asunto, mensaje);
    }

    /// <summary>Asunto y texto para cobrar un documento: su fecha, el total, lo que se debe y, si lo
    /// tiene, su vencimiento. Los montos y las fechas vienen ya escritos.</summary>
    public static (string asunto, string cuerpo) MensajeCobranza(string cliente, string nombreDoc, string fecha, string total,
        string adeudado, string vencimiento, bool conAdjunto)
    {
        var empresa = Empresa();
        var saludo = (cliente ?? "").Trim().Length > 0 ? $"Estimado(a) {cliente.Trim()}:" : "Estimado(a):";
        var asunto = "Pago pendiente: " + nombreDoc + (empresa.Length > 0 ? " — " + empresa : "");
        var lineas = new List<string>
        {
            saludo, "",
            $"Le recordamos que la {nombreDoc}" + ((fecha ?? "").Trim().Length > 0 ? $", emitida el {fecha.Trim()}" : "")
                + ((total ?? "").Trim().Length > 0 ? $" por {total.Trim()}" : "") + ", tiene un saldo pendiente"
                + ((adeudado ?? "").Trim().Length > 0 ? $" de {adeudado.Trim()}" : "") + ".",
        };
        if ((vencimiento ?? "").Trim().Length > 0) lineas.Add($"Su vencimiento es el {vencimiento.Trim()}.");
        if (conAdjunto) lineas.Add("Adjuntamos el documento.");
        lineas.Add("");
        lineas.Add("Si ya realizó el pago, por favor no considere este mensaje.");
        lineas.Add("");
        lineas.Add("Saludos" + (empresa.Length > 0 ? ",\n" + empresa : "."));
        return (asunto, string.Join("\n", lineas));
    }

    /// <summary>
    /// Abre WhatsApp con el mensaje escrito, al número dado (sin número, para elegir el contacto).
    /// El archivo <paramref name="adjunto"/> queda a la vista en su carpeta para adjuntarlo. Devuelve
    /// lo que se hizo, para mostrarlo.
    /// </summary>
    public static string WhatsApp(string? telefono, string texto, string? adjunto = null)
    {
        var numero = NumeroWsp(telefono);
        Plataforma.AbrirEnSistema($"https://wa.me/{numero}?text={Uri.EscapeDataString(texto ?? "")}");
        var aviso = numero != null ? "Se abrió WhatsApp con el mensaje." : "Se abrió WhatsApp con el mensaje: elige a quién enviarlo.";
        if (!(adjunto is { Length: > 0 } && File.Exists(adjunto))) return aviso;
        Mostrar(adjunto);
        return aviso + $" Adjunta «{Path.GetFileName(adjunto)}»: quedó a la vista en su carpeta.";
    }

    /// <summary>
    /// Abre el mensaje escrito (para, asunto y texto) en el servicio de correo elegido. El envío lo
    /// hace la persona desde ahí; <paramref name="para"/> vacío lo deja para que lo escriba. Outlook
    /// de escritorio lleva el archivo adjunto; con los demás queda a la vista en su carpeta.
    /// Devuelve lo que se hizo, para mostrarlo.
    /// </summary>
    public static string Correo(ServicioCorreo servicio, string para, string asunto, string cuerpo, string? adjunto = null)
    {
        para = (para ?? "").Trim();
        string to = Uri.EscapeDataString(para), su = Uri.EscapeDataString(asunto ?? ""), bo = Uri.EscapeDataString(cuerpo ?? "");
        bool hayAdjunto = adjunto is { Length: > 0 } && File.Exists(adjunto);
        if (servicio == ServicioCorreo.OutlookEscritorio && OperatingSystem.IsWindows())
        {
            try
            {
                var psi = new ProcessStartInfo("outlook.exe") { UseShellExecute = true };
                foreach (var a in new[] { "/c", "ipm.note", "/m", $"{para}?subject={su}&body={bo}" }) psi.ArgumentList.Add(a);
                if (hayAdjunto) { psi.ArgumentList.Add("/a"); psi.ArgumentList.Add(adjunto!); }
                Process.Start(psi);
                return hayAdjunto ? "Se abrió Outlook con el mensaje y el archivo adjunto." : "Se abrió Outlook con el mensaje.";
            }
            // Sin Outlook instalado se usa el programa de correo del equipo.
            catch (Exception ex) { Bitacora.Escribir("EnvioDocumento: Outlook", ex); servicio = ServicioCorreo.Sistema; }
        }
        string url = servicio switch
        {
            ServicioCorreo.Gmail => $"https://mail.google.com/mail/?view=cm&fs=1&to={to}&su={su}&body={bo}",
            ServicioCorreo.OutlookWeb => $"https://outlook.office.com/mail/deeplink/compose?to={to}&subject={su}&body={bo}",
            ServicioCorreo.Yahoo => $"https://compose.mail.yahoo.com/?to={to}&subject={su}&body={bo}",
            _ => $"mailto:{to}?subject={su}&body={bo}",
        };
        Plataforma.AbrirEnSistema(url);
        var aviso = "Se abrió el correo con el mensaje.";
        if (!hayAdjunto) return aviso;
        Mostrar(adjunto!);
        return aviso + $" Adjunta «{Path.GetFileName(adjunto)}»: quedó a la vista en su carpeta.";
    }

    // Deja el archivo seleccionado en su carpeta (Windows y macOS) o abre la carpeta.
    private static void Mostrar(string ruta)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", "/select,\"" + ruta + "\"");
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { "-R", ruta });
            else if (Path.GetDirectoryName(ruta) is { Length: > 0 } dir) Plataforma.AbrirEnSistema(dir);
        }
        catch (Exception ex) { Bitacora.Escribir("EnvioDocumento: mostrar adjunto", ex); }
    }

    // El nombre con que firma la empresa: el de fantasía o, si no tiene, la razón social.
    private static string Empresa()
    {
        try
        {
            using var cn = Db.Open();
            var r = Db.Query(cn, "SELECT IFNULL(nombre_fantasia,'') AS f, IFNULL(nombre,'') AS n FROM config_empresa WHERE id = 1").FirstOrDefault();
            if (r is null) return "";
            var f = (Convert.ToString(r["f"]) ?? "").Trim();
            return f.Length > 0 ? f : (Convert.ToString(r["n"]) ?? "").Trim();
        }
        catch { return ""; }
    }
}
