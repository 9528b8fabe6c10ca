namespace PrivoRix.Services;

/// <summary>
/// Practice mode runs as a separate process with its own data profile; the write operations refuse
/// to run outside that profile.
/// </summary>
public static class PlantaPractica
{
    /// <summary>El perfil de datos de la ventana de práctica.</summary>
    public const string Perfil = "planta-practica";
    /// <summary>
    /// Holds the invariant-culture timestamp of the last Preparar; any non-empty value means
    /// "prepared".
    /// </summary>
    private const string PrefPreparada = "practica_preparada";

    /// <summary>true si ESTA ventana es la de práctica (se abrió con --perfil=planta-practica).</summary>
    public static bool Activa => PrivoRix.Data.Db.Perfil == Perfil;

    /// <summary>Abre la ventana de práctica como un programa aparte. Devuelve null si se abrió o
    /// un mensaje si no pudo abrirse.</summary>
    public static string? Abrir()
    {
        if (Activa) return "Ya estás en la planta de práctica.";
        try
        {
            var ruta = Environment.ProcessPath;
            if (ruta == null) return "No se encontró el programa para abrir la planta de práctica.";
            // Starts this same executable with the practice profile argument, so the new window
            // opens its own database instead of the current one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta, $"--perfil={Perfil}") { UseShellExecute = false });
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("PlantaPractica.Abrir", ex);
            return "No se pudo abrir la planta de práctica: " + ex.Message;
        }
    }

    /// <summary>true si ya hay una planta armada con Preparar.</summary>
    public static bool Preparada()
    {
        // Any failure reading preferences is treated as not prepared.
        try { return Prefs.GetTexto(PrefPreparada, "").Length > 0; }
        catch { return false; }
    }

    public static DateTime? PreparadaEl()
        => DateTime.TryParse(Prefs.GetTexto(PrefPreparada, ""),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
            ? t : null;

    /// <summary>Arma la planta de práctica en su perfil aparte con datos de ejemplo.</summary>
    public static string Preparar(DateTime? ahora = null)
    {
        // Guard so the sample load and the UPDATE/DELETE below never touch a real company's
        // database.
        if (!Activa)
            throw new InvalidOperationException("La planta de práctica solo se arma en su propia ventana.");

        // Antes de cargar la planta de ejemplo se arma una sesión con el primer usuario y la
        // primera sucursal.
        using (var c = PrivoRix.Data.Db.Open())
        {
            // The sample loader runs under a session; first user and first branch are used, with
            // fixed user name and role 1, and the session is cleared at the end.
            Session.UserId = PrivoRix.Data.Db.Scalar<long>(c, "SELECT MIN(id) FROM usuarios");
            Session.Usuario = "admin";
            Session.RoleId = 1;
            Session.SucursalId = PrivoRix.Data.Db.Scalar<long>(c, "SELECT MIN(id) FROM sucursales");
        }
        // Loaded before the config changes below, so any company or user rows the loader writes
        // are then overwritten.
        var resumen = DemoIndustria.Cargar(ahora);
        using (var c = PrivoRix.Data.Db.Open())
        {
            // La empresa se llama como la práctica y trae los módulos de la fábrica habilitados.
            PrivoRix.Data.Db.Execute(c, @"UPDATE config_empresa SET nombre = 'Planta de práctica', nombre_fantasia = 'Planta de práctica',
                             modulos = 'tienda,produccion,crm,ot,fabrica,despiece,obras,industria,inventario_avanzado,bodega_ubicaciones,etiquetas' WHERE id = 1");
            PrivoRix.Data.Db.Execute(c, "UPDATE usuarios SET debe_cambiar_clave = 0, nombre_completo = 'Practicante' WHERE usuario = 'admin'");
            // La cola de sincronización queda vacía.
            PrivoRix.Data.Db.Execute(c, "DELETE FROM sync_cola");
        }
        // La consola es el entorno propio de la planta de práctica: que se abra sola.
        Prefs.SetTexto("modulos_consola", "1");
        // Written last, so a failure earlier leaves the plant reported as not prepared.
        Prefs.SetTexto(PrefPreparada, (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture));
        // Leaves no logged-in session; the user enters through Entrar.
        Session.Clear();
        return resumen;
    }

    /// <summary>Entra a la planta de práctica con su usuario de prueba. Null si entró; si no, el porqué.</summary>
    public static string? Entrar()
    {
        long sucursal;
        using (var c = PrivoRix.Data.Db.Open()) sucursal = PrivoRix.Data.Db.Scalar<long>(c, "SELECT MIN(id) FROM sucursales");
        // Signs in with the fixed practice credentials on the first branch.
        var error = Auth.Login("admin", "admin", sucursal);
        // Red de seguridad: si una planta vieja quedó sin los turnos de RRHH o sin los sensores,
        // se completan al entrar.
        if (error == null && Activa)
        {
            try
            {
                using var c = PrivoRix.Data.Db.Open();
                // Each seed runs only when its table is empty, or under 12 sensors, so repeated
                // entries do not duplicate rows.
                if (PrivoRix.Data.Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_turnos") == 0)
                    DemoIndustria.SembrarTurnosYHabilidades(c, DateTime.Now);
                if (PrivoRix.Data.Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_sensores") < 12)
                    DemoIndustria.SembrarSensores(c);
                if (PrivoRix.Data.Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_sensor_eventos") == 0)
                    DemoIndustria.SembrarHistoriaSensores(c, DateTime.Now);
                // Se completan las mermas de las órdenes terminadas.
                DemoIndustria.CompletarEtapaDeMermas(c);
                // Y se corrigen las entregas de la orden de muestra.
                DemoIndustria.CorregirEntregasDeMuestra(c);
                // Los operarios sin personal vinculado, o una planta que todavía no sembró el
                // personal, se completan una vez.
                if (PrivoRix.Data.Db.Scalar<long>(c, "SELECT COUNT(*) FROM fabrica_operarios WHERE personal_id IS NULL") > 0
                    || Prefs.GetTexto("practica_fotos_personal", "") != "1")
                {
                    // The preference marks this as done once; it runs again while any operator
                    // still lacks linked personnel.
                    DemoIndustria.SembrarPersonalPlanta(c);
                    Prefs.SetTexto("practica_fotos_personal", "1");
                }
            }
            catch (Exception ex) { Bitacora.Escribir("Práctica: turnos y habilidades", ex); }
        }
        // Al entrar arrancan los sensores, si corresponde.
        if (error == null)
        {
            // Runs whenever login succeeded, also outside practice mode; a failure is logged and
            // does not block entry.
            try { LectorSensores.ArrancarSiCorresponde(); }
            catch (Exception ex) { Bitacora.Escribir("Práctica: sensores", ex); }
        }
        return error;
    }

    /// <summary>Borra por completo la planta de práctica y la deja para armar de nuevo. Solo dentro
    /// de la ventana de práctica; el que llama decide la confirmación.</summary>
    public static void EmpezarDeNuevo()
    {
        if (!Activa) return;
        // Pooled connections are released first so the database, -wal and -shm files are not held
        // open when deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var ruta in new[] { PrivoRix.Data.Db.DbPath, PrivoRix.Data.Db.DbPath + "-wal", PrivoRix.Data.Db.DbPath + "-shm" })
        {
            try { if (System.IO.File.Exists(ruta)) System.IO.File.Delete(ruta); }
            catch (Exception ex) { Bitacora.Escribir("PlantaPractica.EmpezarDeNuevo", ex); }
        }
        // Restarts so the next start finds no database and practice mode can be prepared again.
        Plataforma.ReiniciarAplicacion();
    }
}
