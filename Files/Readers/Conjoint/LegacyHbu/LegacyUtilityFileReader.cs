using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;

namespace BRASATEC.Files.Readers.Conjoint.LegacyHbu
{
    /// <summary>
    /// Reads a utility file (.hbu) as LegacyUtilityFileWriter writes it: the header first, then one
    /// respondent at a time.
    /// </summary>
    public class LegacyUtilityFileReader : IDisposable
    {
        private readonly StreamReader _reader;

        public LegacyUtilityFileReader(string fileName)
        {
            _reader = new StreamReader(fileName);
        }

        /// <summary>
        /// The number of the last line read (1-based).
        /// </summary>
        public int Line { get; private set; }

        /// <summary>
        /// A matrix diagonal of 1 reads as CategoricalCoding, -1 as LinearFunction and 0 as
        /// DotsumSensitivity; interactions come back as [a, b] pairs with a &lt; b, in row order.
        /// </summary>
        public void ReadHeader(ref int attributeCount, ref int[] levelCounts, ref AttributeCodingMethod[] methods, ref int[][] interactions, ref string[] labels, ref bool hasNone)
        {
            var counts = ReadNumbers(int.Parse);
            attributeCount = counts[0];
            hasNone = counts[1] != 0;
            levelCounts = ReadNumbers(int.Parse);

            methods = new AttributeCodingMethod[attributeCount];
            var pairs = new List<int[]>();
            for (int a = 0; a < attributeCount; a++)
            {
                var row = ReadNumbers(int.Parse);
                methods[a] = row[a] == 1 ? AttributeCodingMethod.CategoricalCoding
                           : row[a] == -1 ? AttributeCodingMethod.LinearFunction
                           : AttributeCodingMethod.DotsumSensitivity;
                for (int b = a + 1; b < attributeCount; b++)
                {
                    if (row[b] != 0)
                    {
                        pairs.Add(new[] { a, b });
                    }
                }
            }
            interactions = pairs.ToArray();

            labels = new string[counts[2]];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = ReadLine();
            }
        }

        /// <summary>
        /// Reads the next respondent into a new utilities array; false at the end of the file.
        /// </summary>
        public bool ReadNextRespondent(ref int respNum, ref double fit, ref double[] utilities)
        {
            if (_reader.Peek() < 0)
            {
                return false;
            }
            var head = ReadFields();
            respNum = int.Parse(head[0], CultureInfo.InvariantCulture);
            fit = double.Parse(head[1], CultureInfo.InvariantCulture);
            utilities = ReadNumbers(double.Parse);
            return true;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        private string ReadLine()
        {
            var line = _reader.ReadLine() ?? throw new EndOfStreamException($"The utility file ends early, after line {Line}.");
            Line++;
            return line;
        }

        private string[] ReadFields()
        {
            return ReadLine().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private T[] ReadNumbers<T>(Func<string, IFormatProvider, T> parse)
        {
            return ReadFields().Select(field => parse(field, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
