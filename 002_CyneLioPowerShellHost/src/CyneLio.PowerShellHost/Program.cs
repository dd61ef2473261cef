using System.Management.Automation.Runspaces;
using Microsoft.PowerShell;

class Program
{
    static int Main(string[] args)
    {
        var iss = InitialSessionState.CreateDefault();
        
        // Runs the interactive shell until exit; its exit code becomes the process's.
        return ConsoleShell.Start(
            iss,    // Initial session state
            null,   // Banner text
            null,   // Help text
            args    // Actual command-line arguments
        );
    }
}
