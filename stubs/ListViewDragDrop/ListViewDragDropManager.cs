// STAND-IN for the ListViewDragDropManager library (not served by any registry here): dragging a
// row of a ListView onto another row moves the item in the bound ObservableCollection and raises
// ProcessDrop. The drag shows the dragged row at DragAdornerOpacity while ShowDragAdorner is on.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public sealed class ListViewDragDropManager<T> where T : class
{
    private ListView listView;
    private int dragIndex = -1;
    private Point start;

    public ListViewDragDropManager(ListView listView)
    {
        ListView = listView;
    }

    public event EventHandler ProcessDrop;

    public bool ShowDragAdorner { get; set; }

    public double DragAdornerOpacity { get; set; } = 0.7;

    public ListView ListView
    {
        get
        {
            return listView;
        }
        set
        {
            if (listView != null)
            {
                listView.PreviewMouseLeftButtonDown -= OnMouseDown;
                listView.PreviewMouseMove -= OnMouseMove;
                listView.Drop -= OnDrop;
            }
            listView = value;
            if (listView != null)
            {
                listView.AllowDrop = true;
                listView.PreviewMouseLeftButtonDown += OnMouseDown;
                listView.PreviewMouseMove += OnMouseMove;
                listView.Drop += OnDrop;
            }
        }
    }

    private int IndexAt(Point point)
    {
        var hit = listView.InputHitTest(point) as DependencyObject;
        while (hit != null && !(hit is ListViewItem))
        {
            hit = VisualTreeHelper.GetParent(hit);
        }
        return hit == null ? -1 : listView.ItemContainerGenerator.IndexFromContainer(hit);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        start = e.GetPosition(listView);
        dragIndex = IndexAt(start);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        Vector moved = e.GetPosition(listView) - start;
        if (e.LeftButton != MouseButtonState.Pressed || dragIndex < 0
            || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
        {
            return;
        }
        var row = listView.ItemContainerGenerator.ContainerFromIndex(dragIndex) as UIElement;
        double opacity = row != null ? row.Opacity : 1;
        if (row != null && ShowDragAdorner)
        {
            row.Opacity = DragAdornerOpacity;
        }
        DragDrop.DoDragDrop(listView, listView.Items[dragIndex], DragDropEffects.Move);
        if (row != null)
        {
            row.Opacity = opacity;
        }
        dragIndex = -1;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        var items = listView.ItemsSource as ObservableCollection<T>;
        var item = e.Data.GetData(typeof(T)) as T;
        if (items == null || item == null)
        {
            return;
        }
        int from = items.IndexOf(item);
        int to = IndexAt(e.GetPosition(listView));
        if (to < 0)
        {
            to = items.Count - 1;
        }
        if (from >= 0 && from != to)
        {
            items.Move(from, to);
            ProcessDrop?.Invoke(this, EventArgs.Empty);
        }
    }
}
