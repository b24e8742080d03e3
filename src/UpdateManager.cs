/*
 * Checks a remote server for a newer build, downloads its installer into the temp folder, starts
 * it and closes the application. All methods share one static state (CurrentState, ErrorMessage,
 * RemoteVersion) that callers can read to show progress. Any exception in checking or downloading
 * is caught and turns into the Error state with a message. ResetState returns to Idle.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SuperInput;

public enum UpdateState
{
    Idle,
    Checking,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Error
}

public static class UpdateManager
{
    public static UpdateState CurrentState { get; private set; } = UpdateState.Idle;
    public static string? RemoteVersion { get; private set; }
    public static string? ErrorMessage { get; private set; }
    // Dirección base del servidor de updates
    public static string ServerUrl { get; set; } = "https://updates.example/";

    public static async Task CheckForUpdatesAsync()
    {
        // Skips the check while a download runs, so Checking never overwrites Downloading.
        if (CurrentState == UpdateState.Downloading) return;

        try
        {
            CurrentState = UpdateState.Checking;
            ErrorMessage = null;

            using var client = new HttpClient();
            // Cache busting for version.json
            string json = await client.GetStringAsync($"{ServerUrl}version.json?t={Guid.NewGuid()}");
            
            using var doc = JsonDocument.Parse(json);
            // A missing "version" property or a non-string value throws, which the catch turns
            // into Error.
            string? remoteVersionStr = doc.RootElement.GetProperty("version").GetString();

            // If either version fails to parse, the method falls through to Idle instead of Error.
            if (Version.TryParse(remoteVersionStr, out var remoteVersion))
            {
                string? currentVersionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                if (currentVersionStr != null && Version.TryParse(currentVersionStr, out var currentVersion))
                {
                    // Version compares numbers part by part, so 1.10.0 counts as newer than 1.9.0,
                    // although it sorts lower as text.
                    if (remoteVersion > currentVersion)
                    {
                        RemoteVersion = remoteVersionStr;
                        CurrentState = UpdateState.UpdateAvailable;
                        return;
                    }
                }
            }

            CurrentState = UpdateState.Idle; // Es la última versión
        }
        catch (Exception ex)
        {
            CurrentState = UpdateState.Error;
            ErrorMessage = $"Error buscando update: {ex.Message}";
        }
    }

    public static async Task BeginUpdateAsync()
    {
        // Blocks a second download while one runs or after the installer has been launched.
        if (CurrentState == UpdateState.Downloading || CurrentState == UpdateState.ReadyToInstall) return;

        try
        {
            CurrentState = UpdateState.Downloading;
            ErrorMessage = null;

            // The "N" format gives 32 hex digits without hyphens, so each download gets its own
            // file name.
            string tempFile = Path.Combine(Path.GetTempPath(), $"setup_SuperInput_{Guid.NewGuid():N}.exe");
            
            using var client = new HttpClient();
            using var response = await client.GetAsync($"{ServerUrl}setup.exe?t={Guid.NewGuid()}");
            // A non-success status throws here, before any temp file is created.
            response.EnsureSuccessStatusCode();

            using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(fs);
                fs.Close(); // aseguramos liberar el archivo

                CurrentState = UpdateState.ReadyToInstall;

                // Ejecutar el instalador y apagar
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = tempFile,
                    UseShellExecute = true
                };
                // UseShellExecute lets the shell run the downloaded exe directly.
                Process.Start(info);
                
                // Cerramos SuperInput obligatoriamente para que el instalador pueda sobreescribir los archivos
                System.Windows.Forms.Application.Exit();
            }
        }
        catch (Exception ex)
        {
            CurrentState = UpdateState.Error;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// RemoteVersion is not cleared and keeps the last newer version found.
    /// </summary>
    public static void ResetState()
    {
        CurrentState = UpdateState.Idle;
        ErrorMessage = null;
    }
}
