/*
 * Renders a two-row sheet, saves it as PNG and as PDF, and checks both files. For the PNG it
 * checks the format and size; for the PDF, a single A4 page, an embedded JPEG the size of the
 * sheet, and a startxref offset that lands on the xref table. It also checks that a row with no
 * values renders exactly like one holding MainForm.Unreadable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ElneLix.Tests
{
    public class ExportTests
    {
        static List<KeyValuePair<string, List<string>>> Rows(params string[] cpu)
        {
            return new List<KeyValuePair<string, List<string>>>
            {
                new KeyValuePair<string, List<string>>("CPU", cpu.ToList()),
                new KeyValuePair<string, List<string>>("RAM", new List<string> { "2 × 16 GB DDR5 6000 MHz", "Total 32 GB" }),
            };
        }

        static byte[] Pixels(Bitmap b)
        {
            // Locking both bitmaps as 32-bit ARGB gives them the same byte layout, so two renders
            // can be compared byte for byte.
            var data = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var bytes = new byte[data.Stride * data.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            b.UnlockBits(data);
            return bytes;
        }

        [Fact]
        public void SheetSavesAsPngAndAsOnePageA4Pdf()
        {
            // English, so the drawn strings don't depend on the machine's language.
            L.En = true;
            var at = new DateTime(2026, 12, 14, 9, 30, 0);
            // A fresh directory on each run keeps files from earlier runs out of the checks.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (var logo = new Bitmap(64, 64))
            using (var sheet = SheetExport.Render(Rows("AMD Ryzen 7 7700X"), "Windows 11 Pro", at, logo))
            {
                // 1754 / 1240 ≈ 1.4145, the A4 ratio.
                Assert.InRange((double)sheet.Height / sheet.Width, 1.41, 1.42);
                SheetExport.Save(sheet, Path.Combine(dir, "sheet.png"));
                using (var png = Image.FromFile(Path.Combine(dir, "sheet.png")))
                {
                    Assert.Equal(ImageFormat.Png, png.RawFormat);
                    Assert.Equal(sheet.Size, png.Size);
                }

                // The upper-case ".PDF" checks that the extension test ignores case.
                SheetExport.Save(sheet, Path.Combine(dir, "sheet.PDF"));
                var pdf = File.ReadAllBytes(Path.Combine(dir, "sheet.PDF"));
                var text = Encoding.ASCII.GetString(pdf);
                Assert.StartsWith("%PDF-", text);
                // \b keeps /Type /Pages from counting as a page.
                Assert.Single(Regex.Matches(text, @"/Type /Page\b"));
                Assert.Contains("/MediaBox [0 0 595 842]", text);
                Assert.Contains("/Filter /DCTDecode", text);
                // The image in the page is the sheet itself, as a JPEG.
                int start = text.IndexOf("stream\n", text.IndexOf("/DCTDecode")) + 7;
                // 7 is the length of "stream\n", so start is the first JPEG byte.
                using (var jpeg = Image.FromStream(new MemoryStream(pdf, start, pdf.Length - start)))
                    Assert.Equal(sheet.Size, jpeg.Size);
                // startxref points at the cross-reference table.
                int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
                Assert.Equal("xref", text.Substring(xref, 4));
            }

            // A row without values says "Not detected", as the window does.
            using (var empty = SheetExport.Render(Rows(), "Windows 11 Pro", at, null))
            using (var said = SheetExport.Render(Rows(MainForm.Unreadable), "Windows 11 Pro", at, null))
                Assert.Equal(Pixels(said), Pixels(empty));
        }
    }
}
