/*
 * This is the tray executable's entry point. Recognised command-line forms go to
 * ServiceControlCommand and return its exit code, and any other argument except --background
 * returns 2. Otherwise a per-user named event keeps one tray per Windows user, and a second start
 * only signals the first.
 */
using System.Security.Principal;

namespace PritaLio.Tray;

internal static class Program
{
    internal const string BackgroundArgument = "--background";

    /// <summary>
    /// With one of ServiceControlCommand's argument forms (the tray starts itself elevated with them), runs that
    /// command and returns its exit code; otherwise starts the tray once per Windows user.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Each parser is tried in turn, and the first that recognises the arguments runs its
        // command; the tray UI is not started in that case.
        if (ServiceControlCommand.TryParse(args, out var enable))
            return ServiceControlCommand.Execute(enable);
        if (ServiceControlCommand.TryParseFailoverMode(args, out var mode))
            return ServiceControlCommand.ExecuteFailoverMode(mode);
        if (ServiceControlCommand.TryParseTrafficMode(args, out mode))
            return ServiceControlCommand.ExecuteTrafficMode(mode);
        if (ServiceControlCommand.TryParseCreateCustomerCode(args, out var resultPath, out var accessTokenPath, out var recoverStalePair))
            return ServiceControlCommand.ExecuteCreateCustomerCode(resultPath, accessTokenPath, recoverStalePair);
        if (ServiceControlCommand.TryParseRevokeCustomerPair(args, out accessTokenPath))
            return ServiceControlCommand.ExecuteRevokeCustomerPair(accessTokenPath);
        if (ServiceControlCommand.TryParseEnrollHostCodeFile(args, out var codePath))
            return ServiceControlCommand.ExecuteEnrollHostCodeFile(codePath);
        // More than one argument, or a single one that is not --background, is refused with exit
        // code 2.
        if (args.Length > 1 || (args.Length == 1 && args[0] != BackgroundArgument))
            return 2;

        string user;
        using (var identity = WindowsIdentity.GetCurrent())
            user = identity.Name.Replace('\\', '_');
        // Creating the event also decides ownership: createdNew is true only for this user's first
        // process in the session, and later processes set the event and exit with 0. AutoReset
        // lets each Set release one wait.
        using var activation = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CyneLio.Tray." + user, out var createdNew);
        if (!createdNew)
        {
            // The running tray polls this event and shows its status window.
            activation.Set();
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, eventArgs) =>
            MessageBox.Show(eventArgs.Exception.Message, "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // With no argument the tray shows its status window at once; with --background it starts
        // hidden. The event is passed along so the name stays held while the tray runs.
        Application.Run(new TrayApplicationContext(showStatus: args.Length == 0, activation));
        return 0;
    }
}
