using System;
using System.Security.Cryptography;
using System.Text;

namespace DQR_API.Models
{
    public class Constants
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error,
            Debug
        }
        public static readonly string logDirectory = @"D:\DQR_APILogs";
        public static readonly string logFileName = @"DQRAPILog";
        public static readonly string apiLogFileName = @"ApiLog";
        public static readonly string txnApiLogFileName = @"TxnApiLog";

        /// <summary>
        /// Compares uppercase hex from BitConverter without regard to case, so it also accepts the
        /// lowercase output of ComputeHmac.
        /// </summary>
        public static bool ValidateHmac(string payload, string receivedHmac, string secretKey)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                var computedHmac = BitConverter.ToString(hash).Replace("-", "");
                return computedHmac.Equals(receivedHmac, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
