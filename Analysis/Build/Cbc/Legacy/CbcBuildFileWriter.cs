/*
 * Writes a CBC build file in one pass and fills in offsets afterwards. The file opens with a
 * 52-byte header: an 8-byte tag, an int format value and five long section offsets. The
 * constructor then writes the PROJDATA section and an optional ENGNDATA section, and AddRespondent
 * grows a RESPDATA section by one record per call. EndBuild patches the RESPDATA length and count,
 * appends the RESPOFST offset table and the RESPDTID ID list, records their offsets in the header,
 * closes the file and may run a deficiency test on it by name. The counters shared by these steps
 * feed both GetReport overloads, which belong after EndBuild because only EndBuild sets the
 * deficiency flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Analysis.Build.Cbc.Abstractions;
using System.IO;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Analysis.Cbc.BucketCounter;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core.Extensions;
using System.Threading;
using BRASATEC.Shared.ReportGrid.Abstractions;
using BRASATEC.Shared.Progress.Abstractions;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
    /// <summary>
    /// Calls run in order: constructor, one AddRespondent per respondent, then EndBuild. Between
    /// calls the stream sits at the end of the file, because every step that seeks back to patch a
    /// value seeks to the end again.
    /// </summary>
    public class CbcBuildFileWriter : IDisposable
    {
        private readonly string _fileName;
        private readonly IAttributeModel _attributeModel;
        private readonly CbcChoiceTaskNoneOption _noneOption;
        private readonly VariableCodingMethod _variableCoding;
        private readonly bool _includeDemographics;
        private readonly ICbcChoiceTaskListItemList _taskFilters;
        private readonly CbcChoiceTaskResponseType _responseType;
        private readonly BinaryWriter _writer;
        private readonly CbcBuildRespondentOptions _buildOptions;
        /// <summary>
        /// Opaque bytes copied into ENGNDATA without interpretation.
        /// </summary>
        private readonly byte[] _engineSettings;
        private readonly int _variableCount;
        private readonly CbcBucketCounter _bucketCounter;
        /// <summary>
        /// Stays 0 until the first AddRespondent call, so 0 also means "RESPDATA not started". This
        /// works because the header alone fills offsets 0 to 51, so no section can start at 0.
        /// </summary>
        private long _respondentDataOffset;
        /// <summary>
        /// Stream position of each written respondent record, in write order. EndBuild writes these
        /// out as RESPOFST.
        /// </summary>
        private readonly List<long> _respondentOffsets;
        /// <summary>
        /// Kept in the same order as _respondentOffsets, so index i in both lists refers to the
        /// same record.
        /// </summary>
        private readonly List<string> _respondentIds;
        /// <summary>
        /// Counts only respondents whose record was written; skipped respondents are not counted.
        /// </summary>
        private int _respondentCount;
        /// <summary>
        /// Sum of Tasks.Length over all written respondents.
        /// </summary>
        private int _expandedTasksWritten;
        /// <summary>
        /// Set only by EndBuild, and only when the deficiency test runs.
        /// </summary>
        private bool _isDeficient;

        public CbcBuildFileWriter(string fileName, IAttributeModel attributeModel, CbcChoiceTaskNoneOption noneOption, VariableCodingMethod variableCoding, bool includeDemographics, ICbcChoiceTaskListItemList taskFilters, CbcChoiceTaskResponseType responseType, CbcBuildRespondentOptions buildOptions, byte[] engineSettings)
        {
            _fileName = fileName;
            _attributeModel = attributeModel;
            _noneOption = noneOption;
            _variableCoding = variableCoding;
            _includeDemographics = includeDemographics;
            _taskFilters = taskFilters;
            _responseType = responseType;
            _buildOptions = buildOptions;
            _engineSettings = engineSettings;

            // The 128 MB buffer and the RandomAccess hint suit this pattern of appending and
            // seeking back to patch. File.Create truncates any existing file of the same name.
            _writer = new BinaryWriter(File.Create(fileName, 128 * 1024 * 1024, FileOptions.RandomAccess));

            // The none parameter is counted only for an aggregate build (not Individual) whose
            // none option is not Exclude and whose none is not treated as missing (the tasks then
            // have no none column). This count goes to the deficiency test.
            _variableCount = _attributeModel.GetCodedParameterCount(variableCoding, false, buildOptions.HasFlag(CbcBuildRespondentOptions.Individual) == false && noneOption != CbcChoiceTaskNoneOption.DoNotIncludeFeature && !buildOptions.HasFlag(CbcBuildRespondentOptions.TreatNoneAsMissing));
            // Tallies only the respondents that AddRespondent accepts; its report is part of
            // GetReport.
            _bucketCounter = new CbcBucketCounter(responseType, noneOption, taskFilters, buildOptions);

            _respondentOffsets = new List<long>();
            _respondentIds = new List<string>();

            // The header must take bytes 0 to 51 before any section is written, because later
            // steps overwrite its fixed slots: 12 for PROJDATA, 20 for RESPDATA, 28 for ENGNDATA,
            // 36 for RESPOFST and 44 for RESPDTID.
            WriteFileHeader();
            WriteProjectData();
            WriteEngineSettings();
        }

        ~CbcBuildFileWriter()
        {
            Close();
        }

        /// <summary>
        /// Appends one respondent record and returns Failed with the exception message instead of
        /// throwing. A respondent with no eligible tasks is reported this way and gets no record,
        /// offset, ID or tally.
        /// </summary>
        public OperationResult AddRespondent(CbcRespondent respondent, double weight)
        {
            try
            {
                // The RESPDATA section starts at the first respondent, which is why its offset is
                // taken here, once even when that respondent is skipped.
                if (_respondentDataOffset == 0)
                {
                    _respondentDataOffset = _writer.BaseStream.Position;
                    WriteSectionHeader("RESPDATA");
                    // Placeholders for the section length (long) and respondent count (int), which
                    // EndBuild patches at offset + 8.
                    _writer.Write((long)0);
                    _writer.Write((int)0);
                    _respondentOffsets.Clear();
                    _respondentIds.Clear();
                }

                var buildRespondent = respondent.ToBuildResp(_attributeModel, _taskFilters, _responseType, _noneOption, _variableCoding, _buildOptions);
                buildRespondent.Weight = weight;

                if (buildRespondent.Tasks == null || buildRespondent.Tasks.Length == 0)
                    throw new Exception("**Respondent '" + respondent.ID + "' was skipped because there were no eligible tasks for estimation.");

                // Tallying comes after the task check, so skipped respondents stay out of the
                // bucket report.
                _bucketCounter.Tally(respondent);

                _respondentIds.Add(buildRespondent.ID);
                // The stored offset points at the sequence number written next, not at the section
                // start.
                _respondentOffsets.Add(_writer.BaseStream.Position);
                // One-based sequence number among written respondents: the third written
                // respondent gets 3, whatever was skipped in between.
                _writer.Write(_respondentCount + 1);
                _writer.Write(buildRespondent.Weight);

                // Demographics are narrowed to float. When demographics are excluded or null, the
                // count is 0 and no values follow.
                if (_includeDemographics && buildRespondent.Demographics != null)
                {
                    _writer.Write(buildRespondent.Demographics.Length);
                    foreach (var d in buildRespondent.Demographics)
                        _writer.Write(Convert.ToSingle(d));
                }
                else
                    _writer.Write((int)0);

                _expandedTasksWritten += buildRespondent.Tasks.Length;

                // Each task is written as its task count entry, then row count and column count,
                // then the rows.
                _writer.Write(buildRespondent.Tasks.Length);
                for (int t = 0; t < buildRespondent.Tasks.Length; t++)
                {
                    _writer.Write(buildRespondent.Tasks[t].X.RowCount());
                    _writer.Write(buildRespondent.Tasks[t].X.ColumnCount());

                    // Each row is its ColumnCount values as floats followed by that row's Y value.
                    // A 3x4 task therefore writes 12 floats with 3 Y values interleaved, one after
                    // each row of 4.
                    for (int r = 0; r < buildRespondent.Tasks[t].X.RowCount(); r++)
                    {
                        for (int c = 0; c < buildRespondent.Tasks[t].X.ColumnCount(); c++)
                            _writer.Write(Convert.ToSingle(buildRespondent.Tasks[t].X[r][c]));

                        _writer.Write(buildRespondent.Tasks[t].Y[r]);
                    }
                }

                // Incremented only after the whole record is written, so the next sequence number
                // follows the last completed record.
                _respondentCount++;
            }
            catch (Exception e)
            {
                return new OperationResult(OperationResultStatus.Failed, e.Message);
            }

            return new OperationResult();
        }

        /// <summary>
        /// Finishes the file and returns the counts. The writer is closed before the checks for
        /// zero respondents and zero tasks, so the file is closed even when the build fails. Any
        /// later AddRespondent call writes to a closed stream and returns Failed.
        /// </summary>
        public OperationResult<CbcBuildFileWriterResultModel> EndBuild(bool runDeficiencyTest, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            try
            {
                // The length covers everything after the 8-byte tag and the 8-byte length field:
                // the 4-byte count plus all records. For example, a section at offset 1000 with
                // the stream now at 5000 stores 3984.
                var respondentDataLen = _writer.BaseStream.Position - _respondentDataOffset - 16;
                // Header slot 20 receives the RESPDATA offset, which stays 0 when no respondent
                // was added.
                _writer.Seek(20, SeekOrigin.Begin);
                _writer.Write(_respondentDataOffset);
                // Without a respondent no RESPDATA section was started, and there is nothing to patch.
                if (_respondentDataOffset != 0)
                {
                    // Skips the 8-byte tag to reach the long length placeholder, with the int
                    // count right after it.
                    _writer.Seek(Convert.ToInt32(_respondentDataOffset + sizeof(long)), SeekOrigin.Begin);
                    _writer.Write(respondentDataLen);
                    _writer.Write(_respondentCount);
                }

                // Returns to the end so RESPOFST is appended after the last record and does not
                // overwrite the fields just patched.
                _writer.Seek(0, SeekOrigin.End);
                var respondentIndexOffset = _writer.BaseStream.Position;
                // No count of its own is written; the number of entries equals the count stored in
                // RESPDATA.
                WriteSectionHeader("RESPOFST");
                for (int i = 0; i < _respondentCount; i++)
                    _writer.Write(_respondentOffsets[i]);

                // Header slot 36 receives the RESPOFST offset.
                _writer.Seek(36, SeekOrigin.Begin);
                _writer.Write(respondentIndexOffset);


                _writer.Seek(0, SeekOrigin.End);
                var respondentIdOffset = _writer.BaseStream.Position;
                // IDs are written as length-prefixed UTF-8 strings, in the same order as the
                // records.
                WriteSectionHeader("RESPDTID");
                for (int i = 0; i < _respondentCount; i++)
                    Write(_respondentIds[i]);

                // Header slot 44 receives the RESPDTID offset.
                _writer.Seek(44, SeekOrigin.Begin);
                _writer.Write(respondentIdOffset);

                // Closed before the deficiency test, which is given the file name rather than this
                // writer.
                Close();
            
                // These checks run after the file is closed; the exceptions they throw become a
                // Failed result with no model.
                if (_respondentCount == 0)
                    throw new Exception("There are no respondents in the build.");

                if (_expandedTasksWritten == 0)
                    throw new Exception("The total number of tasks is zero.");

                var result = new CbcBuildFileWriterResultModel()
                {
                    RespondentCount = _respondentCount,
                    TotalTasks = _expandedTasksWritten
                };

                if (runDeficiencyTest)
                {
                    // Uses the coded parameter count worked out in the constructor.
                    _isDeficient = CbcBuildDeficiencyTest.Run(_fileName, _variableCount, progress, cancellationToken);

                    // A deficient design still returns the counts, with Warning status instead of
                    // Success.
                    if (_isDeficient)
                        return new OperationResult<CbcBuildFileWriterResultModel>(OperationResultStatus.Warning, "The design is deficient.", result);
                }

                return new OperationResult<CbcBuildFileWriterResultModel>(OperationResultStatus.Success, null, result);
            }
            catch (Exception e)
            {
                return new OperationResult<CbcBuildFileWriterResultModel>(OperationResultStatus.Failed, e.Message, null);
            }
        }

        /// <summary>
        /// Builds a plain-text summary. The three branches match the respondent and task checks in
        /// EndBuild, and the deficiency line depends on the flag EndBuild sets.
        /// </summary>
        public string GetReport()
        {
            var report = new StringBuilder();

            if (_respondentCount > 0 && _expandedTasksWritten > 0)
            {
                report.AppendLine();
                report.AppendLine(string.Format("Build includes {0} respondents.", _respondentCount));
                report.AppendLine();
                report.AppendLine();
                report.Append(_bucketCounter.Report);

                if (_attributeModel.AttributeCodingMethods.Values.Any(a => a == AttributeCodingMethod.LinearFunction))
                {
                    report.AppendLine();
                    report.AppendLine("One or more attributes is using linear coding.  Level values in the design matrix have been zero-centered.");
                }

                if (_isDeficient)
                {
                    report.AppendLine();
                    report.AppendLine("**Warning: The design is deficient and will not converge.  Please check the model before continuing.");
                }

                // For example, 1200 expanded tasks over 100 respondents prints 12.0.
                var avgTasksPerResp = 0.0;

                if (_respondentCount > 0)
                    avgTasksPerResp = Convert.ToDouble(_expandedTasksWritten) / _respondentCount;

                report.AppendLine();
                report.AppendFormat("There are {0} expanded tasks in total, or an average of {1:F1} tasks per respondent.\n\nThe build file '{2}' was built successfully.\n", _expandedTasksWritten, avgTasksPerResp, _fileName);
            }
            else if (_respondentCount == 0)
                report.AppendLine("There were no qualified respondents.  The data file may be corrupt, or all respondents were disqualified using respondent filters.");
            else if (_expandedTasksWritten == 0)
                report.AppendLine("There were no tasks written for any of the respondents.  The data file may be corrupt, or all tasks were excluded using task filters.");

            // AppendLine adds Environment.NewLine. Removing every \r makes all lines end in \n
            // alone, matching the \n already in the format string.
            return report.ToString().Replace("\r", "");
        }

        /// <summary>
        /// Writes the same summary as the text overload to a report grid, using LineFeed(2) where
        /// the text version leaves a blank line.
        /// </summary>
        public void GetReport(IReportGrid reportGrid)
        {
            if (_respondentCount > 0 && _expandedTasksWritten > 0)
            {   
                reportGrid.Write(string.Format("Build includes {0} respondents.", _respondentCount));
                reportGrid.LineFeed(2);
                _bucketCounter.ReportToGrid(reportGrid);
                reportGrid.LineFeed();

                if (_attributeModel.AttributeCodingMethods.Values.Any(a => a == AttributeCodingMethod.LinearFunction))
                {
                    reportGrid.Write("One or more attributes is using linear coding.  Level values in the design matrix have been zero-centered.");
                    reportGrid.LineFeed(2);
                }

                if (_isDeficient)
                {
                    reportGrid.Write("**Warning: The design is deficient and will not converge.  Please check the model before continuing.");
                    reportGrid.LineFeed(2);
                }

                var avgTasksPerResp = 0.0;

                if (_respondentCount > 0)
                    avgTasksPerResp = Convert.ToDouble(_expandedTasksWritten) / _respondentCount;

                reportGrid.Write(string.Format("There are {0} expanded tasks in total, or an average of {1:F1} tasks per respondent.", _expandedTasksWritten, avgTasksPerResp));
                reportGrid.LineFeed();
                reportGrid.Write("The build file '" + _fileName + "' was built successfully.");
                reportGrid.LineFeed();
            }
            else if (_respondentCount == 0)
            {
                reportGrid.Write("There were no qualified respondents.  The data file may be corrupt, or all respondents were disqualified using respondent filters.");
                reportGrid.LineFeed();
            }
            else if (_expandedTasksWritten == 0)
            {
                reportGrid.Write("There were no tasks written for any of the respondents.  The data file may be corrupt, or all tasks were excluded using task filters.");
                reportGrid.LineFeed();
            }
        }

        /// <summary>
        /// Called by EndBuild, Dispose and the finalizer, so it can run more than once on the same
        /// writer.
        /// </summary>
        public void Close()
        {
            if (_writer != null)
                _writer.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Writes a string as an int byte count followed by its UTF-8 bytes. For example, "Größe"
        /// is 5 characters but 7 bytes, so 7 is written.
        /// </summary>
        private void Write(string text)
        {
            var b = Encoding.UTF8.GetBytes(text);
            _writer.Write(b.Length);
            _writer.Write(b);
        }

        /// <summary>
        /// Writes the tag as raw ASCII with no length or terminator. Every tag used here has 8
        /// characters, so each section starts with exactly 8 bytes.
        /// </summary>
        private void WriteSectionHeader(string tag)
        {
            _writer.Write(Encoding.ASCII.GetBytes(tag));
        }

        /// <summary>
        /// Bytes 0-7 hold the tag and 8-11 the format int, followed by five zeroed longs at 12, 20,
        /// 28, 36 and 44 that later steps overwrite with section offsets. The header ends at 52.
        /// </summary>
        private void WriteFileHeader()
        {
            WriteSectionHeader("CBCBUILD");
            _writer.Write(0x00050700);
            _writer.Write((long)0);
            _writer.Write((long)0);
            _writer.Write((long)0);
            _writer.Write((long)0);
            _writer.Write((long)0);
        }

        /// <summary>
        /// Writes the attribute model, with counts and enum codes as Int16 values and labels as
        /// length-prefixed strings, then patches its own length and header slot 12.
        /// </summary>
        private void WriteProjectData()
        {
            var secStartOffset = _writer.BaseStream.Position;

            WriteSectionHeader("PROJDATA");

            var dataLengthOffset = _writer.BaseStream.Position;
            // Length placeholder; it sits at offset 60 because this section starts right after the
            // 52-byte header.
            _writer.Write((int)0);
            _writer.Write(Convert.ToInt16(_attributeModel.Count));

            for (int i = 0; i < _attributeModel.Count; i++)
            {
                Write(_attributeModel[i].Label);

                // Rank order codes: 0 for no order, 1 for highest is best, 2 for lowest is best.
                switch (_attributeModel[i].RankOrder)
                {
                    case AttributeRankOrder.NoOrder:
                        _writer.Write(Convert.ToInt16(0));
                        break;
                    case AttributeRankOrder.HighestIsBest:
                        _writer.Write(Convert.ToInt16(1));
                        break;
                    case AttributeRankOrder.LowestIsBest:
                        _writer.Write(Convert.ToInt16(2));
                        break;
                }

                // Coding method codes run from 0 (categorical) to 5 (ranking).
                switch (_attributeModel.AttributeCodingMethods[i])
                {
                    case AttributeCodingMethod.CategoricalCoding:
                        _writer.Write((Int16)0);
                        break;
                    case AttributeCodingMethod.LinearFunction:
                        _writer.Write((Int16)1);
                        break;
                    case AttributeCodingMethod.DotsumSensitivity:
                        _writer.Write((Int16)2);
                        break;
                    case AttributeCodingMethod.StepFunction:
                        _writer.Write((Int16)3);
                        break;
                    case AttributeCodingMethod.PriceSensitivity:
                        _writer.Write((Int16)4);
                        break;
                    case AttributeCodingMethod.Ranking:
                        _writer.Write((Int16)5);
                        break;
                }

                _writer.Write(Convert.ToInt16(_attributeModel[i].Count));

                for (int j = 0; j < _attributeModel[i].Count; j++)
                {
                    Write(_attributeModel[i][j].Label);
                    // The level value is written with the BinaryWriter overload for its type.
                    _writer.Write(_attributeModel[i][j].Value);
                }
            }

            // Each interaction is written as a pair of Int16 attribute indices.
            _writer.Write(Convert.ToInt16(_attributeModel.Interactions.Count));

            for (int i = 0; i < _attributeModel.Interactions.Count; i++)
            {
                var ia = _attributeModel.Interactions[i];
                _writer.Write(Convert.ToInt16(ia.Attribute1));
                _writer.Write(Convert.ToInt16(ia.Attribute2));
            }

            switch (_noneOption)
            {
                case CbcChoiceTaskNoneOption.DoNotIncludeFeature:
                    _writer.Write(Convert.ToInt16(0));
                    break;
                case CbcChoiceTaskNoneOption.ConceptNone:
                    _writer.Write(Convert.ToInt16(1));
                    break;
                case CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse:
                    _writer.Write(Convert.ToInt16(2));
                    break;
            }

            // Aggregate flag byte: 0 for an Individual build, 1 otherwise.
            _writer.Write(Convert.ToByte(((_buildOptions & CbcBuildRespondentOptions.Individual) == CbcBuildRespondentOptions.Individual) ? 0 : 1));

            switch (_variableCoding)
            {
                case VariableCodingMethod.DummyTail:
                    _writer.Write(Convert.ToInt16(0));
                    break;
                case VariableCodingMethod.EffectsCoding:
                    _writer.Write(Convert.ToInt16(1));
                    break;
                case VariableCodingMethod.None:
                    _writer.Write(Convert.ToInt16(2));
                    break;
                case VariableCodingMethod.DummyFull:
                    _writer.Write(Convert.ToInt16(3));
                    break;
            }

            // The length counts the bytes after the 8-byte tag and the 4-byte length field. A
            // section starting at 52 and ending at 300 stores 236.
            var dataLength = Convert.ToInt32(_writer.BaseStream.Position - secStartOffset - 12);

            _writer.Seek(12, SeekOrigin.Begin);
            _writer.Write(secStartOffset);

            _writer.Seek(Convert.ToInt32(dataLengthOffset), SeekOrigin.Begin);
            _writer.Write(dataLength);

            // Returns to the end so the next section is appended.
            _writer.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Skipped when the settings are null or empty, which leaves header slot 28 at 0.
        /// </summary>
        private void WriteEngineSettings()
        {
            if (_engineSettings != null && _engineSettings.Length > 0)
            {
                var secStartOffset = _writer.BaseStream.Position;

                WriteSectionHeader("ENGNDATA");
                _writer.Write(_engineSettings.Length);
                _writer.Write(_engineSettings);

                _writer.Seek(28, SeekOrigin.Begin);
                _writer.Write(secStartOffset);

                _writer.Seek(0, SeekOrigin.End);
            }
        }

    }
}
