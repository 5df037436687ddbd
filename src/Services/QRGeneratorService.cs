/*
 * Turns a payment URI string into a PNG QR code and returns it as a base64 data URI. Success and
 * failure are both logged through a single shared logger. A failure yields an empty string instead
 * of an exception.
 */
using DQR_API.Logger;
using DQR_API.Models;
using QRCoder;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DQR_API.Services
{
    public static class QRGeneratorService
    {
        private readonly static Logger.Logger logger;
        /// <summary>
        /// Builds the one logger that every call shares, in the directory set in Constants.
        /// </summary>
        static QRGeneratorService()
        {
             logger = new Logger.Logger(Constants.logDirectory);
        }

        /// <summary>
        /// Uses error-correction level Q and 20 pixels per module, so longer URIs give larger
        /// images.
        /// </summary>
        public static string GenerateQRCodeBase64(string upiUri)
        {
            try
            {
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(upiUri, QRCodeGenerator.ECCLevel.Q))
                using (QRCode qrCode = new QRCode(qrCodeData))
                using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
                using (MemoryStream ms = new MemoryStream())
                {
                    qrCodeImage.Save(ms, ImageFormat.Png);
                    byte[] byteImage = ms.ToArray();
                    var base64image = Convert.ToBase64String(byteImage);

                    // The full input URI is written to the log on each success.
                    logger.Log($"QR Code base64 for {upiUri}", Constants.LogLevel.Info);
                    return $"data:image/png;base64,{base64image}";
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            // Reached only after an exception. Callers must treat "" as failure because no
            // exception reaches them.
            return "";
        }
    }
}
