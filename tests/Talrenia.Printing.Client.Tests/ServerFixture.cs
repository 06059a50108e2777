/*
 * The test class gets this fixture through IClassFixture. InitializeAsync picks a free port, runs
 * the server project without building it, polls ping until the server answers, and stores a token
 * in Settings. DisposeAsync kills the process, and every test shares one fresh temp output folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Talrenia.Printing.AppSettings;
using Talrenia.Printing.DTO;
using Xunit;

namespace Talrenia.Printing.Client.Tests;
/// <summary>
/// Starts the stand-in print server (stubs/PrintServer) on a free loopback port, and logs in to it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public SettingsData Settings { get; } = new() { FileOutputPath = Directory.CreateTempSubdirectory().FullName };
    public HttpClient Http { get; } = new();
    private Process? server;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and stopping the listener releases it so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Settings.URL = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder that holds the solution file, so the
        // server project path can be built from it.
        while (!File.Exists(Path.Combine(root, "Talrenia.Printing.slnx")))
            root = Path.GetDirectoryName(root)!;
        // BaseDirectory ends in a separator, so for bin/Debug/<framework>/ the parent is Debug;
        // --no-build needs the same configuration the tests were built in.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        server = Process.Start("dotnet", ["run", "--no-build", "-c", configuration, "--project", Path.Combine(root, "stubs", "PrintServer"), "--", "--urls", Settings.URL, "--User", "admin", "--Password", "secret"]);
        // Connection failures are retried every 300 ms, up to 200 times, about 60 s. Once the
        // tries run out or the server process exits, the filter is false and the exception fails
        // the fixture.
        for (var tries = 0; ; tries++)
        {
            try
            {
                await SignalRPrintHandler.Ping(Settings);
                break;
            }
            catch (HttpRequestException) when (tries < 200 && !server.HasExited)
            {
                await Task.Delay(300);
            }
        }
        // The name and password match the values passed to the server, so this token passes its
        // check on the hub and on the download.
        Settings.Token = (await SignalRPrintHandler.GetToken(new GetTokenData() { UserName = "admin", Password = "secret" }, Settings)).Token;
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree, because dotnet run starts the server as a child
        // process.
        server?.Kill(true);
        return Task.CompletedTask;
    }
}
