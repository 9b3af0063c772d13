// The notification-area icon and its menu are Windows' and are not rebuilt here: the console stands
// in for them. Log lines and balloons are written to it; a typed "restart" is the menu's Restart,
// "exit" (or Ctrl+C) its Exit.
namespace ObteZa.Tray;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (!TraySingletonLock.TryAcquire(out var singleton) || singleton is null)
        {
            // Another tray runs for this user and state folder: wake it and leave.
            TraySingletonLock.NotifyExistingInstance();
            return 0;
        }

        using (singleton)
        {
            if (args.Length < 3 || !int.TryParse(args[2], out var port))
            {
                Console.Error.WriteLine("Usage: ObteZa.Tray <node> <server-script> <port>");
                return 2;
            }

            Action<string> log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
            Action<string, string> balloon = (title, text) => log($"[balloon] {title}: {text}");
            using var controller = StartTray(args[0], args[1], port, log, balloon);
            singleton.StartNotificationListener(
                () => balloon("ObteZa is already running", $"Tray state: {controller.State}."));

            using var exit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                exit.Set();
            };
            // End of input only stops reading commands; the tray runs on until Exit.
            new Thread(() =>
            {
                while (Console.ReadLine() is { } command)
                {
                    if (command.Trim() == "restart")
                    {
                        _ = controller.RestartAsync();
                    }
                    else if (command.Trim() == "exit")
                    {
                        exit.Set();
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            exit.Wait();
            log("Exiting.");
            return 0;
        }
    }

    /// <summary>
    /// Creates the tray's parts for the given server and sets them going.
    /// </summary>
    internal static TrayController StartTray(
        string nodePath,
        string serverScriptPath,
        int port,
        Action<string> log,
        Action<string, string> balloon)
    {
        // The script is the legacy server script, so a config.json beside it is the third place.
        var settings = TraySettings.Load(() => serverScriptPath);
        var scriptDirectory = Path.GetDirectoryName(Path.GetFullPath(serverScriptPath))!;
        var launch = new RuntimeLaunchConfiguration(
            ServerScriptPath: serverScriptPath,
            NodePath: nodePath,
            WorkingDirectory: scriptDirectory,
            RuntimeRoot: scriptDirectory,
            StateRoot: TraySingletonLock.ResolveStateRoot(),
            Version: "bootstrap",
            IsLegacy: true);
        var controller = new TrayController(settings, launch, port, log, balloon);
        controller.Start();
        return controller;
    }
}
