/*
 * Prints one job's payload on a named printer, choosing the method by the packet's data type. HTML
 * is loaded into a WebBrowser inside MessageLoopWorker.Run, and the call blocks until that work
 * finishes. PDF pages are rendered to bitmaps up front, and plain text is kept as a shrinking
 * string. Both are then handed page by page to a PrintDocument's PrintPage handler, which sets
 * HasMorePages until nothing is left. PrintDocument.Print runs those handlers before it returns.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace VeldaNor
{
    static class Printing
    {
        public static void Print(Packet job, string printer)
        {
            if (job.dataType == DataType.RawHtml)
            {
                MessageLoopWorker.Run(async args =>
                {
                    using (WebBrowser browser = new WebBrowser())
                    {
                        TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
                        // The handler is attached before DocumentText is set so a fast load cannot
                        // be missed. TrySetResult is used because DocumentCompleted can fire more
                        // than once.
                        browser.DocumentCompleted += (s, e) => loaded.TrySetResult(true);
                        browser.DocumentText = job.data;
                        // Printing before the document has loaded would print an empty page, so
                        // the print waits for the load.
                        await loaded.Task;
                        browser.Print();
                    }
                    return null;
                }).GetAwaiter().GetResult();
                return;
            }
            PrintDocument doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printer;
            doc.DocumentName = job.sender;
            if (job.dataType == DataType.Pdf)
            {
                // Every page is rendered before printing starts, so the PrintPage handler only has
                // to draw the next bitmap.
                List<Bitmap> pages = new List<Bitmap>();
                using (IDocReader reader = DocLib.Instance.GetDocReader(job.fileBytes, new PageDimensions(2)))
                    for (int i = 0; i < reader.GetPageCount(); i++)
                        using (IPageReader page = reader.GetPageReader(i))
                        {
                            // A new Bitmap is 32 bits per pixel, so each row is exactly width * 4
                            // bytes with no padding. That lets the rendered page bytes be copied
                            // in one block.
                            Bitmap bitmap = new Bitmap(page.GetPageWidth(), page.GetPageHeight());
                            BitmapData bits = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                            byte[] image = page.GetImage();
                            Marshal.Copy(image, 0, bits.Scan0, image.Length);
                            bitmap.UnlockBits(bits);
                            pages.Add(bitmap);
                        }
                int n = 0;
                // n is shared with the handler and counts pages already drawn. With three pages,
                // the third call draws pages[2], n becomes 3 and HasMorePages turns false.
                doc.PrintPage += (s, e) =>
                {
                    // Each page is stretched to the whole physical page, not to the margins.
                    e.Graphics.DrawImage(pages[n++], e.PageBounds);
                    e.HasMorePages = n < pages.Count;
                };
            }
            else
            {
                // rest holds the text not yet printed; each page removes what it drew. Null text
                // prints as one blank page.
                string rest = job.data ?? "";
                Font font = new Font(FontFamily.GenericMonospace, 10);
                StringFormat format = new StringFormat(StringFormatFlags.LineLimit);
                doc.PrintPage += (s, e) =>
                {
                    // Points, as Mono's MeasureString overcounts lines in display units.
                    e.Graphics.PageUnit = GraphicsUnit.Point;
                    Rectangle m = e.MarginBounds;
                    // MarginBounds is in hundredths of an inch and a point is 1/72 inch, so the
                    // factor .72 converts between them. A one-inch margin of 100 becomes 72
                    // points.
                    RectangleF area = new RectangleF(m.X * .72f, m.Y * .72f, m.Width * .72f, m.Height * .72f);
                    int chars, lines;
                    // LineLimit keeps chars to whole lines that fit. If only 55 of 120 lines fit,
                    // chars covers those 55 lines and the rest go to the next page.
                    e.Graphics.MeasureString(rest, font, area.Size, format, out chars, out lines);
                    e.Graphics.DrawString(rest.Substring(0, chars), font, Brushes.Black, area, format);
                    rest = rest.Substring(chars);
                    e.HasMorePages = rest.Length > 0;
                };
            }
            doc.Print();
        }
    }
}
