using System.Windows;

namespace Md2DocxWpf;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var updateService = UpdateService.CreateDefault();
        if (updateService.TryGetPendingUpdate(out var pending))
        {
            try
            {
                // The updater script waits for this process to exit, copies the payload in and restarts the program.
                updateService.StartUpdater(pending);
                Shutdown();
                return;
            }
            catch (Exception ex)
            {
                updateService.WriteLog($"Failed to start updater: {ex.Message}");
            }
        }

        new MainWindow(updateService).Show();
    }
}
