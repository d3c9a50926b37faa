using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BRASATEC.Files.Readers.Csv
{
    /// <summary>
    /// Reads a CSV file of numbers: fields are separated by the culture's list separator and may
    /// be quoted; the header row is skipped. Every non-blank field outside the text columns must
    /// be a number in the culture's format.
    /// </summary>
    public class NumericCsvFileReader : IDisposable
    {
        private readonly StreamReader _reader;
        private readonly CultureInfo _culture;
        private readonly string _separator;
        private readonly int[] _textColumns;

        public NumericCsvFileReader(string fileName, CultureInfo culture, int[] textColumns)
        {
            _culture = culture;
            _separator = culture.TextInfo.ListSeparator;
            _textColumns = textColumns;
            _reader = new StreamReader(fileName);
            _reader.ReadLine();
            Line = 1;
        }

        /// <summary>
        /// The number of the last line read (the header is line 1).
        /// </summary>
        public int Line { get; private set; }

        /// <summary>
        /// The next record's fields, or null at the end of the file. Blank lines are skipped.
        /// </summary>
        /// <exception cref="FormatException">A non-blank field outside the text columns is not a number.</exception>
        public string[] ReadRecord()
        {
            string line;
            do
            {
                line = _reader.ReadLine();
                if (line == null)
                {
                    return null;
                }
                Line++;
            }
            while (line.Length == 0);

            string[] fields = Split(line);
            for (int i = 0; i < fields.Length; i++)
            {
                if (!_textColumns.Contains(i) && !string.IsNullOrWhiteSpace(fields[i])
                    && !double.TryParse(fields[i], NumberStyles.Float | NumberStyles.AllowThousands, _culture, out _))
                {
                    throw new FormatException($"Line {Line}, field {i + 1}: '{fields[i]}' is not a number.");
                }
            }
            return fields;
        }

        /// <summary>
        /// Splits a line at the separators outside quotes; a quoted field loses its quotes and a
        /// doubled quote inside it stands for one quote.
        /// </summary>
        private string[] Split(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (quoted)
                {
                    if (line[i] != '"')
                    {
                        field.Append(line[i]);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (line[i] == '"')
                {
                    quoted = true;
                }
                else if (string.CompareOrdinal(line, i, _separator, 0, _separator.Length) == 0)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    i += _separator.Length - 1;
                }
                else
                {
                    field.Append(line[i]);
                }
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
