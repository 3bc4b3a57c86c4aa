/*
 * Saves the shared settings to settings.xml when the application exits.
 */
using System.Windows;

namespace SMLoggerFree
{
  public partial class App : Application
  {
    private void Application_Exit(object sender, ExitEventArgs e)
    {
      SMLoggerFree.Data.Settings.Instance.Save();
    }
  }
}
