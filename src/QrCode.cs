using System;
using System.Drawing;

static class QrCode {
    internal static bool[,] Encode(string text) { throw new NotImplementedException("issue 6"); }
    internal static Bitmap Render(bool[,] m, int scale) { throw new NotImplementedException("issue 6"); }
}
