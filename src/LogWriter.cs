using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Velviro.DataAccess
{
    /// <summary>
    ///     Interface implementation that writes to the specified stream of characters.
    /// </summary>
    public class LogWriter : TextWriter
    {
        /// <summary>
        ///     When overridden in a derived class, writes a subarray of characters to the text string or stream.
        /// </summary>
        /// <param name="buffer">The character array to write data from.</param>
        /// <param name="index">The character position in the buffer at which to start reading data. </param>
        /// <param name="count">The maximum number of characters to write. </param>
        public override void Write(char[] buffer, int index, int count)
        {
            // Checked first to skip string building when debug output is off.
            if (!Logger.IsDebugEnabled) return;
            var valueToWrite = new string(buffer, index, count).TrimEnd('\r', '\n');
            // Line breaks inside the text become spaces so each write is one log line.
            valueToWrite = Regex.Replace(valueToWrite, @"\r\n?|\n", " ");
            Logger.Debug(valueToWrite);
        }

        /// <summary>
        ///     Writes a string to the text stream.
        /// </summary>
        /// <param name="value">The string to write.</param>
        public override void Write(string value)
        {
            // A null value writes nothing, as with any TextWriter.
            if (value == null || !Logger.IsDebugEnabled) return;
            var valueToWrite = value.TrimEnd('\r', '\n');
            valueToWrite = Regex.Replace(valueToWrite, @"\r\n?|\n", " ");
            Logger.Debug(valueToWrite);
        }

        /// <summary>
        ///     When overridden in a derived class, returns the
        ///     <see cref="T:System.Text.Encoding" /> in which the output is written.
        /// </summary>
        /// <returns>
        ///     The Encoding in which the output is written.
        /// </returns>
        public override Encoding Encoding => Encoding.Default;
    }
}
