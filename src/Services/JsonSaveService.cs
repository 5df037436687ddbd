/*
 * Appends JSON snapshots of objects to files under one log directory. The directory comes from
 * configuration or defaults to a JsonLogs folder beside the application, and it is created when
 * the service is built. Each save wraps the indented JSON in start and end marker lines carrying
 * the given type label.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

namespace DQR_API.Services
{
    public class JsonSaveService
    {
        private readonly string _logDirectory;

        public JsonSaveService()
        {
            // The JsonLogDirectory setting takes precedence. Without it, the path falls back to
            // the app's base directory.
            _logDirectory = ConfigurationManager.AppSettings["JsonLogDirectory"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JsonLogs");
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        /// <summary>
        /// Runs synchronously despite the Task return type. Calls with the same prefix and
        /// timestamp append further marked blocks to one file, which produces names like
        /// "Req_20240101.json".
        /// </summary>
        public async Task<string> SaveJsonAsync(object data, string filePrefix, string timestamp, string type)
        {
            try
            {
                var fileName = $"{filePrefix}_{timestamp}.json";
                var filePath = Path.Combine(_logDirectory, fileName);
                
                // Three separate appends, so a failure partway through can leave a start marker
                // with no JSON or no end marker.
                File.AppendAllText(filePath, $"===================" + type + $"===================" + Environment.NewLine);
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.AppendAllText(filePath, json);
                File.AppendAllText(filePath, Environment.NewLine + $"===================" + type + $" END===================" + Environment.NewLine);
                return filePath;
            }
            catch (Exception ex)
            {
                // Errors go only to the console, and the caller gets null in place of a path.
                Console.WriteLine($"Failed to save JSON: {ex.Message}");
                return null;
            }
        }
    }
}
