using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.Services.EnvioDocumento;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>Qué ofrece el botón "Ver" de una ficha o un documento: ver, descargar, enviar por WhatsApp, llamar o enviar por correo. Cada canal aparece solo si se le da.</summary>
public sealed class OpcionesEnvio
{
	/// <summary>La palabra del botón: <c>Ver documento</c> por defecto.</summary>
	public string TextoVer { get; init; } = "Ver documento";

	/// <summary>Abrir el documento o la ficha.</summary>
	public Func<Task>? Ver { get; init; }

	/// <summary>Guardar el documento en Descargas.</summary>
	public Func<Task>? Descargar { get; init; }

	/// <summary>Enviarlo por WhatsApp al número dado; sin número (<c>null</c>) cuando la ficha no tiene ninguno válido.</summary>
	public Func<string?, Task>? WhatsApp { get; init; }

	/// <summary>Los teléfonos de la ficha, para WhatsApp y para llamar.</summary>
	public IReadOnlyList<string> Telefonos { get; init; } = Array.Empty<string>();

	/// <summary>Ofrecer llamar a cada teléfono de la ficha.</summary>
	public bool Llamar { get; init; }

	/// <summary>Enviarlo por correo con uno de los servicios de <see cref="EnvioDocumento.Servicios"/>.</summary>
	public Func<ServicioCorreo, Task>? Correo { get; init; }

	/// <summary>El correo del cliente en la ficha (vacío si no lo tiene).</summary>
	public string Email { get; init; } = "";
}

/// <summary>Los menús del botón "Ver", en todas las capturas: documentos y fichas los usan igual.</summary>
public static class MenuEnvio
{
	/// <summary>El logo del servicio: Gmail, Outlook o Yahoo; para los demás, el del equipo (Apple en Mac).</summary>
	public static Control? Logo(ServicioCorreo s)
	{
		var (clave, color) = s switch
		{
			ServicioCorreo.Gmail => ("LogoGmail", Paleta.LogoGmail),
			ServicioCorreo.OutlookEscritorio or ServicioCorreo.OutlookWeb => ("LogoOutlook", Paleta.LogoOutlook),
			ServicioCorreo.Yahoo => ("LogoYahoo", Paleta.LogoYahoo),
			_ => (OperatingSystem.IsMacOS() ? "LogoApple" : "LogoComputador", Paleta.Telefono),
		};
		// A missing resource, or one that is not a Geometry, gives null and the item shows without
		// an icon.
		if (Avalonia.Application.Current?.TryGetResource(clave, null, out var r) == true && r is Geometry g)
			return new PathIcon { Data = g, Width = 15, Height = 15, Foreground = color };
		return null;
	}

	/// <summary>El menú de correo: el destinatario, un separador y los servicios de <see cref="EnvioDocumento.Servicios"/> con su logo.</summary>
	public static void MostrarCorreo(Control ancla, OpcionesEnvio o)
	{
		if (o.Correo == null) return;
		var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
		// Disabled, so it only shows the recipient. Trim makes a whitespace-only address count as
		// none.
		menu.Items.Add(new MenuItem { Header = o.Email.Trim().Length > 0 ? "Para: " + o.Email.Trim() : "Sin correo en la ficha: lo escribes en el mensaje", IsEnabled = false });
		menu.Items.Add(new Separator());
		foreach (var (s, nombre) in EnvioDocumento.Servicios())
		{
			var entrada = new MenuItem { Header = nombre, Icon = Logo(s) };
			entrada.Click += async (_, _) =>
			{
				// Runs after this method has returned, so failures are caught and logged inside
				// the handler.
				try { await o.Correo(s); }
				catch (Exception ex) { Bitacora.Escribir("MenuEnvio.Correo: " + nombre, ex); }
			};
			menu.Items.Add(entrada);
		}
		menu.ShowAt(ancla);
	}

	/// <summary>WhatsApp: sin teléfonos válidos o con uno solo, envía directo; con varios, muestra un menú con uno por número.</summary>
	public static async Task MostrarWhatsApp(Control ancla, OpcionesEnvio o)
	{
		if (o.WhatsApp == null) return;
		// NumeroWsp only filters; the phone is kept as written, both for the label and for the
		// callback.
		var numeros = new List<string>();
		foreach (var t in o.Telefonos)
			if (EnvioDocumento.NumeroWsp(t) != null) numeros.Add(t);
		// Covers only the direct sends; the menu entries below log their own failures when
		// clicked.
		try
		{
			if (numeros.Count == 0) { await o.WhatsApp(null); return; }
			if (numeros.Count == 1) { await o.WhatsApp(numeros[0]); return; }
		}
		catch (Exception e) { Bitacora.Escribir("MenuEnvio.WhatsApp", e); return; }
		// Reached only with two or more valid numbers.
		var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
		foreach (var tel in numeros)
		{
			var entrada = new MenuItem { Header = "WhatsApp a " + tel };
			entrada.Click += async (_, _) =>
			{
				try { await o.WhatsApp(tel); }
				catch (Exception e) { Bitacora.Escribir("MenuEnvio.WhatsApp: " + tel, e); }
			};
			menu.Items.Add(entrada);
		}
		menu.ShowAt(ancla);
	}

	/// <summary>Despliega el menú bajo <paramref name="ancla"/>.</summary>
	public static void Mostrar(Control ancla, OpcionesEnvio o)
	{
		var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
		void Item(string texto, Func<Task> accion, ItemsControl? dentro = null, Control? icono = null)
		{
			var it = new MenuItem { Header = texto, Icon = icono };
			// Click handlers are async void, so a failure is logged here instead of escaping to
			// the UI thread.
			it.Click += async (_, _) =>
			{
				try { await accion(); }
				catch (Exception e) { Bitacora.Escribir("MenuEnvio: " + texto, e); }
			};
			if (dentro != null) dentro.Items.Add(it); else menu.Items.Add(it);
		}
		if (o.Ver != null) Item(o.TextoVer, o.Ver);
		if (o.Descargar != null) Item("Descargar (en " + Carpetas.DescargasNombre + ")", o.Descargar);
		// Un ítem por teléfono válido; sin ninguno, uno sin número.
		if (o.WhatsApp != null)
		{
			// Only adds a separator after earlier items, so the menu never starts with one.
			if (menu.Items.Count > 0) menu.Items.Add(new Separator());
			var numeros = 0;
			foreach (var tel in o.Telefonos)
				if (EnvioDocumento.NumeroWsp(tel) != null)
				{
					Item("WhatsApp a " + tel, () => o.WhatsApp!(tel));
					numeros++;
				}
			if (numeros == 0) Item("WhatsApp (elegir contacto)", () => o.WhatsApp(null));
		}
		if (o.Llamar)
			foreach (var tel in o.Telefonos)
			{
				var n = tel;
				// Keeps only digits and '+' for the tel: URI, so "+34 600 12 34" opens
				// "tel:+346001234". Every phone is offered here, not only those that pass the
				// WhatsApp check.
				Item("Llamar a " + n, () => { Plataforma.AbrirEnSistema("tel:" + new string(Array.FindAll(n.ToCharArray(), c => char.IsDigit(c) || c == '+'))); return Task.CompletedTask; });
			}
		// El correo: un submenú con un servicio por ítem, cada uno con su logo.
		if (o.Correo != null)
		{
			if (menu.Items.Count > 0) menu.Items.Add(new Separator());
			var correo = new MenuItem { Header = o.Email.Trim().Length > 0 ? "Correo a " + o.Email.Trim() : "Correo (escribir destinatario)" };
			// Disabled title row at the top of the submenu.
			correo.Items.Add(new MenuItem { Header = "¿Con qué servicio?", IsEnabled = false });
			foreach (var (s, nombre) in EnvioDocumento.Servicios())
				Item(nombre, () => o.Correo(s), correo, Logo(s));
			menu.Items.Add(correo);
		}
		// With nothing to offer, no empty flyout is shown.
		if (menu.Items.Count == 0) return;
		menu.ShowAt(ancla);
	}
}
