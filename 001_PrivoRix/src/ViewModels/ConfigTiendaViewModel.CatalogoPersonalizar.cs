/*
 * Backs the store-configuration screen's catalogue tabs and its "customise your store" tabs:
 * product and category edit modals, collections, palette and font choice, banners, and the save
 * and reset commands for each tab. Commands read and write through TiendaWeb and report results in
 * Status, with Exito marking success or failure. The product, category and collection modals work
 * the same way. An Editar or Nueva command fills form fields and sets IsBusy, and a Guardar
 * command validates, persists, closes the modal and reloads the list. Property-change hooks raise
 * notifications for derived titles or rerun loading and preview updates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels
{
    public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // =================================================================
        //  Propiedades generales (pestaña "Personalizar su tienda")
        // =================================================================

        [ObservableProperty] private string _estadoVistaPrevia;
        [ObservableProperty] private bool _estadoVistaPreviaEsError;
        [ObservableProperty] private bool _abriendoNavegador;

        [ObservableProperty]
        private IReadOnlyList<string> _sugeridosPaleta = new[] { "Negro", "Blanco", "Gris" };

        /// <summary>
        /// The theme suggestions have one more entry than the palette suggestions: Transparente.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<string> _sugeridosTema
            = new List<string> { "Negro", "Blanco", "Gris", "Transparente" };

        /// <summary>
        /// Both preview models are created up front, so bindings start with a non-null object.
        /// </summary>
        [ObservableProperty]
        private VistaPreviaTienda _previaTemaClaro = new VistaPreviaTienda();

        [ObservableProperty]
        private VistaPreviaTienda _previaTemaOscuro = new VistaPreviaTienda();

        // =================================================================
        //  Catálogo (productos y categorías de la tienda)
        // =================================================================

        partial void OnBuscarProductoWebChanged(string value)
        {
            // Any change to the search text reloads the product list at once. The reload is
            // skipped while _cargando is true, so setting several filters in a row does not cause
            // a reload for each one.
            if (!_cargando) CargarProductosWeb();
        }

        partial void OnSoloEnLineaChanged(bool value)
        {
            if (!_cargando) CargarProductosWeb();
        }

        partial void OnSoloConFotoChanged(bool value)
        {
            if (!_cargando) CargarProductosWeb();
        }

        [RelayCommand]
        private void RecalcularMasVendidos()
        {
            try
            {
                // The returned month value picks the message. A positive value means sales up to
                // that month were used. Zero means there are no sales and the list stays empty.
                // Exito is set only when an exception occurs.
                var mes = TiendaWeb.RecalcularMasVendidos();
                RecalcularMasVendidosLabel = mes > 0
                    ? $"Recalculado con las ventas hasta {mes}."
                    : "No hay ventas todavía: «Más vendidos» queda vacío.";
                Status = RecalcularMasVendidosLabel;
            }
            catch (Exception ex) { Exito = false; Status = "No se pudo recalcular: " + ex.Message; }
        }

        // -------------------- modal de edición de producto ----------------

        partial void OnProductoEnEdicionChanged(ProductoWeb? value)
        {
            // TituloModalProducto is derived from the product being edited, so it is renotified
            // here, including when the modal closes.
            OnPropertyChanged(nameof(TituloModalProducto));
        }

        partial void OnPwDescripcionChanged(string value)
        {
            OnPropertyChanged(nameof(DescripcionLargo));
        }

        [RelayCommand]
        private void EditarProductoWeb(ProductoWeb? p)
        {
            if (p == null) return;
            ProductoEnEdicion = p;
            PwDescripcion = p.DescripcionCorta;
            PwAux = p.Aux;
            // A null percentage becomes an empty field. The format drops trailing zeros, so 12.50
            // shows as "12.5" and 10 shows as "10". It uses the current culture, which is why
            // saving accepts a comma as the separator.
            PwPorcentaje = p.Porcentaje?.ToString("0.##") ?? "";
            PwPublicado = p.Publicado;
            PwDestacado = p.Destacado;
            // The flag is true only when the short description is non-empty after Norm and equals
            // the long one after Norm. Two empty descriptions give false.
            PwDescripcionLargoIgual = Norm(p.DescripcionCorta) != "" &&
                Norm(p.DescripcionCorta) == Norm(p.DescripcionLarga);
            // IsBusy stays true while the modal is open, and CerrarModalProducto clears it.
            IsBusy = true;
        }

        [RelayCommand]
        private void CerrarModalProducto()
        {
            ProductoEnEdicion = null;
            IsBusy = false;
        }

        [RelayCommand]
        private void GuardarProductoWeb()
        {
            if (ProductoEnEdicion == null) return;

            // A blank field saves null, which means no discount.
            decimal? porct = null;
            if (PwPorcentaje.Trim().Length > 0)
            {
                // The comma is turned into a dot and the value is parsed with the invariant
                // culture, so "12,5" and "12.5" both give 12.5.
                if (!decimal.TryParse(PwPorcentaje.Replace(',', '.'),
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                { Exito = false; Status = "El descuento debe ser un número de 0 a 100."; return; }
                // The range is inclusive: 100 passes and 100.5 fails. On any validation error the
                // modal stays open with the user's input.
                if (v < 0 || v > 100) { Exito = false; Status = "El descuento debe estar entre 0 y 100."; return; }
                porct = v;
            }

            bool ok = TiendaWeb.GuardarProductoWeb(
                ProductoEnEdicion.ProductoId, PwDescripcion, PwAux, porct, PwPublicado, PwDestacado);
            // False means the product id was not found. The modal stays open and the list is not
            // reloaded.
            if (!ok) { Exito = false; Status = "No se encontró el producto en la tienda."; return; }

            CerrarModalProducto();
            CargarProductosWeb();
        }

        [RelayCommand]
        private void AlternarDestacado(ProductoWeb? p)
        {
            if (p == null) return;
            // The service returns the new state, and the local item is updated to match it so the
            // shown row agrees without reloading the whole list.
            bool nuevo = TiendaWeb.AlternarDestacado(p.ProductoId);
            p.Destacado = nuevo;
            Status = nuevo ? $"«{p.Nombre}» Destacado."
                           : $"«{p.Nombre}» quitado de Destacados.";
        }

        [RelayCommand]
        private void AlternarPublicado(ProductoWeb? p)
        {
            if (p == null) return;
            bool nuevo = TiendaWeb.AlternarPublicado(p.ProductoId);
            p.Publicado = nuevo;
            Status = nuevo ? $"«{p.Nombre}» publicado."
                           : $"«{p.Nombre}» oculto de la tienda.";
        }

        // -------------------- modal de edición de categoría --------------

        partial void OnCategoriaEnEdicionChanged(CategoriaWeb? value)
        {
            // Both the title and CategoriaEsPadre are derived from the category being edited.
            OnPropertyChanged(nameof(TituloModalCategoria));
            OnPropertyChanged(nameof(CategoriaEsPadre));
        }

        [RelayCommand]
        private void EditarCategoriaWeb(CategoriaWeb? c)
        {
            if (c == null) return;
            CategoriaEnEdicion = c;
            // The form works on CtNombre and CtImagen, which are written back only by
            // GuardarCategoriaWeb.
            CtNombre = c.Nombre;
            CtImagen = c.Imagen;
            IsBusy = true;
        }

        [RelayCommand]
        private void CerrarModalCategoria()
        {
            CategoriaEnEdicion = null;
            IsBusy = false;
        }

        [RelayCommand]
        private async Task ElegirImagenCategoria()
        {
            var path = await AbrirImagenCategoria();
            // A null path ends the command without touching the current image.
            if (path == null) return;
            try
            {
                var bytes = System.IO.File.ReadAllBytes(path);
                // Procesar returns three values and only the third, the WebP bytes, is kept. A
                // read or processing failure is reported in Status and leaves CtImagen as it was.
                var (_, _, bytesWebp) = Imagenes.Procesar(bytes);
                CtImagen = bytesWebp;
            }
            catch (Exception ex) { Exito = false; Status = "No se pudo usar la imagen: " + ex.Message; }
        }

        [RelayCommand]
        private void QuitarImagenCategoria()
        {
            CtImagen = null;
        }

        [RelayCommand]
        private void GuardarCategoriaWeb()
        {
            if (CategoriaEnEdicion == null) return;

            // The edited category's own id is excluded from the check, so saving with an unchanged
            // name is not a conflict. A real duplicate keeps the modal open.
            if (TiendaWeb.CategoriaNombreUsado(CtNombre, CategoriaEnEdicion.CategoryId))
            { Exito = false; Status = $"Ya hay una categoría llamada «{CtNombre.Trim()}»."; return; }

            // Unlike the product modal, this one closes and reloads even when ok is false. In that
            // case Status keeps whatever it held before.
            bool ok = TiendaWeb.GuardarCategoriaWeb(CategoriaEnEdicion.CategoryId, CtNombre, CtImagen);
            if (ok) { Exito = true; Status = $"Categoría «{CtNombre.Trim()}» guardada."; }
            CerrarModalCategoria();
            CargarCategoriasWeb();
        }

        // =================================================================
        //  Colecciones (Subida 3)
        // =================================================================

        partial void OnColIdChanged(long value)
        {
            OnPropertyChanged(nameof(TituloModalColeccion));
        }

        partial void OnColBuscarChanged(string value)
        {
            ColResultados.Clear();
            // The results are cleared first, so a null text or a trimmed text under two characters
            // leaves them empty. For example, "a" does nothing and "ab" searches for up to 30
            // products.
            if ((value ?? "").Trim().Length < 2) return;
            // Products already in the collection are left out of the results.
            foreach (var (id, nombre) in TiendaWeb.BuscarProductosEnLinea(value, 30))
                if (ColProductos.All(p => p.ProductoId != id))
                    ColResultados.Add(new ItemColeccion { ProductoId = id, Nombre = nombre });
        }

        [RelayCommand]
        private void NuevaColeccion()
        {
            // ColId 0 marks a new collection, and GuardarColeccion uses it to choose the "created"
            // message.
            ColId = 0; ColImagenPath = null; ColNombre = "";
            ColTitulo = ""; ColSubtitulo = ""; ColBuscar = ""; ColResultados.Clear();
            ColProductos.Clear();
            IsBusy = true;
        }

        [RelayCommand]
        private void AgregarAColeccion(ItemColeccion? p)
        {
            // Products are matched by ProductoId, so the same product is never added twice.
            if (p == null || ColProductos.Any(x => x.ProductoId == p.ProductoId)) return;
            ColProductos.Add(p);
            // Setting ColBuscar to "" fires OnColBuscarChanged, which clears the results again and
            // stops at the length check.
            ColResultados.Clear();
            ColBuscar = "";
        }

        [RelayCommand]
        private void QuitarDeColeccion(ItemColeccion? p)
        {
            if (p != null && ColProductos.Contains(p)) ColProductos.Remove(p);
        }

        [RelayCommand]
        private void GuardarColeccion()
        {
            // A name and at least one product are required before anything is sent to TiendaWeb.
            if (ColNombre.Trim().Length == 0)
                { Exito = false; Status = "Ponele un nombre a la colección."; return; }
            if (ColProductos.Count == 0)
                { Exito = false; Status = "Agregale al menos un producto."; return; }

            // The product ids are passed in the order they appear in the collection list.
            long id = TiendaWeb.GuardarColeccion(ColId, ColNombre, ColTitulo, ColSubtitulo,
                                                ColImagenPath, ColProductos.Select(p => p.ProductoId));
            Exito = id > 0;
            // The message depends on ColId: 0 means a new collection that was also added to the
            // menu.
            Status = id > 0 ? (ColId == 0 ? "Colección creada y agregada al menú."
                                          : "Colección guardada.")
                            : "No se pudo guardar la colección.";
            // The modal closes and the list reloads only on success. On failure the fields stay in
            // place for another try.
            if (Exito) { CerrarModalColeccion(); CargarColecciones(); }
        }

        [RelayCommand]
        private void EliminarColeccion(ColeccionWeb? c)
        {
            if (c == null) return;
            // The result of the delete is not checked, and the list reload and success message
            // follow regardless.
            TiendaWeb.EliminarColeccion(c.CollectionId);
            CargarColecciones();
            Exito = true; Status = "Colección eliminada del explorador.";
        }

        // =================================================================
        //  Personalizar tienda (Subida 2)
        // =================================================================

        partial void OnPestaniaChanged(int value)
        {
            AvisarPanel();
        }

        partial void OnVistaPreviaAbiertaChanged(bool value)
        {
            AvisarPanel();
        }

        partial void OnVistaPreviaOscuraChanged(bool value)
        {
            ActualizarVistaPrevia();
        }

        // -------------------- paleta y tipografía -------------------------

        partial void OnPaletaElegidaChanged(OpcionDiseno? value)
        {
            // The Elegida flag marks only the chosen palette, and a null value clears all of them.
            foreach (var p in Paletas) p.Elegida = (p == value);
            OnPropertyChanged(nameof(PaletaTexto));
            OnPropertyChanged(nameof(ElegidaEsPropia));
            OnPropertyChanged(nameof(TextoDuplicar));
            OnPropertyChanged(nameof(TextoEliminarTema));
            ActualizarVistaPrevia();
        }

        partial void OnFuenteElegidaChanged(OpcionDiseno? value)
        {
            // The fonts keep the same single-selection flag as the palettes.
            foreach (var f in Fuentes) f.Elegida = (f == value);
            // Cambio la tipografía base → todos los roles heredan.
            foreach (var r in Roles) r.Fuente = value;
            OnPropertyChanged(nameof(FuenteTexto));
            ActualizarVistaPrevia();
        }

        [RelayCommand]
        private void ElegirPaleta(OpcionDiseno? o)
        {
            if (o == null) return;
            // The theme is looked up and adjusted before PaletaElegida is set. The hook for
            // PaletaElegida updates the preview before the colours below are copied, so the final
            // ActualizarVistaPrevia call is what shows the new colours.
            var t = Tema.Por(o.Clave).Acomodado();
            PaletaElegida = o;
            ColorPrimario = t.Primario;
            ColorAcento = t.Acento;
            ColorFondo = t.Fondo;
            ColorSuperficie = t.Superficie;
            ColorTexto = t.TextoPrincipal;
            ColorTextoSec = t.TextoSecundario;
            PreviaOscuraAuto = true;
            ActualizarVistaPrevia();
        }

        [RelayCommand]
        private void ElegirFuente(OpcionDiseno? o)
        {
            if (o == null) return;
            FuenteElegida = o;
            // The roles are set here as well, because the toolkit runs OnFuenteElegidaChanged only
            // when the value differs. Choosing the current font again would otherwise leave the
            // roles untouched.
            foreach (var r in Roles) r.Fuente = o;
        }

        // -------------------- banners ------------------------------------

        partial void OnBannerIdChanged(long value)
        {
            OnPropertyChanged(nameof(TituloModalBanner));
        }

        [RelayCommand]
        private void NuevoBanner()
        {
            // The new banner is stored right away with Position equal to the current count, which
            // places it last. Its returned id becomes BannerId before the list reloads.
            BannerId = TiendaWeb.Guardar(CuentaEmpresa(),
                new BannerTienda { Position = Banners.Count });
            CargarBanners();
        }

        [RelayCommand]
        private void EditarBanner(BannerTienda? b)
        {
            if (b == null) return;
            DesencolarSecciones();
            BannerId = b.BannerId;
            // The wrapper is loaded before the handler is attached, so changes made while loading
            // do not reach CintilloBannersCambio.
            CintilloBanners.Cargar(b.Wrapper);
            CintilloBanners.PropertyChanged += CintilloBannersCambio;
            ActualizarSecciones();
            IsBusy = true;
        }

        // -------------------- formas de envío -----------------------------

        partial void OnEnvioIdChanged(long value)
        {
            OnPropertyChanged(nameof(TituloModalEnvio));
        }

        partial void OnEnvioTipoChanged(string value)
        {
            OnPropertyChanged(nameof(EnvioEsRetiro));
        }

        // -------------------- tema editable -------------------------------

        partial void OnTemaEditandoChanged(TemaPropio? oldValue, TemaPropio? newValue)
        {
            // The handler is removed from the old theme so its edits no longer refresh the
            // previews. A null new value only unsubscribes and leaves the previews as they are.
            if (oldValue != null) oldValue.PropertyChanged -= TemaEditandoCambio;
            if (newValue != null)
            {
                newValue.PropertyChanged += TemaEditandoCambio;
                ActualizarPreviasTema();
            }
        }

        partial void OnTemaEsNuevoChanged(bool value)
        {
            OnPropertyChanged(nameof(TituloModalTema));
        }

        // =================================================================
        //  Guardado de cada pestaña
        // =================================================================

        [RelayCommand]
        private void RestablecerPestania(string? tab)
        {
            // Each tab key reloads its saved section and position and discards unsaved edits. For
            // example, "caja" reloads deals/after. An unknown key sets a message without touching
            // Exito and returns early.
            switch (tab)
            {
                case "home":
                    CargarCintillos("home", "before", CintilloInicioAntes);
                    CargarCintillos("home", "after",  CintilloInicioDespues);
                    break;
                case "explorar":
                    CargarCintillos("explore", "before", CintilloExplorarAntes);
                    CargarCintillos("explore", "after",  CintilloExplorarDespues);
                    break;
                case "caja":
                    CargarCintillos("deals", "after", CintilloCaja);
                    break;
                case "cuenta":
                    CargarCintillos("account", "after", CintilloCuenta);
                    break;
                case "carrito":
                    CargarCintillos("cart", "after", CintilloCarrito);
                    break;
                case "footer":
                    // The footer comes from the footer/main text layout, the same key
                    // GuardarTextos writes.
                    CintilloFooter.Cargar(
                        Build.ParseWrapper(TiendaWeb.TextoLayout("footer", "main")));
                    break;
                case "diseno":
                    CargarDiseno();
                    break;
                default:
                    Status = "No sé qué pestaña es esa."; return;
            }
            Exito = true;
            Status = "Se quitaron los cambios sin guardar de esta pestaña.";
        }

        [RelayCommand]
        private void GuardarPaginas()
        {
            // Saving is refused only when all seven lists are empty, and one entry in any of them
            // is enough. The cover and the footer are not counted.
            if (CintilloInicioAntes.Count + CintilloInicioDespues.Count +
                CintilloExplorarAntes.Count + CintilloExplorarDespues.Count +
                CintilloCaja.Count + CintilloCuenta.Count + CintilloCarrito.Count == 0)
            {
                Exito = false;
                Status = "Indica la leyenda a mostrar en alguná subsección (Home + Explore + cM + Mi Cuenta + Carrito).";
                return;
            }

            // Each list is saved under the same section and position pair that RestablecerPestania
            // reads back.
            GuardarCintillos("home", "before", CintilloInicioAntes);
            GuardarCintillos("home", "after",  CintilloInicioDespues);
            GuardarCintillos("explore", "before", CintilloExplorarAntes);
            GuardarCintillos("explore", "after",  CintilloExplorarDespues);
            GuardarCintillos("deals", "after", CintilloCaja);
            GuardarCintillos("account", "after", CintilloCuenta);
            GuardarCintillos("cart", "after", CintilloCarrito);

            TiendaWeb.Settings.GridMaxLeale_EnviosVisibles = EnviosVisibles;

            Exito = true;
            Status = "Página inicial, explorador y subsecciones guardadas.";
        }

        [RelayCommand]
        private void GuardarTextos()
        {
            // Header, footer and checkout are each stored as JSON under the key "main".
            TiendaWeb.GuardarTextoLayout("header", "main", CintilloTienda.ToJson());
            TiendaWeb.GuardarTextoLayout("footer", "main", CintilloFooter.ToJson());
            TiendaWeb.GuardarTextoLayout("checkout", "main", CintilloPagar.ToJson());

            Exito = true; Status = "Cabecera y pie de página guardados.";
        }

        [RelayCommand]
        private void GuardarPortada()
        {
            GuardarCintillos("cover", "", CintilloPortada);
            Exito = true; Status = "Portada guardada.";
        }

        [RelayCommand]
        private void GuardarEmpresa()
        {
            if (BannerNombreTienda.Trim().Length == 0)
                { Exito = false; Status = "Pone el nombre de la tienda: es lo que ven los clientes."; return; }

            // Blank text is skipped, so the stored value stays. Otherwise EditarTexto returns the
            // text id, which is kept in IdTexto, and Value is updated.
            void Poner(ClaseValor cv, string? texto)
            {
                var t = (texto ?? "").Trim();
                if (t.Length > 0) { cv.IdTexto = TiendaWeb.EditarTexto(cv.IdTexto, t); cv.Value = t; }
            }

            var c = CuentaEmpresa();
            // The store name is written only while _cargando is false. The address and email are
            // always written.
            if (!_cargando) Poner(c.NameClaseValor, BannerNombreTienda);
            Poner(c.AddressClaseValor, BannerDireccion);
            Poner(c.EmailClaseValor, BannerEmail);
            var otros = (BannerOtros ?? "").Trim();
            // Unlike Poner, a blank value here clears the link by setting IdTexto to 0.
            c.ProvinciaGeoClaseValor.IdTexto = otros.Length == 0 ? 0
                : TiendaWeb.EditarTexto(c.ProvinciaGeoClaseValor.IdTexto, otros);
            AplicarCamposWhatsappEnCuenta();

            // The account is persisted as a banner only when an active store id is set.
            if (TiendaActivaId != 0)
                TiendaWeb.GuardarBannerTienda(TiendaActivaId, new BannerTienda { Account = c });

            Exito = true; Status = "Datos de la tienda guardados.";
        }

        [RelayCommand]
        private void GuardarDiseno()
        {
            // At least one of palette or font must be chosen.
            if (PaletaElegida == null && FuenteElegida == null)
            { Exito = false; Status = "Elige una paleta o una tipografía."; return; }

            if (PaletaElegida != null)
            {
                // Keys longer than five characters that end in "-prop" are stored as they are. The
                // four spellings of the classic key, and "-prop" itself, store
                // CintilloSombreado.Clave when it is active and the palette key otherwise. Any
                // other key, such as "oceano", falls back to "clasico".
                TiendaWeb.Settings.GridMaxLeale_TemaTienda =
                    (PaletaElegida.Clave.Length > 5 && PaletaElegida.Clave.EndsWith("-prop")) ?
                        PaletaElegida.Clave :
                    (PaletaElegida.Clave == "clasico" || PaletaElegida.Clave == "clásica" ||
                         PaletaElegida.Clave == "clasica" || PaletaElegida.Clave == "clásico" ||
                         PaletaElegida.Clave.EndsWith("-prop")) ?
                        (CintilloSombreado.Activo ? CintilloSombreado.Clave : PaletaElegida.Clave) :
                    "clasico";
                // When the key belongs to a custom theme, that theme's colours are encoded and
                // stored as well.
                var propia = Temas.PersonalizadoPorClave(PaletaElegida.Clave);
                if (propia != null)
                    TiendaWeb.Settings.GridMaxLeale_TemaColores = TemaPropio.Codificar(propia);
            }

            // Zero or a negative value leaves the stored width unchanged.
            if (AnchoMaxVersionPc > 0)
                TiendaWeb.Settings.GridMaxLeale_AnchoMaxVersionPc = AnchoMaxVersionPc;

            // This picks the tab whose theme becomes the store theme. A TabSeleccionada at or past
            // the end of EstiloSeleccionado is mapped through TemaBaseIndex. For example, with 3
            // styles, tab 3 uses TemaBaseIndex(3).
            int i = TabSeleccionada >= EstiloSeleccionado.Count
                ? TemaBaseIndex(TabSeleccionada) : TabSeleccionada;
            TemaPropio? temaHoja = null;
            // The loop indexes EstiloSeleccionado by k, so it needs at least TabKeys.Length
            // entries. Each tab is saved under design_ followed by its key.
            for (int k = 0; k < TabKeys.Length; k++)
            {
                var t = TemaPropio.Armar(EstiloSeleccionado[k], Roles, CintilloSombreado, Tintados);
                TiendaWeb.GuardarLayout($"design_{TabKeys[k]}",
                                      TemaPropio.Codificar(t));
                if (k == i) temaHoja = t;
            }

            // If the index matched no tab, temaHoja stays null and neither the company theme nor
            // the CSS variables are written.
            if (temaHoja != null)
            {
                GuardarTemaEmpresa(temaHoja);
                TiendaWeb.GuardarLayout("theme", temaHoja.CssVarsEfectivas());
            }

            Exito = true; Status = "Diseño guardado en la tienda.";
        }
    }
}
