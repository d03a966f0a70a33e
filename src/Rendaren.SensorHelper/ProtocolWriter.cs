using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Rendaren.SensorHelper
{
    /// <summary>
    /// Writes protocol records as one JSON object per line on standard output and diagnostics the
    /// same way on standard error. The request thread and the sampling thread both write, so every
    /// line is written under one lock; no write method throws.
    /// </summary>
    internal static class ProtocolWriter
    {
        private static readonly object WriteLock = new object();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Returns false when the record could not be serialized or written.
        /// </summary>
        public static bool Write(IDictionary<string, object> record)
        {
            return WriteLine(Console.Out, record);
        }

        public static void WriteProgress(IDictionary<string, object> record)
        {
            WriteLine(Console.Out, record);
        }

        /// <summary>
        /// Writes the record that ends the helper: an error with no request id, marked fatal.
        /// </summary>
        public static bool TryWriteFatalError(string code, string message)
        {
            var record = new Dictionary<string, object>();
            record["type"] = "error";
            record["id"] = null;
            record["code"] = code;
            record["message"] = message;
            record["fatal"] = true;
            return Write(record);
        }

        public static void WriteDiagnostic(string message, Exception exception)
        {
            var record = CreateDiagnostic(exception);
            record["message"] = message;
            WriteLine(Console.Error, record);
        }

        public static void WriteDiagnosticObject(string name, IDictionary<string, object> detail, Exception exception)
        {
            var record = CreateDiagnostic(exception);
            record["name"] = name;
            record["detail"] = detail;
            WriteLine(Console.Error, record);
        }

        private static Dictionary<string, object> CreateDiagnostic(Exception exception)
        {
            var record = new Dictionary<string, object>();
            record["type"] = "diagnostic";
            record["timestamp_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            if (exception != null)
            {
                record["exception_type"] = exception.GetType().FullName;
                record["exception_message"] = exception.Message;
                record["exception"] = exception.ToString();
            }
            return record;
        }

        private static bool WriteLine(TextWriter writer, IDictionary<string, object> record)
        {
            try
            {
                lock (WriteLock)
                {
                    // JSON escapes line breaks, so each record stays on a single line.
                    writer.WriteLine(Serializer.Serialize(record));
                    writer.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
