using System;
using System.Globalization;
using System.IO;

namespace BRASATEC.Files.Readers.Conjoint.LegacyDraw
{
    /// <summary>
    /// Reads a draws file (.dra): one draw a line, "respNum drawNum fit u1 .. uk", the fields
    /// split by spaces or by tabs. Numbers use the invariant culture.
    /// </summary>
    public class LegacyUtilityDrawFileReader : IDisposable
    {
        public const string FileFilter = "Draws File (*.dra)|*.dra";

        private readonly StreamReader _reader;

        public LegacyUtilityDrawFileReader(string fileName)
        {
            _reader = new StreamReader(fileName);
        }

        /// <summary>
        /// Reads the next draw; false at the end of the file. tab tells whether the line's fields
        /// were split by tabs. A field that is not a number throws FormatException.
        /// </summary>
        public bool ReadNextDraw(ref int resp, ref int draw, ref double fit, ref bool tab, ref double[] utilities)
        {
            string line;
            do
            {
                line = _reader.ReadLine();
                if (line == null)
                {
                    return false;
                }
            }
            while (line.Trim().Length == 0);

            tab = line.IndexOf('\t') >= 0;
            string[] fields = line.Split(tab ? '\t' : ' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            resp = int.Parse(fields[0], CultureInfo.InvariantCulture);
            draw = int.Parse(fields[1], CultureInfo.InvariantCulture);
            fit = double.Parse(fields[2], CultureInfo.InvariantCulture);
            if (utilities == null || utilities.Length != fields.Length - 3)
            {
                utilities = new double[fields.Length - 3];
            }
            for (int i = 0; i < utilities.Length; i++)
            {
                utilities[i] = double.Parse(fields[i + 3], CultureInfo.InvariantCulture);
            }
            return true;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
