using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QRCoder;

namespace ElneLix
{
    /// <summary>Shows the QR code of a text, for a phone to scan.</summary>
    public class QrBox : Control
    {
        List<BitArray> modules;

        public QrBox()
        {
            DoubleBuffered = true;
            // The code is square and centred, so a new size needs a full repaint.
            ResizeRedraw = true;
        }

        public void Set(string text)
        {
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                // The matrix already holds the quiet zone (4 white modules each side) that readers need.
                modules = data.ModuleMatrix;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (modules == null) return;
            int n = modules.Count;
            // Whole pixels per module, so every module has the same size and the code stays sharp.
            int cell = Math.Min(ClientSize.Width, ClientSize.Height) / n;
            int x0 = (ClientSize.Width - cell * n) / 2, y0 = (ClientSize.Height - cell * n) / 2;
            e.Graphics.FillRectangle(Brushes.White, x0, y0, cell * n, cell * n);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (modules[y][x]) e.Graphics.FillRectangle(Brushes.Black, x0 + x * cell, y0 + y * cell, cell, cell);
        }
    }
}
