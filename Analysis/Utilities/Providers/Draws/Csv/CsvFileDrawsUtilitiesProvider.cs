/*
 * Converts a CSV of per-respondent draws into a binary temp file of doubles, then serves single
 * draws by reading fixed-length records through a read-only memory-mapped view. The constructor
 * streams the CSV rows, records each row's byte offset under its respondent id and zero-based draw
 * number, and writes the fit followed by the utilities. The mapping is opened only after the temp
 * file is fully written. GetDrawAsync looks up an offset and reads one record. Dispose releases
 * the mapping and tries to delete the temp file, and the constructor calls it on every failure
 * path.
 */
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Diagnostics.Core;
using BRASATEC.Files.Readers.Csv;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRASATEC.Analysis.Utilities.Providers.Draws.Csv
{
    /// <summary>
    /// A CSV file draws utility provider.  This provider loads all draws from the file into a temp file for selective access during design search
    /// using a memory mapped file accessor.  This prevents the needing to load the entire file into memory with each instantiation of a provider 
    /// object, thus making the provider thread-safe.  Draw data is stored as double-precision.
    /// </summary>
    public class CsvFileDrawsUtilitiesProvider : IUtilityProviderFileInfo, IUtilityProviderInfo, IUtilityDrawsProvider, IDisposable
    {
        #region Private variables

        private readonly MemoryMappedFile _mmf;
        private readonly string _mmfFileName = string.Empty;
        /// <summary>
        /// Respondent id, then zero-based draw number, maps to the byte position of that draw's
        /// record in the temp file.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, long>> _offsets = new Dictionary<string, Dictionary<int,long>>();
        /// <summary>
        /// Byte width of one record: the fit plus every utility, each an 8-byte double.
        /// </summary>
        private readonly int _recordLength;
        /// <summary>
        /// Counts every written row during construction, then is divided by the respondent count to
        /// give draws per respondent.
        /// </summary>
        private readonly int _drawCount;
        private readonly int _utilityCount;        
        #endregion

        #region Constructor

        public CsvFileDrawsUtilitiesProvider(string strFile, CultureInfo locale, CancellationToken cancellationToken)
        {
            try
            {
                using (var timer = new TraceTimer(string.Format("Open {0}", strFile), false))
                {
                    _mmfFileName = Path.GetTempFileName();
                    Trace.WriteLine("RandomCSVDrawUtilityProvider created temp file " + _mmfFileName);

                    using (var csvReader = new NumericCsvFileReader(strFile, locale, new int[1]))
                    {
                        var record = csvReader.ReadRecord();

                        var itemCount = record.Count();
                        // Columns are id, draw number, fit, then utilities, so 13 columns give 10
                        // utilities and an 88-byte record.
                        _utilityCount = itemCount - 3;

                        // fit and utilities
                        _recordLength = sizeof(double) * (_utilityCount + 1);

                        using (var writer = new BinaryWriter(new FileStream(_mmfFileName, FileMode.Create, FileAccess.Write)))
                        {
                            while (record != null)
                            {
                                try
                                {
                                    // track the current offset so we can write it to a dictionary
                                    var currentOffset = writer.BaseStream.Position;

                                    // The id stays a string key and is not parsed as a number.
                                    var id = record[0];

                                    // be sure to account for the 0-index
                                    var drawNumber = Convert.ToInt32(record[1], locale) - 1;

                                    // create an entry in the stream offset map
                                    if (!_offsets.ContainsKey(id))
                                    {
                                        _offsets[id] = new Dictionary<int, long>();
                                    }

                                    // The offset is the stream position before the row is written,
                                    // so with fixed-width rows the third row starts at 176 bytes
                                    // when records are 88 bytes.
                                    _offsets[id][drawNumber] = currentOffset;

                                    // write the fit and utilities to file
                                    writer.Write(Convert.ToDouble(record[2], locale));

                                    // Starts at column 3 to skip the id, draw number and fit
                                    // already handled.
                                    for (int i = 3; i < itemCount; i++)
                                    {
                                        // write NaN if the value is blank
                                        if (string.IsNullOrWhiteSpace(record[i]))
                                        {
                                            // Blank cells still write 8 bytes, which keeps every
                                            // record at _recordLength so the stored offsets stay
                                            // aligned.
                                            writer.Write(double.NaN);
                                        }
                                        else
                                        {
                                            writer.Write(double.Parse(record[i], locale));
                                        }
                                    }

                                    _drawCount++;
                                }
                                catch (ArgumentException)
                                {
                                    throw new ArgumentException(string.Format("On or near line {0}: There is a duplicate respondent number in the utility data.", csvReader.Line));
                                }
                                catch (FormatException)
                                {
                                    throw new Exception(string.Format("On or near line {0}: One or more fields cannot be converted to numbers.", csvReader.Line));
                                }
                                catch (Exception ex)
                                {
                                    // These per-line messages are caught again by the outer
                                    // handler below and wrapped into its general message.
                                    throw new Exception(string.Format("On or near line {0}: {1}", csvReader.Line, ex.Message));
                                }

                                // Checked once per row and outside the inner try, so cancellation
                                // skips the per-line wrapping and reaches the handler that
                                // rethrows it unchanged.
                                cancellationToken.ThrowIfCancellationRequested();

                                record = csvReader.ReadRecord();
                            }

                            // Closing here flushes all data to disk before the mapping is created
                            // over the file's final length.
                            writer.Close();
                        }
                    }

                    // draw count is the total lines read from the CSV file divided by the number of respondents
                    _drawCount = _drawCount / _offsets.Count;

                    // create the temp file accessor
                    _mmf = MemoryMappedFile.CreateFromFile(_mmfFileName, FileMode.Open, null, new FileInfo(_mmfFileName).Length, MemoryMappedFileAccess.Read);

                    timer.Finish();
                }
            }
            catch (OperationCanceledException)
            {
                // Cleanup runs before the object exists; _mmf may still be null here, which
                // Dispose tolerates.
                Dispose();
                throw;
            }
            catch (IOException ex)
            {
                Dispose();
                throw new IOException(string.Format("The file '{0}' could not be opened.  It may be open in another application.", strFile), ex);
            }
            catch (Exception ex)
            {
                Dispose();
                throw new Exception(string.Format("An error occurred reading the utility file.  The file may be corrupted or have non-numeric values (excluding the header row).\n\nMore information: {0}", ex.Message));
            }
        }
        #endregion

        #region Properties

        public string Name { get { return "CSV Draws"; } }

        public UtilityType UtilityType { get { return UtilityType.Draws; } }
        UtilityType IUtilityDrawsProvider.UtilityType { get { return UtilityType; } }

        public bool SupportsFitStatistic { get { return true; } }
        
        public string FileFilter { get { return "Comma-separated values (*.csv)|*.csv"; } }

        /// <summary>
        /// Equals the number of distinct ids seen in the first column.
        /// </summary>
        public int RespondentCount { get { return _offsets.Count; } }

        /// <summary>
        /// Integer division of total rows by respondents: 3 respondents and 1500 rows give 500,
        /// while 1501 rows would also give 500.
        /// </summary>
        public int DrawCount { get { return _drawCount; } }

        public int UtilityCount { get { return _utilityCount; } }

        #endregion

        #region Methods

        public Task<IEnumerable<string>> GetRespondentIdsAsync(CancellationToken cancellationToken)
        {
            // Returns the live key collection of the offset map, already completed, with no copy
            // taken.
            return Task.FromResult(_offsets.Keys.AsEnumerable());
        }

        /// <summary>
        /// The draw index is zero-based because the constructor subtracted 1 from the CSV draw
        /// number; an unknown id or draw throws from the dictionary lookup, and the token is not
        /// used.
        /// </summary>
        public Task<UtilityRecord> GetDrawAsync(string id, int draw, CancellationToken cancellationToken)
        {
            var record = new UtilityRecord()
            {
                ID = id,
                Weight = 1,
                Utilities = new double[_utilityCount],
            };

            // Each call opens a view that covers exactly one record starting at that draw's stored
            // offset.
            using (var accessor = _mmf.CreateViewAccessor(_offsets[id][draw], _recordLength, MemoryMappedFileAccess.Read))
            {
                // read byte offsets are important since the temp file data is doubles.  be sure to offset the read per the size of the data type.
                record.Fit = accessor.ReadDouble(0);
                // Utilities start at byte 8, right after the fit; with 10 utilities this reads
                // bytes 8 through 87.
                accessor.ReadArray<double>(1 * sizeof(double), record.Utilities, 0, _utilityCount);
            }

            return Task.FromResult(record);
        }
        #endregion

        public void Dispose()
        {
            // The mapping is released first so the temp file is no longer held open when deletion
            // is attempted.
            _mmf?.Dispose();

            // Deletion errors are swallowed so Dispose does not throw, including when it runs from
            // the constructor's failure handlers.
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
