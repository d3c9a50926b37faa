/*
 * Converts a legacy utility draws file into a temporary binary file of fixed-length records, then
 * serves single draws from it through a read-only memory-mapped view. The constructor reads each
 * draw once and writes its fit followed by its utilities as doubles. It also records each draw's
 * byte offset, keyed by respondent id and zero-based draw index. GetDrawAsync uses those offsets
 * to read one record without rereading the source. Dispose releases the map and deletes the
 * temporary file, and the constructor calls it itself on failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using BRASATEC.Analysis.Utilities.Abstractions;
using BRASATEC.Diagnostics.Core;
using BRASATEC.Files.Readers.Conjoint.LegacyDraw;

namespace BRASATEC.Analysis.Utilities.Providers.Draws.Dra
{
    public class DraFileDrawsUtilitiesProvider : IUtilityProviderFileInfo, IUtilityProviderInfo, IUtilityDrawsProvider, IDisposable
    {
        public string Name => "Legacy Draws";
        public UtilityType UtilityType => UtilityType.Draws;
        public bool SupportsFitStatistic => true;
        public string FileFilter => LegacyUtilityDrawFileReader.FileFilter;
        UtilityType IUtilityDrawsProvider.UtilityType => UtilityType;
        public int RespondentCount => _offsets.Count;
        public int DrawCount => _drawCount;
        public int UtilityCount => _utilityCount;

        private readonly MemoryMappedFile _mmf;
        /// <summary>
        /// Bytes per record: one double for the fit plus one per utility, so three utilities give 8
        /// * 4 = 32.
        /// </summary>
        private readonly int _recordLength;
        /// <summary>
        /// Counts every draw read, then becomes draws per respondent once the constructor divides
        /// it.
        /// </summary>
        private readonly int _drawCount;
        private readonly int _utilityCount;
        private readonly string _mmfFileName = string.Empty;
        /// <summary>
        /// Maps respondent id, the number as a decimal string, to a map from zero-based draw index
        /// to that record's byte offset in the temporary file.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, long>> _offsets = new Dictionary<string, Dictionary<int, long>>();

        public DraFileDrawsUtilitiesProvider(string strFile, CancellationToken cancellationToken)
        {
            try
            {
                using (var timer = new TraceTimer($"Open {strFile}", false))
                {
                    // memory mapped file
                    _mmfFileName = Path.GetTempFileName();
                    Trace.WriteLine("DraFileDrawsUtilitiesProvider created temp file " + _mmfFileName);

                    using (var reader = new LegacyUtilityDrawFileReader(strFile))
                    {
                        int resp = 0;
                        int draw = 0;
                        double fit = 0;
                        bool tab = false;
                        double[] utilities = null;
                        using (var writer = new BinaryWriter(new FileStream(_mmfFileName, FileMode.Create, FileAccess.Write)))
                        {
                            int line = 1;
                            while (reader.ReadNextDraw(ref resp, ref draw, ref fit, ref tab, ref utilities))
                            {
                                try
                                {
                                    // The first draw fixes the utility count and record length,
                                    // because _utilityCount is zero only until then.
                                    if (_utilityCount == 0)
                                    {
                                        _utilityCount = utilities.Length;
                                        _recordLength = 8 * (_utilityCount + 1);
                                    }

                                    // Records are written back to back, so the stream position
                                    // before writing is the record's start offset.
                                    var offset = writer.BaseStream.Position;
                                    string id = resp.ToString();
                                    if (!_offsets.ContainsKey(id))
                                    {
                                        _offsets[id] = new Dictionary<int, long>();
                                    }
                                    // Draw numbers in the file are one-based, and storing draw - 1
                                    // lets GetDrawAsync take zero-based indexes. A repeated
                                    // respondent and draw pair overwrites the earlier offset.
                                    _offsets[id][draw - 1] = offset;
                                    writer.Write(fit);
                                    for (int i = 0; i < utilities.Length; i++)
                                    {
                                        writer.Write(utilities[i]);
                                    }
                                    _drawCount++;
                                    line++;
                                }
                                catch (ArgumentException)
                                {
                                    // Each per-draw failure is rethrown with the current line
                                    // number, and the constructor's outer handler then wraps it
                                    // again.
                                    throw new ArgumentException($"On or near line {line}: There is a duplicate respondent number in the utility data.");
                                }
                                catch (FormatException)
                                {
                                    throw new Exception($"On or near line {line}: One or more fields cannot be converted to numbers.");
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"On or near line {line}: {e.Message}");
                                }
                                // This is checked once per draw, and the resulting
                                // OperationCanceledException reaches the outer handler, which
                                // disposes and removes the temporary file.
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                            // Every record has to be flushed before the file's length is read for
                            // the mapping below.
                            writer.Close();
                        }
                    }

                    // Integer division of total draws by respondent count: 500 draws over 5
                    // respondents give 100.
                    _drawCount /= _offsets.Count;

                    // The file is mapped read-only with its full length. The map has no name (named
                    // maps are Windows-only), so two providers never share one.
                    _mmf = MemoryMappedFile.CreateFromFile(_mmfFileName, FileMode.Open, null, new FileInfo(_mmfFileName).Length, MemoryMappedFileAccess.Read);

                    timer.Finish();
                }
            }
            catch (OperationCanceledException) { Dispose(); throw; }
            catch (IOException ioe)
            {
                // Every failure path disposes first so the temporary file is removed, since the
                // caller never gets an object to dispose.
                Dispose();
                throw new IOException($"The file '{strFile}' could not be opened.  It may be open in another application.", ioe);
            }
            catch (Exception e)
            {
                Dispose();
                throw new Exception($"An error occurred reading the utility file.  The file may be corrupted or have non-numeric values (excluding the header row).\n\nMore information: {e.Message}");
            }
        }

        public Task<IEnumerable<string>> GetRespondentIdsAsync(CancellationToken cancellationToken)
        {
            // Returns the dictionary's own key collection, holding the decimal-string ids built
            // while reading.
            return Task.FromResult<IEnumerable<string>>(_offsets.Keys);
        }

        public Task<UtilityRecord> GetDrawAsync(string id, int draw, CancellationToken cancellationToken)
        {
            var record = new UtilityRecord()
            {
                ID = id,
                Weight = 1,
                Utilities = new double[_utilityCount]
            };

            // The view covers exactly one record. Draw is zero-based here, and an unknown id or
            // draw makes the dictionary lookup throw KeyNotFoundException.
            using (var view = _mmf.CreateViewAccessor(_offsets[id][draw], _recordLength, MemoryMappedFileAccess.Read))
            {
                // read fit
                record.Fit = view.ReadDouble(0);
                // Utilities start right after the eight-byte fit and fill the array in file order.
                view.ReadArray(sizeof(double), record.Utilities, 0, _utilityCount);
            }

            // The read runs synchronously, so an already completed task is returned.
            return Task.FromResult(record);
        }

        public void Dispose()
        {
            // _mmf is null when the constructor failed before mapping, hence the null check. The
            // map is released before deletion so it no longer holds the file.
            _mmf?.Dispose();
            try
            {
                if (File.Exists(_mmfFileName))
                {
                    File.Delete(_mmfFileName);
                }
            }
            catch
            {
                // ignored, can't do anything anyway and not guaranteed that the file is deleted after _mmf.Dispose()
            }
        }
    }
}
