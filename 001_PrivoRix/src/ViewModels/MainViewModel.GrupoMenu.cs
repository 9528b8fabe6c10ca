using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Arma un grupo del menú con sus filas (título, permiso, pantalla, marca, icono), como
    /// <see cref="Add"/> arma una opción suelta. El permiso de cada fila es la clave que el rol
    /// debe tener, "" si la opción es para todos o "\0" si no va. Una fila "§Nombre" es un
    /// encabezado de sección: entra solo si le sigue alguna opción visible. La marca de la fila
    /// llega a <see cref="NavItem.ClaveInforme"/> (la pestaña "cil:n" de cilindros, un informe).
    /// El grupo sin ninguna opción visible no entra al menú.
    /// </summary>
    void Grupo(string titulo, string icono,
        params (string Titulo, string Permiso, Func<ViewModelBase>? Vm, string? Tag, string? Icono)[] filas)
    {
        // Área que el comprador apagó entre los módulos: el grupo entero queda fuera.
        if (Session.AreaOculta(titulo, _modulosDelMenu)) return;

        // La app de cilindros lleva solo los grupos de su lista y, de cada uno, las opciones
        // anotadas (null = todas las del grupo).
        string[]? permitidas = null;
        if (Session.EsAppCilindros && !AppCilindros.TryGetValue(titulo, out permitidas)) return;

        var grupo = new NavItem(titulo, icono);
        string? seccion = null;
        foreach (var f in filas)
        {
            if (f.Titulo.StartsWith('§')) { seccion = f.Titulo[1..]; continue; }
            // Sin pantalla o sin permiso la opción no sale.
            if (f.Vm is null || f.Permiso == "\0") continue;
            if (f.Permiso.Length > 0 && !Session.HasPerm(f.Permiso)) continue;
            if (permitidas is not null && !permitidas.Contains(f.Titulo)) continue;
            // Pantalla que el comprador apagó dentro de esta área (o en cualquiera).
            if (Session.PantallaOculta(titulo, f.Titulo, _modulosDelMenu)) continue;
            // El encabezado pendiente entra justo antes de su primera opción visible.
            if (seccion is not null)
            {
                grupo.Hijos.Add(new NavItem(seccion, "") { EsEncabezado = true, Padre = grupo, IndiceHijo = grupo.Hijos.Count + 1 });
                seccion = null;
            }
            grupo.Hijos.Add(new NavItem(f.Titulo, f.Icono ?? "", f.Vm)
            {
                Padre = grupo, ClaveInforme = f.Tag, IndiceHijo = grupo.Hijos.Count + 1,
            });
        }
        if (grupo.Hijos.Count > 0) Items.Add(grupo);
    }
}
