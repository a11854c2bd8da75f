/*
 * Draws the rows shown in the window onto a 1240 × 1754 white bitmap and saves it as a PNG or as a
 * one-page PDF. Render lays out a header (optional logo, brand, title, read time and OS), then one
 * row per key with its values stacked beside it. Save writes the PDF by hand: five objects, the
 * last holding the bitmap as a JPEG, then a cross-reference table of their byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ElneLix
{
    /// <summary>The configuration sheet that "Save image / PDF" writes: the rows on screen on a white A4 page.</summary>
    public static class SheetExport
    {
        private const string FontName = "Segoe UI";
        // A4 at 150 dpi: sharp enough to print, small enough to send.
        private const int Width = 1240, Height = 1754, Margin = 100;

        public static Bitmap Render(List<KeyValuePair<string, List<string>>> rows, string os, DateTime at, Image logo)
        {
            var sheet = new Bitmap(Width, Height);
            // At 150 dpi, 1240 pixels are 1240 / 150 ≈ 8.27 in, the width of A4.
            sheet.SetResolution(150, 150);
            using (var g = Graphics.FromImage(sheet))
            using (var brand = new Font(FontName, 26F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var title = new Font(FontName, 40F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var text = new Font(FontName, 24F, GraphicsUnit.Pixel))
            using (var value = new Font(FontName, 24F, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // With a logo, the brand and title shift right by the 96-pixel logo plus a
                // 24-pixel gap, to x = 220; the read-time line and the rows stay at the margin.
                int y = Margin, x = Margin;
                if (logo != null)
                {
                    g.DrawImage(logo, Margin, Margin, 96, 96);
                    x += 96 + 24;
                }
                g.DrawString("jalrarix", brand, Brushes.Black, x, y);
                g.DrawString(L.T("Cấu hình máy", "PC configuration"), title, Brushes.Black, x, y + 34);
                // After the header, the rows start at y = 100 + 136 + 50 + 30 = 316.
                y += 96 + 40;
                g.DrawString(L.T("Đọc lúc ", "Read at ") + at.ToString("yyyy-MM-dd HH:mm") + (string.IsNullOrEmpty(os) ? "" : "  ·  " + os), text, Brushes.DimGray, Margin, y);
                y += 50;
                g.DrawLine(Pens.LightGray, Margin, y, Width - Margin, y);
                y += 30;

                // Keys take a fixed column on the left; values are stacked one a line on the right and wrap.
                const int keyWidth = 260;
                // The page height is only a limit for measuring; a value wraps at 1240 − 200 − 260
                // = 780 pixels.
                var valueBox = new SizeF(Width - 2 * Margin - keyWidth, Height);
                foreach (var row in rows)
                {
                    // A row with no values shows MainForm.Unreadable, the same text the window
                    // uses.
                    var values = row.Value.Count > 0 ? row.Value : new List<string> { MainForm.Unreadable };
                    var lines = string.Join(Environment.NewLine, values);
                    var size = g.MeasureString(lines, value, valueBox);
                    g.DrawString(row.Key, text, Brushes.DimGray, Margin, y);
                    g.DrawString(lines, value, Brushes.Black, new RectangleF(Margin + keyWidth, y, valueBox.Width, size.Height));
                    // Each row moves down by its measured value height plus a 24-pixel gap, so a
                    // two-line value pushes the next key lower.
                    y += (int)Math.Ceiling(size.Height) + 24;
                }
            }
            return sheet;
        }

        /// <summary>A ".pdf" path gets a one-page A4 PDF, any other a PNG image.</summary>
        public static void Save(Bitmap sheet, string path)
        {
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                sheet.Save(path, ImageFormat.Png);
                return;
            }
            byte[] jpeg;
            using (var ms = new MemoryStream())
            {
                sheet.Save(ms, ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            // The image is fitted to the 595 × 842 pt page and centred.
            double scale = Math.Min(595.0 / sheet.Width, 842.0 / sheet.Height);
            double w = sheet.Width * scale, h = sheet.Height * scale;
            // For the 1240 × 1754 sheet, scale is 595 / 1240 ≈ 0.4798, so w = 595 and h ≈ 841.64.
            // That gives "q 595 0 0 841.64 0 0.18 cm": the image fills the width and sits 0.18 pt
            // above the bottom.
            string draw = string.Format(CultureInfo.InvariantCulture, "q {0:0.##} 0 0 {1:0.##} {2:0.##} {3:0.##} cm /Im0 Do Q", w, h, (595 - w) / 2, (842 - h) / 2);

            using (var f = File.Create(path))
            {
                var offsets = new List<long>();
                Action<string> put = s => { var b = Encoding.ASCII.GetBytes(s); f.Write(b, 0, b.Length); };
                // Objects are numbered in the order of these calls, 1 to 4, and each offset is
                // taken before the object's first byte, as the cross-reference table needs.
                Action<string> obj = s => { offsets.Add(f.Position); put(offsets.Count + " 0 obj\n" + s + "\nendobj\n"); };
                put("%PDF-1.4\n");
                obj("<< /Type /Catalog /Pages 2 0 R >>");
                obj("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
                obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>");
                // draw is ASCII, so its character count is also its byte length.
                obj("<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream");
                // The JPEG goes in as it is: PDF reads it with the DCTDecode filter.
                offsets.Add(f.Position);
                // Object 5 is written apart from obj because its stream is binary, and put's ASCII
                // encoding would change JPEG bytes above 127.
                put("5 0 obj\n<< /Type /XObject /Subtype /Image /Width " + sheet.Width + " /Height " + sheet.Height +
                    " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                f.Write(jpeg, 0, jpeg.Length);
                put("\nendstream\nendobj\n");
                long xref = f.Position;
                // Entry 0 heads the free list, and every entry is exactly 20 bytes: a ten-digit
                // offset, space, generation, space, type, space, newline.
                put("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
                // /Size is 6: the five objects plus entry 0.
                put("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }
        }
    }
}
