// Stand-in for the SkiaSharp.QrCode package, which no registry here serves: the members that
// QRCodeHelper calls. The encoding is handed on to the served QRCoder package; the modules are
// drawn with SkiaSharp.
namespace SkiaSharp.QrCode
{
    public enum ECCLevel { L, M, Q, H }

    /// <summary>The module matrix of one QR code, including its quiet zone.</summary>
    public class QRCodeData
    {
        public QRCodeData(List<bool[]> modules) => Modules = modules;

        public List<bool[]> Modules { get; }
    }

    public class QRCodeGenerator : IDisposable
    {
        private readonly QRCoder.QRCodeGenerator _generator = new();

        public QRCodeData CreateQrCode(string plainText, ECCLevel eccLevel)
        {
            using var data = _generator.CreateQrCode(plainText, Enum.Parse<QRCoder.QRCodeGenerator.ECCLevel>(eccLevel.ToString()));
            return new QRCodeData(data.ModuleMatrix.Select(row => row.Cast<bool>().ToArray()).ToList());
        }

        public void Dispose() => _generator.Dispose();
    }

    public static class SKCanvasQrCodeExtensions
    {
        /// <summary>Draws the code's dark modules in black on white, scaled to width x height.</summary>
        public static void Render(this SKCanvas canvas, QRCodeData data, int width, int height)
        {
            canvas.Clear(SKColors.White);
            int count = data.Modules.Count;
            float w = (float)width / count, h = (float)height / count;
            using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
            for (int y = 0; y < count; y++)
                for (int x = 0; x < count; x++)
                    if (data.Modules[y][x])
                        canvas.DrawRect(x * w, y * h, w, h, paint);
        }
    }
}
