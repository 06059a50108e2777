/*
 * Lets a server drive printing on this machine over SignalR. Once the hub connection is built, the
 * server can ask for the printer list or send a print queue ID. Installed printers and their paper
 * source names are sent through the hub, and the list the hub accepted is kept so UpdatePrinters
 * only resends after a change. A job is downloaded over HTTP with the bearer token into a temp
 * zip, its images are printed using a JSON page-info file per image, and the result goes back with
 * SetPrintJobStatus. Static Ping and GetToken call the same API base without the token headers.
 */
using System.Drawing.Printing;
using Talrenia.Printing.AppSettings;
using Microsoft.Extensions.Logging;
using Talrenia.Printing.DTO;

using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Reflection;

namespace Talrenia.Printing.Client;
public class SignalRPrintHandler : SignalRHandlerBase
{
    /// <summary>
    /// Static, so changing it affects every instance and both static helpers.
    /// </summary>
    public static string ApiEndpoint { get; set; } = "/api/Print";
    public override string HubEndpoint { get; set; } = "/hubs/PrintHub";
    public event Action? ConnectionClosed;
    public event Action<string>? Printing;
    /// <summary>
    /// The printer list the hub last answered with "OK". It starts empty, so the first
    /// UpdatePrinters call registers unless no printers are installed: then both counts are 0 and
    /// nothing is sent.
    /// </summary>
    private List<PrinterInfo> _lastUpdate = [];
    public SignalRPrintHandler(SettingsData settings, ILogger<SignalRHandlerBase> logger) : base(settings, logger)
    {

    }

    public override void ConnectionBuilt(HubConnection hubConnection)
    {
        // "PrintJob" carries one print queue ID. "ListPrinters" makes this client resend its
        // printers.
        hubConnection.On<string>("PrintJob", RunPrintJob);
        hubConnection.On("ListPrinters", RegisterPrinters);
        hubConnection.Closed += _ => { ConnectionClosed?.Invoke(); return Task.CompletedTask; };
    }

    public static async Task<HttpResponseMessage> Ping(SettingsData settings)
    {
        using var httpClient = new HttpClient();
        return await httpClient.GetAsync(settings.URL + ApiEndpoint + "/ping");
    }

    public static async Task<TokenResult> GetToken(GetTokenData data, SettingsData settings)
    {
        using var httpClient = new HttpClient();
        var res = await httpClient.PostAsJsonAsync(settings.URL + ApiEndpoint + "/GetToken", data);
        var tokenResult = await res.Content.ReadFromJsonAsync<TokenResult>();
        // The status code is not checked, so the body is parsed whatever the status. A null result
        // becomes a default TokenResult.
        return tokenResult ?? new TokenResult();
    }

    /// <summary>
    /// The caller owns the returned client and must dispose it. The token is read from settings on
    /// each call, so a refreshed token is used by later requests.
    /// </summary>
    public virtual HttpClient GetHttpClient()
    {
        var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + settings.Token);
        httpClient.DefaultRequestHeaders.Add("X-Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        httpClient.DefaultRequestHeaders.Add("X-Machine-Name", System.Environment.MachineName);
        return httpClient;
    }

    public virtual async Task UpdatePrinters()
    {
        var printers = GetPrinters();
        // A different count means a change. With equal counts the lists are compared by position
        // using PrinterInfo.Equals, so the same printers in a new order also trigger a register.
        if(printers.Count != _lastUpdate.Count)
        {
            await RegisterPrinters();
            return;
        }

        for (int i = 0; i < printers.Count; i++)
        {
            if(!printers[i].Equals(_lastUpdate[i]))
            {
                await RegisterPrinters();
                break;
            }
        }
    }

    public virtual List<PrinterInfo> GetPrinters()
    {
        var allPrinters = PrinterSettings.InstalledPrinters.OfType<string>().ToList();
        List<PrinterInfo> printerInfo = [];
        foreach (var item in allPrinters)
        {
            // A fresh PrinterSettings is pointed at each name so that its PaperSources lists that
            // printer's trays.
            var curSettings = new PrinterSettings();
            curSettings.PrinterName = item;
            printerInfo.Add(new PrinterInfo()
            {
                Name = item,
                PaperSources = curSettings.PaperSources.Cast<PaperSource>().Select((a) => a.SourceName).ToList()
            });
        }
        return printerInfo;
    }

    public virtual async Task RegisterPrinters()
    {
        // Without a connection nothing is sent and _lastUpdate stays as it was, so a later
        // UpdatePrinters tries again.
        if (Connection == null)
            return;

        logger.LogInformation("Registering Printers");
        try
        {
            var allPrinters = PrinterSettings.InstalledPrinters.OfType<string>().ToList();
            var printerInfo = GetPrinters();
            logger.LogInformation("Printers: " + String.Join(", ", allPrinters));

            var data = new RegisterPrintersData()
            {
                MachineName = System.Environment.MachineName,
                printers = printerInfo
            };

            logger.LogInformation("Sending Printers");

            // Only the reply "OK" updates the snapshot. Any other reply, or an exception, keeps
            // the old one so the next UpdatePrinters resends. Errors are logged, not rethrown,
            // because this also runs as a hub handler.
            var result = await Connection.InvokeAsync<string>("RegisterPrinters", data);
            if (result == "OK")
            {
                logger.LogInformation("Printers Registered");
                _lastUpdate = printerInfo;
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error Registering Printers");
        }
    }

    public virtual async Task RunPrintJobs()
    {
        if (Connection == null)
        {
            return;
        }

        // Asks the server to push its pending jobs; each arrives through the "PrintJob" handler.
        await Connection.SendAsync("RunPrintJobs");
    }

    public class PrintSettings
    {
        public required PrinterSettings PrinterSettings { get; set; }
        public required PageSettings PageSettings { get; set; }
    }

    protected virtual async Task RunPrintJob(string IDPrintQueue)
    {
        logger.LogInformation("Running Print Job: " + IDPrintQueue);
        var result = new PrintJobResult()
        {
            IDPrintQueue = IDPrintQueue
        };
        var request = new DownloadPrintJobData()
        {
            IDPrintQueue = IDPrintQueue
        };
        var downloadSuccess = false;
        // The zip goes to a temp file because ZipFile.OpenRead needs a path. The file is deleted
        // after a failed download and after printing.
        var path = Path.GetTempFileName();
        PrintJobRequest printJobRequest;
        // The stream is closed when this block ends, before ZipFile.OpenRead reopens the path.
        using (var tempFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true))
        {
            using var httpClient = GetHttpClient();
            using var res = await httpClient.PostAsJsonAsync(settings.URL + ApiEndpoint + "/DownloadPrintJob", request);
            // Job metadata is read from the response headers before the status is checked, so the
            // printer name is reported even for a failed download.
            printJobRequest = PrintJobRequest.FromHeaders(res.Headers);
            await res.Content.CopyToAsync(tempFile);
            await tempFile.FlushAsync();
            // Rewinding lets an error body be read back as text below, and the file is complete on
            // disk before it is used as a zip.
            tempFile.Position = 0;

            if (res.StatusCode != System.Net.HttpStatusCode.OK)
            {
                using (var reader = new StreamReader(tempFile))
                {
                    logger.LogError("Error Downloading Print Job: " + IDPrintQueue + " " + reader.ReadToEnd());
                }
            }
            else
            {
                downloadSuccess = true;
            }

            logger.LogInformation("Downloaded Print Job: " + IDPrintQueue, printJobRequest);
            result.PrinterName = printJobRequest.PrinterName;
        }

        // On failure the temp file is deleted here because the finally below is never reached. The
        // status send is not awaited.
        if (!downloadSuccess)
        {
            result.Success = false;
            result.Message = "Error Downloading Print Job";
            File.Delete(path);
            Connection?.SendAsync("SetPrintJobStatus", result);
            return;
        }

        try
        {
            // Only "ImageZip" is printed. Any other type returns a new result with a message and
            // Success not set.
            switch (printJobRequest.DocumentType)
            {
                case "ImageZip":
                    result = await PrintImagesInZip(printJobRequest, result, path);
                    break;
                default:
                    result = new PrintJobResult()
                    {
                        IDPrintQueue = IDPrintQueue,
                        PrinterName = printJobRequest.PrinterName,
                        Message = "Unknown Document Type",
                    };
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from printing, including bad page info, are reported to the server with
            // their message.
            result.Success = false;
            result.Message = ex.Message;
            logger.LogError(ex, "Error Printing to " + printJobRequest.PrinterName);
        }
        finally
        {
            // Runs after every printing outcome. The zip is already closed because
            // PrintImagesInZip disposes it before returning.
            File.Delete(path);
        }

        Connection?.SendAsync("SetPrintJobStatus", result);
    }

    protected virtual async Task<PrintJobResult> PrintImagesInZip(PrintJobRequest request, PrintJobResult result, string path)
    {
        result.Message = "Printing to " + request.PrinterName;
        Printing?.Invoke(result.Message);

        using var zip = ZipFile.OpenRead(path);
        // Images are chosen by name ending .png, .jpg or .jpeg in any case. Other entries are
        // skipped.
        var imageEntries = zip.Entries.Where(a => a.FullName.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase) || a.FullName.EndsWith(".jpg", StringComparison.InvariantCultureIgnoreCase) || a.FullName.EndsWith(".jpeg", StringComparison.InvariantCultureIgnoreCase)).ToList();
        // No images is not an exception. The result returns with a message and Success not set.
        if (imageEntries.Count == 0)
        {
            result.Message = "No images found in zip file";
            Printing?.Invoke(result.Message);
            return result;
        }
        var pageInfos = zip.Entries.Where(a => a.FullName.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase)).ToList();
        List<ImagePage> imageStreams = [];
        foreach (var img in imageEntries)
        {
            // Each image needs a sibling with a .json extension, e.g. "p1.png" needs "p1.json".
            var pageInfoName = Path.ChangeExtension(img.FullName, ".json");
            // The match is exact and case-sensitive on the full entry path. For example,
            // "a/p1.png" needs "a/p1.json", not "a/P1.JSON".
            var found = pageInfos.Where(a => a.FullName == pageInfoName).FirstOrDefault();
            if (found == null)
            {
                result.Message = "No page info found for " + img.FullName;
                Printing?.Invoke(result.Message);
                return result;
            }
            using var pageInfoStream = found.Open();
            var pageInfoJson = await new StreamReader(pageInfoStream).ReadToEndAsync();
            // A JSON "null" body throws, and RunPrintJob catches it.
            var pageInfo = JsonSerializer.Deserialize<PageInfo>(pageInfoJson) ?? throw new Exception("Error deserializing page info");
            // Each image stream stays open until the finally below. The zip stays open until the
            // method ends, so the streams stay readable while printing.
            var page = new ImagePage(img.Open(), pageInfo);
            imageStreams.Add(page);
        }
        try
        {
            var printSettings = UserPrinterSettings(request);
            using var printDocument = new ImagePrintDocument(imageStreams, printSettings.PrinterSettings, printSettings.PageSettings.PaperSource);
            printDocument.Print();
        }
        finally
        {
            // The streams are disposed even when the printer is not valid or Print throws.
            foreach (var page in imageStreams)
            {
                page.Stream.Dispose();
            }
        }
        result.Message = "Done Printing to " + request.PrinterName;
        Printing?.Invoke(result.Message);
        result.Success = true;
        return result;
    }

    /// <summary>
    /// With null data the default printer and its page settings are used. Otherwise the named
    /// printer, copy count and matching tray are set.
    /// </summary>
    public virtual PrintSettings UserPrinterSettings(PrintJobRequest? printData)
    {
        var printerSettings = new PrinterSettings();
        PageSettings pageSettings;
        if (printData != null)
        {
            printerSettings.PrinterName = printData.PrinterName;
            printerSettings.Copies = printData.Copies;
            pageSettings = new PageSettings(printerSettings);
            foreach (PaperSource source in printerSettings.PaperSources)
            {
                // Names are trimmed and compared ignoring case, so a requested " Tray 2" matches
                // "tray 2". With no match, the page keeps the printer's own default source.
                if (string.Equals(source.SourceName.Trim(), printData.PaperSource?.Trim(),  StringComparison.OrdinalIgnoreCase))
                {
                    pageSettings.PaperSource = source;
                    break;
                }
            }

            if (printData.PrintToFile)
            {
                // The queue ID is followed directly by the timestamp with no separator.
                var fileName = printData.IDPrintQueue + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                // A relative "printfiles" resolves against the current working directory.
                var path = settings.FileOutputPath ?? "printfiles";
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                string newFile;
                var curIndex = 0;
                // Counts up from 0 until the name is unused: if "X-0.pdf" exists, "X-1.pdf" is
                // tried, and so on.
                do
                {
                    newFile = Path.Combine(path, $"{fileName}-{curIndex}.pdf");
                    curIndex++;
                } while (File.Exists(newFile));

                printerSettings.PrintToFile = true;
                printerSettings.PrintFileName = newFile;
            }
        }
        else
        {
            pageSettings = new PageSettings(printerSettings);
        }
        return new PrintSettings()
        {
            PrinterSettings = printerSettings,
            PageSettings = pageSettings
        };
    }
}
