/*
 * Checks the update server and prints the state with either the remote version or the error
 * message; only when an update is available does it call BeginUpdateAsync and print the resulting
 * state and error. An optional first argument replaces the server address.
 */
using System;
using System.Threading.Tasks;

namespace SuperInput;

public static class Program
{
    // Uso: SuperInput.exe [dirección del servidor de updates]
    public static async Task Main(string[] args)
    {
        if (args.Length > 0) UpdateManager.ServerUrl = args[0];

        await UpdateManager.CheckForUpdatesAsync();
        Console.WriteLine($"{UpdateManager.CurrentState} {UpdateManager.RemoteVersion ?? UpdateManager.ErrorMessage}");
        // Idle and Error both stop here, so BeginUpdateAsync runs only after a check that found an
        // update.
        if (UpdateManager.CurrentState != UpdateState.UpdateAvailable) return;

        await UpdateManager.BeginUpdateAsync();
        Console.WriteLine($"{UpdateManager.CurrentState} {UpdateManager.ErrorMessage}");
    }
}
