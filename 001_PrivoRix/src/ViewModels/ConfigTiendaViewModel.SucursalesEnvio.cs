using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
   /// <summary>
   /// Static, so one value is shared by every instance of the screen; it starts true.
   /// </summary>
   public static bool DescargarAlAbrir
   {  get; set;
   } = true;
}

// Una SUCURSAL elegible a la hora de editar una opción de envío: el Id de
// la BD y el nombre que se muestra. `Elegida` es el estado mutable.
public partial class SucursalEnvio : ObservableObject
{
   public long Id
   {  get; init;
   }

   public string Nombre
   {  get; init;
   } = "";

   /// <summary>
   /// The generated Elegida property raises change notifications, so a bound checkbox and the view
   /// model stay in step.
   /// </summary>
   [ObservableProperty]
   private bool _elegida;
}

// Un producto de despacho, con el nombre que muestra el desplegable en lugar
// del Id.
public class ProductoDespacho
{  public override string ToString() => Nombre;
   public long Id
   {  get; init;
   }

   /// <summary>
   /// Defaults to empty, so ToString never returns null unless set to null.
   /// </summary>
   public string Nombre
   {  get; init;
   } = "";
}
