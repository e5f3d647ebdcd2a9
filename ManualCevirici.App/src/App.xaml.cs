/*
 * Starts the WPF app by logging any unhandled UI-thread exception to Data/application-error.txt,
 * then opening MainWindow with the command-line arguments; DispatcherProgress routes progress
 * reports onto a dispatcher thread.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ManualCevirici.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, error) =>
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Data");
            Directory.CreateDirectory(folder);
            // WriteAllText overwrites, so only the latest error is kept.
            File.WriteAllText(Path.Combine(folder, "application-error.txt"), error.Exception.ToString());
            // Marking it handled keeps the application running after the message.
            error.Handled = true;
            MessageBox.Show("Uygulama bir hata ile karşılaştı. Ayrıntı Data/application-error.txt dosyasına kaydedildi.", "Manual Çevirici");
        };
        var window = new MainWindow(e.Args);
        MainWindow = window;
        window.Show();
    }
}

public sealed class DispatcherProgress<T>(Dispatcher owner, Action<T> update) : IProgress<T>
{
    public void Report(T value)
    {
        // Reports arriving during or after shutdown are dropped.
        if (owner.HasShutdownStarted || owner.HasShutdownFinished) return;
        // Runs synchronously on the owner thread; otherwise queues at Background priority.
        if (owner.CheckAccess()) update(value);
        else owner.BeginInvoke(DispatcherPriority.Background, () => update(value));
    }
}
