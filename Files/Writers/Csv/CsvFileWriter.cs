using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BRASATEC.Files.Writers.Csv
{
    /// <summary>
    /// Writes records to a CSV file. Fields are separated by the culture's list separator and
    /// numbers are formatted with the culture; a field holding the separator or a quote is quoted,
    /// its quotes doubled.
    /// </summary>
    public class CsvFileWriter : IDisposable
    {
        private readonly CultureInfo _culture;
        private readonly string _separator;
        private StreamWriter _writer;

        public CsvFileWriter(string fileName, CultureInfo culture)
        {
            _culture = culture;
            _separator = culture.TextInfo.ListSeparator;
            _writer = new StreamWriter(fileName);
        }

        public void WriteRecord(IEnumerable<object> fields)
        {
            _writer.WriteLine(string.Join(_separator, fields.Select(Format)));
        }

        private string Format(object field)
        {
            var text = field is IFormattable formattable ? formattable.ToString(null, _culture) : field?.ToString() ?? "";
            if (text.Contains(_separator) || text.Contains('"'))
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }

        /// <summary>
        /// A second call does nothing.
        /// </summary>
        public void Close()
        {
            _writer?.Close();
            _writer = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
