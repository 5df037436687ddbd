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
        /// lowercase output of ComputeHmac. Every character is compared, so the time taken does not
        /// tell how much of a guess matched.
        /// </summary>
        public static bool ValidateHmac(string payload, string receivedHmac, string secretKey)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                var computedHmac = BitConverter.ToString(hash).Replace("-", "");
                string received = (receivedHmac ?? "").ToUpperInvariant();
                int difference = computedHmac.Length ^ received.Length;
                for (int i = 0; i < computedHmac.Length; i++)
                    difference |= computedHmac[i] ^ (i < received.Length ? received[i] : 0);
                return receivedHmac != null && difference == 0;
            }
        }
    }
}
