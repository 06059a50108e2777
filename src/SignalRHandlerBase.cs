using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Talrenia.Printing.AppSettings;

namespace Talrenia.Printing.Client;
/// <summary>
/// Builds and starts the hub connection at settings.URL + HubEndpoint, with the settings' token.
/// </summary>
public abstract class SignalRHandlerBase(SettingsData settings, ILogger<SignalRHandlerBase> logger)
{
    protected SettingsData settings = settings;
    protected ILogger<SignalRHandlerBase> logger = logger;
    public HubConnection? Connection { get; private set; }
    public abstract string HubEndpoint { get; set; }

    /// <summary>
    /// Registers the handlers of the pushes before the connection starts.
    /// </summary>
    public abstract void ConnectionBuilt(HubConnection hubConnection);

    public virtual async Task Connect()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(settings.URL + HubEndpoint, options => options.AccessTokenProvider = () => Task.FromResult(settings.Token))
            .Build();
        ConnectionBuilt(connection);
        // Set before starting, since the server may push right after the handshake.
        Connection = connection;
        await connection.StartAsync();
    }

    public virtual async Task Disconnect()
    {
        if (Connection != null)
            await Connection.StopAsync();
    }
}
