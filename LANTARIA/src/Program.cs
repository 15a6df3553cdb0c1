/*
 * Picks one of three start modes from the arguments: an update preflight check, brand asset
 * generation, or the normal desktop window. The preflight runs local checks, then runs the engine
 * with the same flag and report path and returns the engine's exit code. Normal runs hold a named
 * mutex so only one window is open.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LantaRia.Update;

namespace LantaRia.Desktop;

internal static class DesktopApplication
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Any exception, including a failed start or a timeout, ends in the catch, which writes an
        // unhealthy report to args[1] and sets exit code 1.
        if (args.Length >= 2 && args[0] == "--update-preflight")
        {
            try
            {
                SoftwareChecks.VerifyRuntime(AppContext.BaseDirectory);
                ManifestVerifier.Embedded();
                var logo = Brand.Logo(false);
                logo.Measure(new Size(210, 50));
                logo.Arrange(new Rect(0, 0, 210, 50));
                var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LANTARIA.Engine.exe"))
                {UseShellExecute = false, CreateNoWindow = true};
                info.ArgumentList.Add("--update-preflight");
                info.ArgumentList.Add(args[1]);
                using var probe = System.Diagnostics.Process.Start(info) ?? throw new IOException();
                // The engine gets 20 seconds; after that, its whole process tree is killed and the
                // run counts as failed.
                if (!probe.WaitForExit(20000)) { probe.Kill(true); throw new IOException(); }
                Environment.ExitCode = probe.ExitCode;
            }
            catch { File.WriteAllText(args[1], "{\"healthy\":false,\"spoolFormat\":1}"); Environment.ExitCode = 1; }
            return;
        }
        if (args.Length >= 2 && args[0] == "--generate-brand") { Brand.Generate(args[1]); return; }
        bool preview = args.Contains("--preview") || args.Contains("--screenshot"); var createdNew = true;
        // Preview and screenshot runs skip the mutex, and createdNew stays true for them, so they
        // can run beside an open window.
        using var mutex = preview ? null : new System.Threading.Mutex(true, @"Local\LantaRia-Desktop-UI", out createdNew);
        // A second normal start signals the running window and exits.
        if (!createdNew) { WindowActivation.Send(); return; }
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            // Marking the error handled keeps the application running.
            e.Handled = true;
            // Never show provider/HTML/query text, paths, certificate material, or tokens.
            MessageBox.Show("Не удалось выполнить действие. Записи сохранены. Попробуйте ещё раз.", "LANTARIA");
        };
        var window = new MainWindow(args.Contains("--preview") || args.Contains("--screenshot"));
        var screenshot = Array.IndexOf(args, "--screenshot");
        // Without a path after --screenshot, this falls through and shows the preview window. With
        // OnExplicitShutdown, the Shutdown call is what ends the screenshot run.
        if (screenshot >= 0 && screenshot + 1 < args.Length) { window.SetPreviewTheme(args.Contains("--dark")); window.SavePreview(args[screenshot + 1]); app.Shutdown(); }
        else app.Run(window);
    }
}
