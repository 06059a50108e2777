using System.Drawing;
using System.Drawing.Printing;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Client;

/// <summary>
/// An image entry's stream and the page info beside it.
/// </summary>
public record ImagePage(Stream Stream, PageInfo PageInfo);

/// <summary>
/// Prints each image as one page, in order, scaled to the page, on the given printer and tray.
/// </summary>
public class ImagePrintDocument : PrintDocument
{
    private readonly List<ImagePage> pages;
    private int pageIndex;

    public ImagePrintDocument(List<ImagePage> pages, PrinterSettings printerSettings, PaperSource paperSource)
    {
        this.pages = pages;
        PrinterSettings = printerSettings;
        DefaultPageSettings.PaperSource = paperSource;
    }

    protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
    {
        e.PageSettings.Landscape = pages[pageIndex].PageInfo.Landscape;
        base.OnQueryPageSettings(e);
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        // Zip entry streams can't seek, and Image.FromStream needs one that can.
        using var buffer = new MemoryStream();
        pages[pageIndex++].Stream.CopyTo(buffer);
        using var image = Image.FromStream(buffer);
        var bounds = e.PageBounds;
        var scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
        e.Graphics!.DrawImage(image, bounds.X, bounds.Y, image.Width * scale, image.Height * scale);
        e.HasMorePages = pageIndex < pages.Count;
        base.OnPrintPage(e);
    }
}
