/*
 * Defers a search of the view's visual tree for the title TextBox whose Tag is the given reminder
 * item, then focuses it and scrolls it into view.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class RecordatoriosView : UserControl
{
    public RecordatoriosView()
    {
        InitializeComponent();
    }

    /// <summary>Foco al campo Título del recordatorio recién añadido.</summary>
    private void Nuevo(ItemRecordatorio nuevo)
    {
        // Posting lets queued UI work run first, so the new item's TextBox can exist before the
        // scan.
        Dispatcher.UIThread.Post(() =>
        {
            // Tag is compared by reference, not equality.
            var titulo = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t =>
                t.Classes.Contains("rc-titulo") && ReferenceEquals(t.Tag, nuevo));
            titulo?.Focus();
            // If no box matched, nothing is focused or scrolled.
            if (titulo is null) return;
            titulo.BringIntoView();
        });
    }
}
