/*
 * Runs the client without a window, using the saved settings. It connects, asks once for waiting
 * jobs, and then refreshes the printer list every minute until the connection closes.
 */
using Microsoft.Extensions.Logging;
using Talrenia.Printing.AppSettings;
using Talrenia.Printing.Client;

var settings = SettingsData.Load();
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var handler = new SignalRPrintHandler(settings, loggerFactory.CreateLogger<SignalRHandlerBase>());
var closed = new TaskCompletionSource();
handler.ConnectionClosed += () => closed.TrySetResult();
handler.Printing += Console.WriteLine;

await handler.Connect();
await handler.RunPrintJobs();
// WhenAny returns closed.Task once ConnectionClosed fires, which ends the loop; otherwise the
// one-minute delay wins and the printers are updated again.
while (await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromMinutes(1))) != closed.Task)
{
    await handler.UpdatePrinters();
}
