// A stand-in for the print server, which commands other machines and can't be had here. It serves only
// what the client calls, and lets a person queue a zip job and read back its status and the printers.
// Start: dotnet run --project stubs/PrintServer -- --urls http://127.0.0.1:5000 --User admin --Password secret
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Talrenia.Printing.DTO;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

// The hub and the download take only a token that this server gave.
app.Use(async (context, next) =>
{
    var token = context.Request.Query["access_token"].FirstOrDefault() ?? context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if ((context.Request.Path.StartsWithSegments("/hubs") || context.Request.Path.StartsWithSegments("/api/Print/DownloadPrintJob")) && !Store.Tokens.ContainsKey(token))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/api/Print/ping", () => "OK");
app.MapPost("/api/Print/GetToken", (GetTokenData data) =>
{
    if (data.UserName != app.Configuration["User"] || data.Password != app.Configuration["Password"])
        return new TokenResult();
    var token = Guid.NewGuid().ToString("N");
    Store.Tokens[token] = true;
    return new TokenResult() { Token = token };
});
app.MapPost("/api/Print/DownloadPrintJob", (DownloadPrintJobData data, HttpContext context) =>
{
    if (!Store.Jobs.TryGetValue(data.IDPrintQueue, out var job))
        return Results.NotFound("No such print job");
    foreach (var property in typeof(PrintJobRequest).GetProperties())
        context.Response.Headers["X-" + property.Name] = property.GetValue(job.Request)?.ToString();
    return Results.File(job.Zip, "application/zip");
});

// For a person: queue a zip (the request body) with its settings in the query, and read back.
app.MapPost("/api/Print/Queue", async (HttpRequest request, IHubContext<PrintHub> hub, string printerName, string? paperSource, short copies = 1, bool printToFile = false, string documentType = "ImageZip") =>
{
    using var zip = new MemoryStream();
    await request.Body.CopyToAsync(zip);
    var job = new PrintJobRequest() { IDPrintQueue = Guid.NewGuid().ToString("N"), PrinterName = printerName, PaperSource = paperSource, Copies = copies, PrintToFile = printToFile, DocumentType = documentType };
    Store.Jobs[job.IDPrintQueue] = (job, zip.ToArray());
    await hub.Clients.All.SendAsync("PrintJob", job.IDPrintQueue);
    return job.IDPrintQueue;
});
app.MapGet("/api/Print/Status/{id}", (string id) => Store.Statuses.TryGetValue(id, out var result) ? Results.Ok(result) : Results.NotFound());
app.MapGet("/api/Print/Printers", () => Store.Printers);
app.MapHub<PrintHub>("/hubs/PrintHub");
app.Run();

static class Store
{
    public static readonly ConcurrentDictionary<string, bool> Tokens = new();
    public static readonly ConcurrentDictionary<string, (PrintJobRequest Request, byte[] Zip)> Jobs = new();
    public static readonly ConcurrentDictionary<string, PrintJobResult> Statuses = new();
    public static readonly ConcurrentDictionary<string, List<PrinterInfo>> Printers = new();
}

class PrintHub : Hub
{
    public override Task OnConnectedAsync() => Clients.Caller.SendAsync("ListPrinters");

    public string RegisterPrinters(RegisterPrintersData data)
    {
        Store.Printers[data.MachineName] = data.printers;
        return "OK";
    }

    public async Task RunPrintJobs()
    {
        foreach (var id in Store.Jobs.Keys.Where(id => !Store.Statuses.ContainsKey(id)))
            await Clients.Caller.SendAsync("PrintJob", id);
    }

    public void SetPrintJobStatus(PrintJobResult result) => Store.Statuses[result.IDPrintQueue] = result;
}
