/*
 * Shows a chosen plan and a seven-day forecast grid as soon as the view is built, then improves
 * the chosen plan in the background with live weather. Cargar fills Opcion1 from Db.PlanFinDe and
 * draws one card per day into ForecastPanel. CargarConClima may later replace that plan if weather
 * is configured. Opcion1.DataContext is the shared state: the click handlers read it to save,
 * print, open or fill the plan, or swap it for another option. Personalizar_Click opens a wizard
 * dated after the next Saturday, and PlanAIText turns a plan into a short summary text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PrivoRix.Views
{
    public partial class MiJornadaView : UserControl
    {
        /// <summary>
        /// Gives Spanish (Argentina) weekday names for the "dddd d" headers.
        /// </summary>
        private static readonly CultureInfo esAr = new("es-AR");

        public MiJornadaView()
        {
            AvaloniaXamlLoader.Load(this);
            Cargar();
            // The weather refinement is not awaited, so the quick plan from Cargar shows first and
            // is overwritten only when the call completes.
            _ = CargarConClima();
        }

        // ── 1) Muestra forecast en grade (carga rápida) ──────────────
        private void Cargar()
        {
            var dias = Db.PlanFinDe();
            // DayOfWeek cast gives 0 for Sunday through 6 for Saturday; the grid math relies on
            // this numbering.
            int hoy = (int)DateTime.Now.DayOfWeek;

            Opcion1.DataContext = ArmarPlan(dias, hoy);                    // elegida + clima estimado

            // reemplaza las otras 2 opciones con el forecast en grade
            if (OpcionesList.ItemsSource is IList<Opcion> opciones)
                ArmarGradeOpciones(opciones, hoy);
        }

        // ── 2) Forecast en grade: máx 2 cols desktop / 1 col móvil · 3 pisos compactos ──
        private void ArmarGradeOpciones(IList<Opcion> opciones, int hoyDow)
        {
            var panel = this.FindControl<WrapPanel>("ForecastPanel");
            // Clearing first keeps repeated calls from stacking duplicate cards; with no panel,
            // cards are built but never shown.
            panel?.Children.Clear();

            // Today is read again here, so the hoyDow argument does not affect the result.
            int hoy = (int)DateTime.Now.DayOfWeek;

            // desde el sábado SIGUIENTE: los 7 días a partir de ese sábado
            int desde = hoy == 6 ? 13 : 6;

            // i is a day index on the same scale as hoy. On a Wednesday (3), desde is 6, so i runs
            // 6..12, giving dates today+3..today+9 (Saturday to Friday) and dow 6,0,1..5. On a
            // Saturday, desde is 13, so the grid starts a full week ahead.
            for (int i = desde; i <= desde + 6; i++)
            {
                var dt = DateTime.Now.Date.AddDays(i - hoy);
                int dow = i % 7;
                // Only the first option with a matching weekday is used; days without one get a
                // placeholder card showing a dash.
                var op = opciones.FirstOrDefault(o => o.Dow == dow)
                         ?? new Opcion { Dow = dow, Fecha = dt, Nombre = dt.ToString("dddd d", esAr), Pisos = "—" };
                bool finde = dow == 0 || dow == 6; // dom o sáb = más grande

                var border = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10),
                    Width = panel?.Width > 220 ? 300 : double.NaN, // anchos compactos en desktop
                    Margin = new Thickness(0, 0, 10, 10),
                    Background = finde
                        ? (IBrush)new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xC8, 0x00))
                        : (IBrush)new SolidColorBrush(Color.FromArgb(0x14, 0x4F, 0x9E, 0xFF)),
                    BorderBrush = Application.Current!.Resources["TorrenexBorderBrush"] as IBrush,
                    BorderThickness = new Thickness(1)
                };

                var sp = new StackPanel { Spacing = 6 };
                sp.Children.Add(new TextBlock
                {
                    Text = op.Fecha.ToString("dddd d", esAr).ToUpper(),
                    FontSize = finde ? 15 : 13,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = finde ? new SolidColorBrush(Color.Parse("#FFC800"))
                                        : new SolidColorBrush(Color.Parse("#4F9EFF"))
                });

                if (op.ClimaIcono != "")
                {
                    sp.Children.Add(new TextBlock
                    {
                        Text = op.ClimaTexto,
                        FontSize = finde ? 15 : 12,
                        Opacity = 0.85,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    });
                    // The second line shows a sunrise emoji when the icon is the sun and a sun
                    // otherwise, followed by the current city.
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"{(op.ClimaIcono == "☀️" ? "🌅 " : "☀️ ")}{op.CiudadActual}",
                        FontSize = 11,
                        Opacity = 0.6
                    });
                }

                sp.Children.Add(new TextBlock
                {
                    Text = op.Pisos,
                    FontSize = finde ? 12 : 11,
                    Opacity = 0.85,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });

                border.Child = sp;
                panel?.Children.Add(border);
            }
        }

        // ── 3) Refina con el clima real de hoy ────────────────────────
        private async Task CargarConClima()
        {
            var p = Config.Perfil;
            // Without weather enabled, an API key and a city, the plan from Cargar stays in place.
            if (!p.UsarWeather || string.IsNullOrWhiteSpace(p.WeatherKey)
                || string.IsNullOrWhiteSpace(p.Ciudad)) return;

            var cli = await Weather.Actual(p.Ciudad, p.WeatherKey);
            // A failed lookup also leaves the quick plan untouched.
            if (cli is null) return;

            // A second city is queried only when it is set and differs from the main city,
            // ignoring case; its summary is appended to the suggestion on a new line.
            if (!string.IsNullOrEmpty(p.ChacarasCiudad)
                && !string.Equals(p.Ciudad, p.ChacarasCiudad, StringComparison.OrdinalIgnoreCase))
            {
                var ch = await Weather.Actual(p.ChacarasCiudad, p.WeatherKey);
                if (ch is not null) cli.Sugerencia += $"\nChacras ({ch.Ciudad}): {ch.TextoCorto}, {ch.TempMax:0}°";
            }

            int hoy = (int)DateTime.Now.DayOfWeek;
            // The refined plan comes from Config.PlanSemanal, not from the Db.PlanFinDe data used
            // at load.
            var plan = Recomendador.Plan(Config.PlanSemanal, hoy, cli);
            Opcion1.DataContext = plan;
        }

        // ── 4) Plan personalizado desde el día siguiente al próximo sábado ──
        private void Personalizar_Click(object? sender, RoutedEventArgs e)
        {
            var hoy = DateTime.Now.Date;
            // Example: on a Thursday (4), (6-4+7)%7 = 2. On a Saturday the result is 0 and becomes
            // 7, so the following Saturday is used and planning starts on the Sunday after it.
            int diasHastaSabado = ((int)DayOfWeek.Saturday - (int)hoy.DayOfWeek + 7) % 7;
            if (diasHastaSabado == 0) diasHastaSabado = 7;
            var fechaDesde = hoy.AddDays(diasHastaSabado + 1);

            Nav.Ir(new WizardView(
                onGuardar: plan =>
                {
                    // An empty or missing plan shows a notice and returns without navigating, so
                    // the wizard stays on screen.
                    if (plan == null || plan.planes.Count == 0)
                    {
                        _ = Msg.Info("Plan", "No se encontraron pedidos en el sistema apartir del dia siguiente al ultimo sabado.").ShowDialog();
                        return;
                    }
                    string texto = PlanAIText(plan);
                    Dialogo.Mostrar("Plan — Próximo fin de semana", texto);
                    Nav.Ir(new HomeView());
                },
                onCancelar: () => Nav.Ir(new HomeView()),
                fechaPlanificacion: fechaDesde
            ));
        }

        // ── 5) Elegir este plan (guarda el plan + imprime) ──
        private async void Elegir_Click(object? sender, RoutedEventArgs e)
        {
            var plan = Opcion1.DataContext as Plan;
            // This also catches a DataContext that is not a Plan, because the cast then gives
            // null.
            if (plan?.planes == null)
            {
                var msj = Msg.Info("Plan", "No hay un plan válido para elegir.");
                await msj.ShowDialog(this.VentanaPadre());
                return;
            }

            // Option lists with null pedidos add nothing to the count shown in the confirmation.
            var cantidadPlanes = plan?.planes?.Sum(x => x.pedidos?.Count) ?? 0;

            var confirm = Msg.Si("Confirmar plan", $"Se asignaran estados 'PLANIFICADO' a todos los {cantidadPlanes}) pedidos del plan elegido. ¿Continuar?");
            // Any result other than true, including closing the dialog, aborts before saving.
            if (await confirm.ShowDialog<bool>(this.VentanaPadre()) != true) return;

            // Guardar y mandar a imprimir
            Db.GuardarDiaRutaJson(plan);
            // Printing runs only after the plan has been saved.
            Db.ImprimirDiaRutaJson(plan);

            await Msg.Info("OK", "Plan elegido y almacenado. Se mandó a imprimir.").ShowDialog(this.VentanaPadre());
        }

        // ── 5c) Recorrido del día elegido ───────────
        private void Abrir_Click(object? sender, RoutedEventArgs e)
        {
            var plan = Opcion1.DataContext as Plan;
            // A missing plan is passed on as null to Recorrido.Desde.
            Nav.Ir(new PlanJsonView(Recorrido.Desde(plan), onCancelar: () => Nav.Ir(new HomeView())));
        }

        // ── Extrae la ventana padre para los diálogos modales ─────────
        private Window? VentanaPadre() => this.GetVisualRoot() as Window;

        private void Llenadora_Click(object? sender, RoutedEventArgs e)
        {
            // Only an explicit true enables this; false or null does nothing.
            if (LlenadoraService.EsLlenadora != true)
                return;

            if (Opcion1.DataContext is not Plan plan)
            {
                _ = Msg.Info("Plan", "No hay un plan válido para llenar.").ShowDialog();
                return;
            }

            Nav.Ir(new LlenadoraView(plan));
        }


        private void OpcionElegida_Click(object? sender, RoutedEventArgs e)
        {
            // The button's Tag must be a weekday number stored as a string; anything else is
            // ignored.
            if (sender is not Button btn || btn.Tag is not string dow || !int.TryParse(dow, out var d)) return;
            var opciones = OpcionesList.ItemsSource as IList<Opcion>;
            var item = opciones?.FirstOrDefault(p => p.Dow == d);
            Plan? plan = item?.Plan;

            if (plan != null)
            {
                // The mark flips on each click of an option that has a plan, and only the clicked
                // button keeps the "elegida" class.
                if (item != null) item._marcase = !item._marcase;

                foreach (var b in OpcionesWrap.Children.OfType<Button>())
                {
                    bool v = b == btn;
                    b.Classes.Set("elegida", v);
                }
            }

            // If no option matches or it has no plan, this sets null and clears the displayed
            // plan.
            Opcion1.DataContext = plan ?? item?.Plan;

        }

        // ── Plan → texto (mismo formato que PlanLiveView.PlanToText) ──
        public static string PlanAIText(Plan? plan)
        {
            if (plan == null) return "";

            // Falls back to summed distances, adding the return leg for routes with
            // cliente_de_vuelta. Example: 10 km plus 10 km with a 5 km return gives 25 km.
            double total = plan.total_km
                ?? plan.planes?.Sum(p => (p.cliente_de_vuelta ? p.distKm + p.retornoKm : p.distKm)) ?? 0;
            // Without stored hours, 20 km/h is assumed, so 25 km gives 1.25 hours, printed as 1.3.
            double horas = plan.total_horas ?? (total > 0 ? total / 20.0 : 0);
            var regiones = plan.regiones_orden_recomendado ?? new();
            // Routes with null pedidos count as empty, so the total counts only real orders.
            var pedidos = plan.planes?.SelectMany(p => p.pedidos ?? new()).ToList() ?? new();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("📋 Plan generado");
            sb.AppendLine($"🕰 Modo: {plan.modo}");
            sb.AppendLine($"📍 Regiones: {regiones.Count}");
            sb.AppendLine($"📦 Pedidos: {pedidos.Count}");
            sb.AppendLine($"🛣 Km: {total:0}");
            sb.AppendLine($"🕐 Horas: {horas:0.0}");
            sb.AppendLine();
            sb.AppendLine("🗓 Orden:");
            // Regions are joined in the recommended order; an empty list leaves a blank line.
            sb.AppendLine(string.Join(" → ", regiones));
            return sb.ToString();
        }
    }
}
