/*
 * The program's start. Main reads the command line: "--smoke" runs the self-check, "--private"
 * (or "-inprivate") opens the launch targets in private tabs, and every other argument becomes a
 * launch target through InternalRoutePolicy.FromArgument. Outside smoke mode one instance runs per
 * user: a second launch forwards its targets (and its private switch) to the first and exits, and
 * the first hands them to the window on the UI thread.
 */
using System.Windows;
using Microsoft.Win32;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.App;

public partial class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        var smoke = args.Any(arg => arg.Equals("--smoke", StringComparison.OrdinalIgnoreCase));
        var isPrivate = args.Any(arg => arg.Equals("--private", StringComparison.OrdinalIgnoreCase)
                                        || arg.Equals("-inprivate", StringComparison.OrdinalIgnoreCase));
        // Targets are resolved here, before forwarding, because FromArgument checks local paths
        // against this process's current folder.
        var targets = args.Where(arg => !arg.StartsWith("-", StringComparison.Ordinal))
            .Select(InternalRoutePolicy.FromArgument)
            .OfType<string>()
            .ToList();
        using var guard = new SingleInstanceGuard();
        // A private launch sends "--private" as its first line, so the running window opens the targets private.
        if (!smoke && !guard.TryAcquire() && SingleInstanceGuard.Forward(string.Join("\n", isPrivate ? targets.Prepend("--private") : targets)))
        {
            return 0;
        }

        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.InitializeComponent();
        ThemeService.Apply(ThemeMode.Light);
        SystemEvents.UserPreferenceChanged += (_, _) => ThemeService.OnSystemPreferenceChanged(app);
        var window = new MainWindow(smoke, targets, isPrivate);
        // The guard raises this on a pool thread; the window is only touched on the UI thread.
        guard.ActivationRequested += text => app.Dispatcher.BeginInvoke(() => window.ActivateFromSecondInstance(text));
        return app.Run(window);
    }
}
