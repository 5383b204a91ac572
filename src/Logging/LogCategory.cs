/*
 * Formats log lines for one named category and writes each to standard error. Info, Warn and Error
 * differ only in the level word and in whether they take a data object or an exception.
 */
using System;
using System.Text;

namespace Dratavo.Logging
{
    /// <summary>
    /// Writes one line to standard error per call: time, category, level, message, the data
    /// object's properties and the exception.
    /// </summary>
    public class LogCategory
    {
        private readonly string _name;

        public LogCategory(string name)
        {
            _name = name;
        }

        public void Info(string message, object data = null)
        {
            Write("INFO", message, data, null);
        }

        public void Warn(string message, object data = null)
        {
            Write("WARN", message, data, null);
        }

        public void Warn(Exception exception, string message)
        {
            Write("WARN", message, null, exception);
        }

        public void Error(Exception exception, string message = null)
        {
            Write("ERROR", message, null, exception);
        }

        private void Write(string level, string message, object data, Exception exception)
        {
            var line = new StringBuilder();
            // Format "o" is the round-trip ISO 8601 form; a null message adds nothing.
            line.Append(DateTime.UtcNow.ToString("o")).Append(' ').Append(_name).Append(' ').Append(level).Append(' ').Append(message);
            if (data != null)
            {
                // Each public property is read by reflection, so new { reason } logs as
                // reason=ConnectionLost.
                foreach (var property in data.GetType().GetProperties())
                {
                    line.Append(' ').Append(property.Name).Append('=').Append(property.GetValue(data));
                }
            }

            if (exception != null)
            {
                // Append(object) uses ToString, which for an exception includes its type, message
                // and stack trace.
                line.Append(' ').Append(exception);
            }

            Console.Error.WriteLine(line);
        }
    }
}
