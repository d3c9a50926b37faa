using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Diagnostics.Core;
using BRASATEC.Files.Readers.Utilities.Stan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;

namespace BRASATEC.Analysis.Utilities.Providers.Draws.Stan
{
    /// <summary>
    /// A utilities provider that uses a Stan csv file for draws.
    /// </summary>
    /// <seealso cref="IUtilityDrawsProvider" />
    public class StanFileDrawsUtilitiesProvider : IUtilityProviderFileInfo, IUtilityProviderInfo, IUtilityDrawsProvider, IDisposable
    {
        private readonly MemoryMappedFile _mmf;
        private readonly string _mmfFileName = string.Empty;
        /// <summary>
        /// Maps respondent id to draw index to the byte offset of that draw's record in the temp
        /// file.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, long>> _offsets = new Dictionary<string, Dictionary<int, long>>();

        private readonly int _recordLength;
        private readonly int _drawCount;
        private readonly int _utilityCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="StanFileDrawsUtilitiesProvider"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="cultureInfo">The culture information.</param>
        /// <param name="cancellationToken">The cancellationToken.</param>
        /// <exception cref="System.IO.IOException">
        /// </exception>
        public StanFileDrawsUtilitiesProvider(string fileName, CultureInfo cultureInfo, CancellationToken cancellationToken)
        {
            try
            {
                using (TraceTimer tt = new TraceTimer($"Open {fileName}", false))
                {
                    _mmfFileName = Path.GetTempFileName();
                    Trace.WriteLine("StanFileDrawsUtilitiesProvider created temp file " + _mmfFileName);

                    StanUtilityFileReader sufr = new StanUtilityFileReader(fileName, cultureInfo);
                    _utilityCount = sufr.ParameterCount;
                    // Each record holds one fit value followed by the utilities, all doubles. With
                    // 10 utilities a record is (10 + 1) * 8 = 88 bytes.
                    _recordLength = (_utilityCount + 1) * sizeof(double);
                    _drawCount = sufr.DrawCount;

                    using (BinaryWriter bw = new BinaryWriter(new FileStream(_mmfFileName, FileMode.Create, FileAccess.Write)))
                    {
                        for (int i = 0; i < sufr.RespondentCount; i++)
                        {
                            for (int j = 0; j < sufr.DrawCount; j++)
                            {
                                // Records are written back to back, so the stream position before
                                // writing is where this draw's record starts.
                                long drawStartLocation = bw.BaseStream.Position;
                                // Respondent ids are 1-based positions in the source file, so the
                                // first respondent is "1".
                                string respondentId = $"{i + 1}";
                                if (!_offsets.ContainsKey(respondentId))
                                {
                                    _offsets[respondentId] = new Dictionary<int, long>();
                                }

                                _offsets[respondentId][j] = drawStartLocation;
                                // Write fit which is not in the Stan file
                                bw.Write(-1.0);

                                // Write all of the utilities of the draw
                                double[] rLogits = sufr.GetDraw(i, j);
                                for (int k = 0; k < _utilityCount; k++)
                                {
                                    bw.Write(rLogits[k]);
                                }
                            }

                            // Cancellation is checked once per respondent, so all of that
                            // respondent's draws are written before it can stop.
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        bw.Close();
                        // The writer must be closed first so every record is flushed and the file
                        // length is final; the map is read-only and sized to the whole file.
                        _mmf = MemoryMappedFile.CreateFromFile(_mmfFileName, FileMode.Open, null, new FileInfo(_mmfFileName).Length, MemoryMappedFileAccess.Read);
                        tt.Finish();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Dispose();
                // Rethrown unchanged so a cancellation is not wrapped by the general handler
                // below.
                throw;
            }
            catch (IOException ex)
            {
                Dispose();
                throw new IOException($"The file '{fileName}' could not be opened.  It may be open in another application.", ex);
            }
            catch (Exception ex)
            {
                Dispose();
                // The inner exception is not attached; only its message is carried into the new
                // text.
                throw new Exception($"An error occurred reading the utility file.  The file may be corrupted or have non-numeric values (excluding the header row).\n\nMore information: {ex.Message}");
            }
        }

        #region IUtilityProviderInfo Members

        /// <summary>
        /// Gets the name of this provider.
        /// </summary>
        public string Name
        {
            get { return "CSV Draws (STAN)"; }
        }

        /// <summary>
        /// Gets the type of the utility.
        /// </summary>
        /// <value>
        /// The type of the utility.
        /// </value>
        public UtilityType UtilityType
        {
            get { return UtilityType.Draws; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="StanFileDrawsUtilitiesProvider" /> supports fit statistics.
        /// </summary>
        /// <value>
        ///   <c>true</c> if supports fit statistics; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsFitStatistic
        {
            // Every draw's fit is the placeholder -1, as the Stan file holds none.
            get { return false; }
        }

        /// <summary>
        /// Gets the file filter to use with File / Open dialog.
        /// </summary>
        public string FileFilter
        {
            get { return "Comma-separated values (*.csv)|*.csv"; }
        }

        #endregion IUtilityProviderInfo Members

        #region IUtilityDrawsProvider Members

        /// <summary>
        /// Gets the type of the utility.
        /// </summary>
        /// <value>
        /// The type of the utility.
        /// </value>
        UtilityType IUtilityDrawsProvider.UtilityType
        {
            get { return UtilityType; }
        }

        /// <summary>
        /// Gets the number of respondents.
        /// </summary>
        /// <value>
        /// The respondent count.
        /// </value>
        public int RespondentCount
        {
            // Counts only respondents that got at least one draw written; with zero draws a
            // respondent gets no entry.
            get { return _offsets.Count; }
        }

        /// <summary>
        /// Gets the number of draws.
        /// </summary>
        /// <value>
        /// The draw count.
        /// </value>
        public int DrawCount
        {
            get { return _drawCount; }
        }

        /// <summary>
        /// Gets the number of utilities in each draw.
        /// </summary>
        /// <value>
        /// The utility count.
        /// </value>
        public int UtilityCount
        {
            get { return _utilityCount; }
        }

        /// <summary>
        /// Gets the respondent ids from the input file.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A list of respondent ids
        /// </returns>
        public Task<IEnumerable<string>> GetRespondentIdsAsync(CancellationToken cancellationToken)
        {
            // Returns the live key collection rather than a copy, in respondent order as written.
            return Task.FromResult<IEnumerable<string>>(_offsets.Keys);
        }

        /// <summary>
        /// Gets the utilities for a respondent's draw.
        /// </summary>
        /// <param name="id">The respondent identifier.</param>
        /// <param name="draw">The draw number.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// The utilities for the respondent's draw.
        /// </returns>
        public Task<UtilityRecord> GetDrawAsync(string id, int draw, CancellationToken cancellationToken)
        {
            UtilityRecord rec = new UtilityRecord { ID = id, Weight = 1 };
            rec.Utilities = new double[_utilityCount];
            // Throws if the id or draw index was never written. The view covers exactly one record
            // starting at its stored offset.
            using (MemoryMappedViewAccessor acc = _mmf.CreateViewAccessor(_offsets[id][draw], _recordLength, MemoryMappedFileAccess.Read))
            {
                // The fit is always -1 here, since the source file carries no fit.
                rec.Fit = acc.ReadDouble(0);
                // Utilities start after the 8-byte fit value at the front of the record.
                acc.ReadArray(sizeof(double), rec.Utilities, 0, _utilityCount);
            }

            return Task.FromResult(rec);
        }

        #endregion IUtilityDrawsProvider Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The map is released before the delete, since the file cannot be removed while it is
            // still mapped.
            _mmf?.Dispose();
            // Cleanup failures are ignored so disposal never throws over a leftover temp file.
            try
            {
                if (File.Exists(_mmfFileName))
                {
                    File.Delete(_mmfFileName);
                }
            }
            catch
            {
            }
        }
    }
}
