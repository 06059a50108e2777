/*
 * Each test makes its own Handler, which counts registrations, can replace the printer list and
 * exposes RunPrintJob. Jobs go in through Queue and are read back by polling Status. All tests
 * share one server, token and output folder, so jobs and files left by one test remain there for
 * the next.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Talrenia.Printing.AppSettings;
using Talrenia.Printing.DTO;
using Xunit;

namespace Talrenia.Printing.Client.Tests;
/// <summary>
/// The client as Program joins it, against the stand-in print server and the CUPS queue "PDF".
/// </summary>
public class SignalRPrintHandlerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    class Handler(SettingsData settings) : SignalRPrintHandler(settings, NullLogger<SignalRHandlerBase>.Instance)
    {
        /// <summary>
        /// This is incremented only after the base registration has finished, so a count of 1 means
        /// one complete registration.
        /// </summary>
        public int Registrations;
        public List<PrinterInfo>? Printers;
        /// <summary>
        /// While Printers is null, the real printer list is used.
        /// </summary>
        public override List<PrinterInfo> GetPrinters() => Printers ?? base.GetPrinters();
        public override async Task RegisterPrinters()
        {
            await base.RegisterPrinters();
            Registrations++;
        }
        public Task Run(string id) => RunPrintJob(id);
    }

    /// <summary>
    /// Image entries are blank 40x60 bitmaps, encoded as PNG or JPEG by their extension, and every
    /// other entry holds "{}", which reads as a PageInfo with Landscape false. The server's reply
    /// body, returned here, is the new job's ID.
    /// </summary>
    async Task<string> Queue(string query, params string[] entries)
    {
        using var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing the archive
        // writes the zip's central directory, which must happen before ToArray.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var name in entries)
            {
                using var buffer = new MemoryStream();
                if (Path.GetExtension(name) is ".png" or ".jpg")
                    using (var image = new Bitmap(40, 60))
                        image.Save(buffer, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
                else
                    buffer.Write("{}"u8);
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(buffer.ToArray());
            }
        }
        var res = await server.Http.PostAsync(server.Settings.URL + "/api/Print/Queue?" + query, new ByteArrayContent(zip.ToArray()));
        return await res.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The server answers 404 until the client sets a status, so this polls up to 150 times at 200
    /// ms, about 30 s.
    /// </summary>
    async Task<PrintJobResult> Status(string id)
    {
        for (var tries = 0; tries < 150; tries++)
        {
            var res = await server.Http.GetAsync(server.Settings.URL + "/api/Print/Status/" + id);
            if (res.IsSuccessStatusCode)
                return (await res.Content.ReadFromJsonAsync<PrintJobResult>())!;
            await Task.Delay(200);
        }
        throw new TimeoutException("No status for job " + id);
    }

    Task<Dictionary<string, List<PrinterInfo>>?> Registered() => server.Http.GetFromJsonAsync<Dictionary<string, List<PrinterInfo>>>(server.Settings.URL + "/api/Print/Printers");

    [Fact]
    public async Task RegistersWhenAsked_AgainOnlyOnChange_AndEndsWhenClosed()
    {
        var handler = new Handler(server.Settings);
        var closed = new TaskCompletionSource();
        handler.ConnectionClosed += () => closed.TrySetResult();
        await handler.Connect();
        // The first registration comes from the ListPrinters push that the server sends on
        // connect, so the test waits for it.
        Assert.True(SpinWait.SpinUntil(() => handler.Registrations == 1, 30000));
        var pdf = (await Registered())![Environment.MachineName].Single(a => a.Name == "PDF");
        Assert.Equal(["Printer Default", "Cassette", "Manual Feed"], pdf.PaperSources);

        // An unchanged printer list must not register again.
        await handler.UpdatePrinters();
        Assert.Equal(1, handler.Registrations);
        // The same trays in another order are a change.
        handler.Printers = [new PrinterInfo() { Name = "PDF", PaperSources = ["Cassette", "Printer Default", "Manual Feed"] }];
        await handler.UpdatePrinters();
        Assert.Equal(2, handler.Registrations);
        // The comparison uses PrinterInfo.Equals, which checks names and trays in order.
        Assert.Equal(handler.Printers, (await Registered())![Environment.MachineName]);

        await handler.Disconnect();
        // Disconnecting must raise ConnectionClosed within 10 s.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RunsWaitingJobOnStart_PrintingEachImageToFile()
    {
        // The folder's name ends in an image's extension: each page info is still found beside its image.
        var id = await Queue("printerName=PDF&paperSource=%20cassette%20&printToFile=true", "pages.png/p1.png", "pages.png/p1.json", "pages.png/p2.jpg", "pages.png/p2.json");
        var handler = new Handler(server.Settings);
        List<string> printing = [];
        handler.Printing += printing.Add;
        await handler.Connect();
        await handler.RunPrintJobs();

        var status = await Status(id);
        Assert.True(status.Success, status.Message);
        Assert.Equal(["Printing to PDF", "Done Printing to PDF"], printing);
        // The file name is the job ID, a time, then -0.pdf, and Single requires exactly one such
        // file.
        Assert.True(new FileInfo(Directory.GetFiles(server.Settings.FileOutputPath!, id + "*-0.pdf").Single()).Length > 0);
        await handler.Disconnect();
    }

    [Theory]
    [InlineData(null, "Error Downloading Print Job")]
    [InlineData("printerName=PDF&documentType=Pdf", "Unknown Document Type", "p1.png", "p1.json")]
    [InlineData("printerName=PDF", "No images found in zip file", "p1.json")]
    [InlineData("printerName=PDF", "No page info found for p1.png", "p1.png", "p2.json")]
    [InlineData("printerName=Nope", "Settings to access printer 'Nope' are not valid.", "p1.png", "p1.json")]
    public async Task ReportsFailedJob(string? query, string message, params string[] entries)
    {
        // Queued jobs are pushed as PrintJob to every connected client, so connecting first lets
        // this handler pick them up.
        var handler = new Handler(server.Settings);
        await handler.Connect();
        var id = "missing";
        if (query == null)
            await handler.Run(id);
        else
            id = await Queue(query, entries);

        var status = await Status(id);
        Assert.False(status.Success);
        Assert.Equal(message, status.Message);
        await handler.Disconnect();
    }

    [Fact]
    public async Task PingAnswers_AndGetTokenGivesATokenOnlyForTheRightPassword()
    {
        Assert.True((await SignalRPrintHandler.Ping(server.Settings)).IsSuccessStatusCode);
        Assert.NotNull((await SignalRPrintHandler.GetToken(new GetTokenData() { UserName = "admin", Password = "secret" }, server.Settings)).Token);
        Assert.Null((await SignalRPrintHandler.GetToken(new GetTokenData() { UserName = "admin", Password = "wrong" }, server.Settings)).Token);
    }

    [Fact]
    public void UserPrinterSettings_MatchesTrayLoosely_AndRaisesFileIndexPastExistingFile()
    {
        var now = DateTime.Now;
        // The time in the name is to the second, so the next seconds' files exist too.
        for (var second = 0; second < 3; second++)
            File.Create(Path.Combine(server.Settings.FileOutputPath!, "42" + now.AddSeconds(second).ToString("yyyy-MM-dd-HH-mm-ss") + "-0.pdf")).Dispose();

        // Because index 0 already exists for the current second, the file name must move on to -1.
        // The tray " cassette " still matches Cassette, ignoring case and the surrounding spaces.
        var settings = new Handler(server.Settings).UserPrinterSettings(new PrintJobRequest() { IDPrintQueue = "42", PrinterName = "PDF", PaperSource = " cassette ", PrintToFile = true });
        Assert.Equal("Cassette", settings.PageSettings.PaperSource.SourceName);
        Assert.EndsWith("-1.pdf", settings.PrinterSettings.PrintFileName);
    }
}
