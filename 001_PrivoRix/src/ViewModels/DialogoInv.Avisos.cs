namespace PrivoRix.ViewModels;

// Los dos avisos que el reporte de ventas por lista de precios le pide al diálogo.
public partial class DialogoInv
{
    /// <summary>Avisa un error; si hay excepción, agrega su mensaje.</summary>
    public void Falla(string texto, Exception? ex = null) =>
        Avisar(ex is null ? texto : texto + "\n" + ex.Message, titulo: "Error");

    /// <summary>Avisa que algo salió bien; sin texto, cierra el aviso que hubiera quedado abierto.</summary>
    public void Ok(string texto)
    {
        if (texto.Length > 0) Avisar(texto);
        else if (!EsConfirmacion) Abierto = false;
    }
}
