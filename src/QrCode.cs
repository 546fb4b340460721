using System;
using System.Drawing;
using QRCoder;

// QR for the web-app link, encoded by the QRCoder package; true = dark module, no quiet zone.
static class QrCode {
    internal static bool[,] Encode(string text) {
        // ECC level M keeps a ~140-char /exec link within version 10; QRCoder throws when the
        // text is too long, which ShowQr catches.
        using (QRCodeGenerator g = new QRCodeGenerator())
        using (QRCodeData d = g.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)) {
            // ModuleMatrix holds a 4-module quiet zone on each side; the caller adds its own margin.
            int n = d.ModuleMatrix.Count - 8; bool[,] m = new bool[n, n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) m[y, x] = d.ModuleMatrix[y + 4][x + 4];
            return m;
        }
    }
    // A white border of 4 modules lets phone cameras find the code on the dark dialog.
    internal static Bitmap Render(bool[,] m, int scale) {
        int n = m.GetLength(0), q = 4 * scale; Bitmap b = new Bitmap(n * scale + 2 * q, n * scale + 2 * q);
        using (Graphics g = Graphics.FromImage(b)) {
            g.Clear(Color.White);
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) if (m[y, x]) g.FillRectangle(Brushes.Black, q + x * scale, q + y * scale, scale, scale);
        }
        return b;
    }
}
