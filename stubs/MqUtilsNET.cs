// Stand-in for the platform's utility library MqUtilsNET: event log (written to standard error), JSON and
// string helpers. Only the members the product calls.
using System;
using Newtonsoft.Json;

namespace MqUtilsNET
{
    public static class MqEventLog
    {
        public enum EventLogLevel { Minimal_Logging, Normal, Normal_Logging, High_Logging, Message }

        public static string Source { get; set; } = "MqEventLog";

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Normal) => Write("Information", message);
        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Normal) => Write("Warning", message);
        public static void LogError(string message) => Write("Error", message);
        public static void LogError(Exception e) => Write("Error", e.ToString());

        private static void Write(string kind, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + Source + " " + kind + ": " + message);
        }
    }

    public static class MqCenUtils
    {
        /// <summary>0 for null, DBNull or a value that is not a whole number.</summary>
        public static int IfNullL(object value)
        {
            int result;
            if (value is bool b) return b ? 1 : 0;
            return value != null && int.TryParse(value.ToString(), out result) ? result : 0;
        }
    }

    public static class VNString
    {
        public static string JSON_Serialize(object value) => JsonConvert.SerializeObject(value);
        public static string JSON_Serialize_ForDisplay(object value) =>
            JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        public static string SurroundSingleQuote(string value) => "'" + value.Replace("'", "\\'") + "'";
    }

    public class MqException : Exception
    {
        public MqException(string message) : base(message) { }
    }

    public static class Email
    {
        /// <summary>"Ann &lt;a@x&gt;" gives the display name Ann and the address a@x; a bare address has no display name.</summary>
        public static void Parse(string text, ref string dispName, ref string email)
        {
            text = text.Trim();
            int open = text.LastIndexOf('<');
            dispName = open > 0 ? text.Substring(0, open).Trim().Trim('"') : "";
            email = open >= 0 ? text.Substring(open + 1).TrimEnd('>').Trim() : text;
        }
    }
}
