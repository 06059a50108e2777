using System.Net.Http.Headers;

namespace Talrenia.Printing.DTO;

public class PrinterInfo
{
    public string Name { get; set; } = "";
    public List<string> PaperSources { get; set; } = [];

    /// <summary>
    /// Equal when the names and the trays, in order, are equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is PrinterInfo other && Name == other.Name && PaperSources.SequenceEqual(other.PaperSources);
    public override int GetHashCode() => Name.GetHashCode();
}

public class RegisterPrintersData
{
    public string MachineName { get; set; } = "";
    public List<PrinterInfo> printers { get; set; } = [];
}

public class GetTokenData
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}

public class TokenResult
{
    public string? Token { get; set; }
}

public class DownloadPrintJobData
{
    public string IDPrintQueue { get; set; } = "";
}

public class PrintJobResult
{
    public string IDPrintQueue { get; set; } = "";
    public string? PrinterName { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// A job's settings, sent by the server as "X-" + property name response headers.
/// </summary>
public class PrintJobRequest
{
    public string IDPrintQueue { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public short Copies { get; set; } = 1;
    public string? PaperSource { get; set; }
    public bool PrintToFile { get; set; }

    /// <summary>
    /// Missing headers, as on an error response, keep their defaults.
    /// </summary>
    public static PrintJobRequest FromHeaders(HttpHeaders headers)
    {
        string? Get(string name) => headers.TryGetValues("X-" + name, out var values) ? values.FirstOrDefault() : null;
        return new PrintJobRequest()
        {
            IDPrintQueue = Get(nameof(IDPrintQueue)) ?? "",
            PrinterName = Get(nameof(PrinterName)) ?? "",
            DocumentType = Get(nameof(DocumentType)) ?? "",
            Copies = short.TryParse(Get(nameof(Copies)), out var copies) ? copies : (short)1,
            PaperSource = Get(nameof(PaperSource)),
            PrintToFile = bool.TryParse(Get(nameof(PrintToFile)), out var printToFile) && printToFile
        };
    }
}

/// <summary>
/// The JSON beside each image in a job's zip.
/// </summary>
public class PageInfo
{
    public bool Landscape { get; set; }
}
