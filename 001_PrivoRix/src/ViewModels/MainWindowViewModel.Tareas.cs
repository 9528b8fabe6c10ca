using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using Colecciones = System.Collections.ObjectModel;

namespace PrivoRix.ViewModels
{
   // Carpeta de filtro de la vista Tareas: el panel izquierdo es solo
   // para filtrar (estado, tipo, prioridad, asignado...), no son tareas.
   public partial class CarpetaTarea : ObservableObject
   {
      // valor del filtro: la clave (período) o el valor del tipo.
      public string Clase { get; init; } = "periodo";
      public string Valor { get; init; } = "";
      public string Titulo { get; init; } = "";
      // clave del recurso de icono que se pinta en la carpeta.
      public string IconoKey { get; init; } = "IconTareas";
      public string Color { get; init; } = "#8E8E93";   // gris por defecto
      // indica si la carpeta muestra su recuento.
      public bool ConConteo { get; init; }

      /// <summary>
      /// These are observable so counts and the selected folder can change without rebuilding the
      /// folder list.
      /// </summary>
      [ObservableProperty] private int _conteo;
      [ObservableProperty] private bool _activa;

      // clave única por carpeta
      public string Clave => Clase + ":" + Valor;

      // la carpeta del tipo general es fija: no se puede eliminar.
      public bool EsFija => Clase == "tipo" && CrmTareas.EsGeneral(Valor);

      /// <summary>
      /// This assumes a running Application. A missing key, or a resource that is not a
      /// StreamGeometry, gives null rather than throwing.
      /// </summary>
      public StreamGeometry? Icono => Application.Current!.TryGetResource(
            IconoKey, null, out var r) ? r as StreamGeometry : null;
   }

   // Una fila del grid de Tareas.
   public class TareaFila
   {
      public TareaCrm T { get; init; } = new();
      public long Id => T.Id;
      public string Titulo => T.Titulo.Length > 0 ? T.Titulo : "Sin título";
      public string ClienteNombre => T.ClienteNombre;
      /// <summary>
      /// A missing client id is reported as 0, which TieneCliente treats as no client.
      /// </summary>
      public long ClienteId => T.ClienteId ?? 0;
      public bool EsLead => T.EsLead;
      /// <summary>
      /// A lead never counts as having a linked client, even when it carries a client id.
      /// </summary>
      public bool TieneCliente => !T.EsLead && (T.ClienteId ?? 0) > 0;
      /// <summary>
      /// This only checks the name, so a lead with a name still shows it.
      /// </summary>
      public bool ConCliente => T.ClienteNombre.Length > 0;
      public string Prioridad => T.Prioridad;
      public bool EsUrgente => T.Prioridad == "urgente";
      public bool EsAlta => T.Prioridad == "alta";
      public bool EsBaja => T.Prioridad == "baja";
      public string Tipo => T.Tipo;
      public bool ConTipo => T.Tipo.Length > 0;
      /// <summary>
      /// Day-month-year with a 24-hour time; empty when there is no due date.
      /// </summary>
      public string Vence => T.Vencimiento?.ToString("dd-MM-yyyy HH:mm") ?? "";
      /// <summary>
      /// Set by whoever builds the row; it is not derived from Vence.
      /// </summary>
      public bool Vencida { get; init; }
      public bool Completada => T.Completada;
      public bool Eliminada => T.Eliminada;
      /// <summary>
      /// Only tasks that are neither completed nor deleted count as pending.
      /// </summary>
      public bool Pendiente => !T.Completada && !T.Eliminada;
      public List<string> Asignados => T.Asignados;
      public bool ConAsignados => T.Asignados.Count > 0;
      // Atenúa la fila: completada < eliminada < lo demás.
      public double Opacidad => T.Eliminada ? 0.7 : T.Completada ? 0.55 : 1.0;
      // Tachado de título: completada o eliminada.
      public TextDecorationCollection? Tachado =>
            T.Completada || T.Eliminada ? TextDecorations.Strikethrough : null;
      // Color e icono del tipo; por defecto gris y el icono de etiquetas.
      public string TipoColor { get; init; } = "#8E8E93";
      public string TipoIconoKey { get; init; } = "IconEtiquetas";
      public StreamGeometry? TipoIcono => Application.Current!.TryGetResource(
            TipoIconoKey, null, out var r) ? r as StreamGeometry : null;
      // texto de la opción de borrar según el estado de la tarea.
      public string TextoBorrar => Eliminada ? "Eliminar permanentemente" : "Eliminar (queda en Eliminadas)";
   }

   // Mensaje del hilo de la tarea. Los míos se alinean a la derecha y los
   // ajenos a la izquierda.
   public class ComentarioFila
   {
      public bool EsMio { get; init; }
      public bool EsDeOtro => !EsMio;
      public string Usuario { get; init; } = "";
      /// <summary>
      /// Blank or whitespace-only names show "?"; otherwise the first character after trimming is
      /// upper-cased with invariant culture, so "  ana" becomes "A".
      /// </summary>
      public string Inicial => Usuario.Trim().Length > 0 ? Usuario.Trim()[..1].ToUpperInvariant() : "?";
      public string Mensaje { get; init; } = "";
      public string Cuando { get; init; } = "";
      public Avalonia.Layout.HorizontalAlignment Lado =>
            EsMio ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left;
   }

   // Fila de archivo adjunto del modal de tarea: nombre y detalle.
   public class AdjuntoFila
   {
      public long Id { get; init; }
      public string Nombre { get; init; } = "";
      public string Detalle { get; init; } = "";
   }

   // Usuario asignable en el modal de Tareas, marcado si está asignado.
   public partial class AsignableFila : ObservableObject
   {
      public string Nombre { get; init; } = "";
      [ObservableProperty] private bool _marcado;
   }

   // Una fila del gestor de tipos editables de tareas (modal).
   public class TipoFila
   {
      /// <summary>
      /// A placeholder type with id 0 keeps the derived properties from failing before T is set.
      /// </summary>
      public TipoTarea T { get; init; } = new(0, "", "", "", true, 0);
      public long Id => T.Id;
      public string Nombre => T.Nombre;
      public long Orden => T.Orden;
      public bool Activo => T.Activo;
      public string EstadoTexto => T.Activo ? "Tipo ACTIVO" : "Tipo DESACTIVADO";
      // "Tarea común" integrado: no se puede desactivar ni eliminar.
      public bool EsGeneral => CrmTareas.EsGeneral(T.Nombre);
      /// <summary>
      /// The built-in general type can never be removed.
      /// </summary>
      public bool SePuedeQuitar => !EsGeneral;
      public double Opacidad => T.Activo ? 1.0 : 0.55;
      public string Color => CrmTareas.HexColor(T.Color);
      public string ColorNombre =>
            CrmTareas.Colores.FirstOrDefault(c => c.Item1 == T.Color).Item2 ?? T.Color;
      // recurso del icono, o null si el nombre ya no existe
      public StreamGeometry? Icono => Application.Current!.TryGetResource(
            CrmTareas.RecursoIcono(T.Icono), null, out var r) ? r as StreamGeometry : null;
   }

   // Una opción del picker de iconos de catálogo (mostrada con su trazo).
   public class IconoOpcion
   {
      public string Sf { get; init; } = "";
      public string Etiqueta { get; init; } = "";
      public string Recurso { get; init; } = "IconEtiquetas";
      public StreamGeometry? Icono => Application.Current!.TryGetResource(
            Recurso, null, out var r) ? r as StreamGeometry : null;
      /// <summary>
      /// Controls that fall back to ToString display the label.
      /// </summary>
      public override string ToString() => Etiqueta;
   }

   // Una opción del picker de colores de catálogo, con su color en hex.
   public class ColorOpcion
   {
      public string Valor { get; init; } = "blue";
      public string Etiqueta { get; init; } = "Azul";
      public string Hex { get; init; } = "#007AFF";
      /// <summary>
      /// Controls that fall back to ToString display the label, not the internal value.
      /// </summary>
      public override string ToString() => Etiqueta;
   }
}
