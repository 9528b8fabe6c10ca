namespace PrivoRix.Controls.Texto;

/// <summary>Tipo de un Bloque del editor de texto rico.</summary>
public enum TipoBloque
{
    Parrafo,
    Titulo1,
    Titulo2,
    Titulo3,
    Vineta,
    Numero,
    Cita,
    Celda,
}
