/*
 * Request and response shapes for a QR exchange with fixed-width numeric text. The request setters
 * normalise input as it is assigned, so the getters return already-formatted strings. The response
 * is a plain holder with no such formatting.
 */
namespace DQR_API.Models
{
    public class SBIQrRequest
    {
        private string _amountTransaction;
        private string _stan;

        /// <summary>
        /// Keeps the amount in minor units as 12 zero-padded digits.
        /// </summary>
        public string Amount_Transaction
        {
            get => _amountTransaction;
            set
            {
                // Parsing uses the current culture's decimal separator.
                if (decimal.TryParse(value, out decimal amt))
                {
                    // Multiplies by 100 and truncates. For example, "12.5" becomes 1250 and then
                    // "000000001250", and "12.345" becomes 1234. Results longer than 12 digits are
                    // not cut.
                    _amountTransaction = ((long)(amt * 100)).ToString().PadLeft(12, '0');
                }
                else
                {
                    // Text that is not a number is padded unchanged. A null value reaches PadLeft
                    // and throws a NullReferenceException.
                    _amountTransaction = value.PadLeft(12, '0');
                }
            }
        }
        public string Time_Transaction { get; set; }
        public string Date_Transaction { get; set; }
        public string QR_Expiry { get; set; }
        public string VRN { get; set; }
        public string VC { get; set; }
        public string Order_ID { get; set; }
        public string Terminal_ID { get; set; }
        public string MID { get; set; }

        /// <summary>
        /// Keeps the STAN as at least six digits.
        /// </summary>
        public string STAN
        {
            get => _stan;
            set
            {
                if (int.TryParse(value, out int stanInt))
                {
                    // "42" becomes "000042", and "-5" becomes "-000005". Values with more than six
                    // digits keep their full length.
                    _stan = stanInt.ToString("D6");
                }
                else
                {
                    // Input that is not an integer, such as "12a" or a value past the int range,
                    // is stored as given, without padding.
                    _stan = value;
                }
            }
        }
       
    }

    public class SBIQrResponse
    {
        public string Amount_Transaction { get; set; }
        public string STAN { get; set; }
        public string Time_Transaction { get; set; }
        public string Date_Transaction { get; set; }
        public string QR_Reference_Number { get; set; }
        public string Response_Code { get; set; }
        public string Terminal_ID { get; set; }
        public string MID { get; set; }
        public string QR_Data { get; set; }
    }
}
