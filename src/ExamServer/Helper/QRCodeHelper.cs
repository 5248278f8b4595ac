/*
 * Renders text as a QR code of the given pixel size with error correction level Q, lays a base64
 * PNG logo over its center, and returns the result as plain base64 PNG text. GenerateQRCode draws
 * the code on a Skia surface and snapshots it; AddLogoToImage composites the logo onto a copy, and
 * EncodeImageToBase64 turns that into a string.
 */
using SkiaSharp;
using SkiaSharp.QrCode;
using System;
using System.Linq;

namespace IXRARIX.ExamServer.Helper
{
    public partial class QRCodeHelper
    {
        public static string GenerateQRCode(string qrCodeContent, int width, int height, string logo)
        {

            using var qrGenerator = new QRCodeGenerator();
            // Level Q lets a QR code recover from about a quarter of its codewords being damaged,
            // which leaves room for the logo covering the center.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrCodeContent, ECCLevel.Q);

                var info = new SKImageInfo(width, height);
            using var surface = SKSurface.Create(info);

            SKCanvas canvas = surface.Canvas;
            canvas.Render(qrCodeData, info.Width, info.Height);

            using var qrCodeImage = surface.Snapshot();

            using var result = AddLogoToImage(qrCodeImage, logo);
            return EncodeImageToBase64(result);
           
        }

        private static SKImage AddLogoToImage(SKImage qrCodeImage, string logoBase64)
        {
            // 解码Base64编码的logo图片
            var logoBase64Trimmed = logoBase64.Replace("data:image/png;base64,", "");
            // Only the PNG data-URI prefix is stripped, so any other input must already be bare
            // base64 or this throws FormatException.
            var logoBytes = Convert.FromBase64String(logoBase64Trimmed);

            // 从QR码图像创建SKBitmap
            using var qrCodePng = qrCodeImage.Encode(SKEncodedImageFormat.Png, 100);
            using var qrCodeBitmap = SKBitmap.Decode(qrCodePng);
            using var logoBitmap = SKBitmap.Decode(logoBytes);

    
            // The logo is capped at a fifth of the QR side and never enlarged: a 300px code with a
            // 100px logo gives 60px.
            int logoWidth = Math.Min(qrCodeBitmap.Width/ 5, logoBitmap.Width);
            int logoHeight = Math.Min(qrCodeBitmap.Height / 5, logoBitmap.Height);
            // 创建一个新的SKBitmap来调整logo的大小
            using var resizedLogo = new SKBitmap(logoWidth, logoHeight);
            using (var canvas = new SKCanvas(resizedLogo))
            {
                var destRect = new SKRect(0, 0, logoWidth, logoHeight);
                canvas.DrawBitmap(logoBitmap, destRect);
            }
            {
                // 创建SKSurface来组合二维码和logo
                using (var resultSurface = SKSurface.Create(qrCodeBitmap.Info))
                {
                    var canvas = resultSurface.Canvas;
                    // 将二维码绘制到结果图像上
                    canvas.DrawBitmap(qrCodeBitmap, 0, 0);
               
                    // 将logo图片绘制到二维码图像的中心
                    float x = (qrCodeBitmap.Width - resizedLogo.Width) / 2;
                    // Integer division happens before the float conversion, so a 61px logo on
                    // 300px lands at 119, not 119.5.
                    float y = (qrCodeBitmap.Height - resizedLogo.Height) / 2;
                   canvas.DrawBitmap(resizedLogo, x, y);
                    return resultSurface.Snapshot();
                }
            }
        }

        /// <summary>
        /// PNG is lossless, so the quality value has no effect, and the text returned carries no
        /// data-URI prefix.
        /// </summary>
        private static string EncodeImageToBase64(SKImage image)
        {
            using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                byte[] imageData = data.ToArray();
                return Convert.ToBase64String(imageData);
            }
        }
    }
}
