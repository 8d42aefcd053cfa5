using System.Windows;
using Velopack;

namespace ValnoTia;

/// <summary>
/// Starts ValnoTia: the resident idle monitor in the tray, or with --verify the program's own checks.
/// A later launch hands its request to the running instance and ends.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    private static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int verify = Array.IndexOf(args, "--verify");
        if (verify >= 0)
        {
            if (verify + 1 == args.Length) return 1;
            app.Startup += async (_, _) =>
            {
                var startup = new RainCoordinator(app, null, () => { }, false);
                startup.MainWindow.Show();
                await Verification.RunAsync(startup, args[verify + 1]);
            };
            return app.Run();
        }

        bool fullScreen = !args.Contains("--background");
        using var instance = new SingleInstance("Jalbevik.ValnoTia");
        if (!instance.IsPrimary)
        {
            instance.NotifyAsync(fullScreen).GetAwaiter().GetResult();
            return 0;
        }
        app.Startup += (_, _) =>
        {
            var host = new IdleScreenHost(app);
            instance.Listen(request =>
            {
                if (request) app.Dispatcher.BeginInvoke(host.ShowNow);
            });
            host.Start(showNow: fullScreen);
        };
        return app.Run();
    }
}
