// Stand-in for gong-wpf-dragdrop (not served here): the drop target interfaces, a default handler
// that moves the dragged item inside its list, and the attached properties that turn dragging and
// dropping on for an ItemsControl. Only what SMLoggerFree uses.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
  public interface IDropInfo
  {
    object Data { get; }
    IEnumerable TargetCollection { get; }
    int InsertIndex { get; }
    DragDropEffects Effects { get; set; }
  }

  public interface IDropTarget
  {
    void DragOver(IDropInfo dropInfo);
    void Drop(IDropInfo dropInfo);
  }

  public class DefaultDropHandler : IDropTarget
  {
    public virtual void DragOver(IDropInfo dropInfo)
    {
      // In this stub, a drop is allowed only within the list the item came from.
      // gong-wpf-dragdrop's default handler also accepts items dragged from another list.
      if (dropInfo.TargetCollection is IList list && list.Contains(dropInfo.Data))
      {
        dropInfo.Effects = DragDropEffects.Move;
      }
    }

    public virtual void Drop(IDropInfo dropInfo)
    {
      IList list = (IList)dropInfo.TargetCollection;
      int oldIndex = list.IndexOf(dropInfo.Data);
      int newIndex = oldIndex < dropInfo.InsertIndex ? dropInfo.InsertIndex - 1 : dropInfo.InsertIndex;
      list.RemoveAt(oldIndex);
      list.Insert(newIndex, dropInfo.Data);
    }
  }

  public static class DragDrop
  {
    private class DropInfo : IDropInfo
    {
      public object Data { get; set; }
      public IEnumerable TargetCollection { get; set; }
      public int InsertIndex { get; set; }
      public DragDropEffects Effects { get; set; }
    }

    private static object draggedItem;
    private static Point dragStart;

    public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));
    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));
    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

    public static bool GetIsDragSource(DependencyObject target) => (bool)target.GetValue(IsDragSourceProperty);
    public static void SetIsDragSource(DependencyObject target, bool value) => target.SetValue(IsDragSourceProperty, value);
    public static bool GetIsDropTarget(DependencyObject target) => (bool)target.GetValue(IsDropTargetProperty);
    public static void SetIsDropTarget(DependencyObject target, bool value) => target.SetValue(IsDropTargetProperty, value);
    public static IDropTarget GetDropHandler(DependencyObject target) => (IDropTarget)target.GetValue(DropHandlerProperty);
    public static void SetDropHandler(DependencyObject target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

    private static void OnIsDragSourceChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
      ItemsControl control = (ItemsControl)target;
      control.PreviewMouseLeftButtonDown += (sender, args) =>
      {
        DependencyObject container = control.ContainerFromElement((DependencyObject)args.OriginalSource);
        draggedItem = container == null ? null : control.ItemContainerGenerator.ItemFromContainer(container);
        dragStart = args.GetPosition(control);
      };
      control.PreviewMouseMove += (sender, args) =>
      {
        Vector moved = args.GetPosition(control) - dragStart;
        if (args.LeftButton == MouseButtonState.Pressed && draggedItem != null
          && (System.Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || System.Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
          System.Windows.DragDrop.DoDragDrop(control, new DataObject(typeof(object), draggedItem), DragDropEffects.Move);
          draggedItem = null;
        }
      };
    }

    private static void OnIsDropTargetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
      ItemsControl control = (ItemsControl)target;
      control.AllowDrop = true;
      control.DragOver += (sender, args) =>
      {
        DropInfo info = MakeDropInfo(control, args);
        Handler(control).DragOver(info);
        args.Effects = info.Effects;
        args.Handled = true;
      };
      control.Drop += (sender, args) =>
      {
        Handler(control).Drop(MakeDropInfo(control, args));
        args.Handled = true;
      };
    }

    private static IDropTarget Handler(ItemsControl control)
    {
      return GetDropHandler(control) ?? new DefaultDropHandler();
    }

    // The item is inserted before the item under the mouse, or after it past its middle.
    private static DropInfo MakeDropInfo(ItemsControl control, DragEventArgs args)
    {
      DependencyObject container = control.ContainerFromElement((DependencyObject)args.OriginalSource);
      int index = container == null ? control.Items.Count : control.ItemContainerGenerator.IndexFromContainer(container);
      // This stub places every drop by the horizontal middle of the item under the mouse and draws
      // no adorner. The library follows the panel's orientation, using the vertical middle for
      // vertical lists, and shows an insertion adorner.
      if (container is FrameworkElement element && args.GetPosition(element).X > element.ActualWidth / 2)
      {
        index++;
      }
      return new DropInfo { Data = draggedItem, TargetCollection = control.ItemsSource, InsertIndex = index };
    }
  }
}
