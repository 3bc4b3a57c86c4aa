/*
 * Once the window has loaded, runs LoadFileOnStart of its DataContext, which must be an
 * SMLoggerViewModel.
 */
using SMLoggerFree.ViewModels;
using System.Windows;

namespace SMLoggerFree
{
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      ((SMLoggerViewModel)DataContext).LoadFileOnStart.Execute(null);
    }
  }
}
