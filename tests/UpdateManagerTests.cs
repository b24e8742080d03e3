/*
 * Tests UpdateManager against a local HttpListener that serves a version JSON and the bytes of
 * setup.exe from the working directory. Every test first calls Serve, which points the shared
 * static ServerUrl at the new server and resets state.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SuperInput.Tests;

public class UpdateManagerTests
{
    static readonly byte[] Setup = File.ReadAllBytes("setup.exe");

    // Sirve version.json y setup.exe en 127.0.0.1 (404 donde es null) y apunta el programa allí
    static HttpListener Serve(string? version, byte[]? setup)
    {
        // Binding port 0 makes the system pick a free port; stopping the socket frees that port so
        // HttpListener can take it.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        UpdateManager.ServerUrl = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
        socket.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(UpdateManager.ServerUrl);
        listener.Start();
        // The background loop answers each request: /setup.exe gets the installer bytes, any other
        // path gets the version JSON, and null gives 404. For example, "9.0" gives
        // {"version":"9.0"}.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                byte[]? body = context.Request.Url.AbsolutePath == "/setup.exe" ? setup
                    : version == null ? null : Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\"}}");
                if (body == null) context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        // The reset runs after ServerUrl changes, so no state from an earlier test carries over.
        UpdateManager.ResetState();
        return listener;
    }

    /// <summary>
    /// Compared with a listing taken before the update, this finds the installer that the test
    /// downloaded into the temp folder.
    /// </summary>
    static string[] Downloads() => Directory.GetFiles(Path.GetTempPath(), "setup_SuperInput_*.exe");

    [Theory]
    [InlineData("9.0", UpdateState.UpdateAvailable)]
    [InlineData("1.0.0.0", UpdateState.Idle)]
    [InlineData("nueva", UpdateState.Idle)]
    public async Task CheckComparesServedVersionWithAssembly(string version, UpdateState expected)
    {
        using var server = Serve(version, Setup);
        await UpdateManager.CheckForUpdatesAsync();
        Assert.Equal(expected, UpdateManager.CurrentState);
        if (expected == UpdateState.UpdateAvailable) Assert.Equal(version, UpdateManager.RemoteVersion);
    }

    [Fact]
    public async Task FailedCheckGivesErrorUntilReset()
    {
        // With no version, the version request gets a 404.
        using var server = Serve(null, Setup);
        await UpdateManager.CheckForUpdatesAsync();
        Assert.Equal(UpdateState.Error, UpdateManager.CurrentState);
        Assert.StartsWith("Error buscando update: ", UpdateManager.ErrorMessage);
        UpdateManager.ResetState();
        Assert.Equal(UpdateState.Idle, UpdateManager.CurrentState);
        Assert.Null(UpdateManager.ErrorMessage);
    }

    [Fact]
    public async Task BeginUpdateDownloadsInstallerOnce()
    {
        using var server = Serve("9.0", Setup);
        var before = Downloads();
        await UpdateManager.BeginUpdateAsync();
        Assert.Equal(UpdateState.ReadyToInstall, UpdateManager.CurrentState);
        var file = Assert.Single(Downloads().Except(before));
        Assert.Equal(Setup, File.ReadAllBytes(file));
        // A second call must not create another file, so exactly the same file must remain.
        await UpdateManager.BeginUpdateAsync();
        Assert.Equal(file, Assert.Single(Downloads().Except(before)));
        File.Delete(file);
    }

    [Fact]
    public async Task MissingInstallerGivesError()
    {
        // The installer path returns 404.
        using var server = Serve("9.0", null);
        await UpdateManager.BeginUpdateAsync();
        Assert.Equal(UpdateState.Error, UpdateManager.CurrentState);
    }
}
