/*
 * Gathers choice-task data from respondents and writes it out as one JSON document with prior
 * settings for a Bayesian estimation run. Call AddRespondent for each respondent, then
 * WriteLayoutVersion1 once. The first respondent with at least one eligible task fixes the task,
 * concept and parameter counts, and every later respondent must match them. Both methods report
 * failures as an OperationResult rather than throwing.
 */
using Newtonsoft.Json;
using BRASATEC.Analysis.Build.Cbc.Abstractions;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.OperationResult;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
    public class CbcBuildStanExport
    {
        private readonly string _fileName;
        private readonly IAttributeModel _attributeModel;
        private readonly ICbcChoiceTaskListItemList _taskFilterInfo;
        private readonly CbcChoiceTaskNoneOption _noneOption;
        private readonly VariableCodingMethod _variableCoding;
        private readonly CbcChoiceTaskResponseType _responseType;
        private readonly int _priorDegreesOfFreedom;
        private readonly double[][] _priorCovariances;
        private readonly CbcBuildRespondentOptions _buildOptions;

        public CbcBuildStanExport(
            string fileName,
            IAttributeModel attributeModel,
            ICbcChoiceTaskListItemList taskFilterInfo,
            CbcChoiceTaskNoneOption noneOption,
            VariableCodingMethod variableCoding,
            CbcChoiceTaskResponseType responseType,
            int priorDegreesOfFreedom,
            double[][] priorCovariances,
            CbcBuildRespondentOptions buildOptions
            )
        {
            // Unlike the other methods, the constructor throws instead of returning a failed
            // result.
            if (responseType != CbcChoiceTaskResponseType.Single)
                throw new Exception("Only single choice responses are currently supported.");

            _fileName = fileName;
            _attributeModel = attributeModel;
            _taskFilterInfo = taskFilterInfo;
            _noneOption = noneOption;
            _variableCoding = variableCoding;
            _responseType = responseType;
            _priorDegreesOfFreedom = priorDegreesOfFreedom;
            _priorCovariances = priorCovariances;
            _buildOptions = buildOptions;
            _x = new List<double[][][]>();
            _y = new List<int[]>();
        }
        #region Add Respondent

        private readonly List<double[][][]> _x;
        private readonly List<int[]> _y;
        /// <summary>
        /// Until a respondent with tasks is accepted, these counts stay zero, so writing with no
        /// respondents gives zero dimensions and empty x and y.
        /// </summary>
        private bool _isInitialized = false;
        private int _tasksPerRespondent;
        private int _conceptsPerTask;
        private int _parameterCount;

        public OperationResult AddRespondent(CbcRespondent cbcRespondent)
        {
            try
            {
                var buildResp = cbcRespondent.ToBuildResp(_attributeModel, _taskFilterInfo, _responseType, _noneOption, _variableCoding, _buildOptions);

                // A respondent with no tasks is not added and does not set the shared counts, so
                // the next respondent can still fix them.
                if (buildResp.Tasks.Length == 0) return new OperationResult(OperationResultStatus.Warning, $@"Respondent '{cbcRespondent.ID}' was skipped because there were no eligible tasks for estimation.");

                // This check is needed because the first respondent's concept count is taken from
                // Tasks[0] alone.
                if (buildResp.Tasks.Select(t => t.Y.Length).Distinct().Count() > 1)
                    throw new Exception("All respondents and tasks must have the same number of concepts.");

                // The counts are set before the covariance check below, so they stay fixed even if
                // that check rejects this respondent.
                if (!_isInitialized)
                {
                    _tasksPerRespondent = buildResp.Tasks.Length;
                    _conceptsPerTask = buildResp.Tasks[0].Y.Length;
                    _parameterCount = buildResp.Tasks[0].X.ColumnCount();
                    _isInitialized = true;
                }
                else
                {
                    if (buildResp.Tasks.Length != _tasksPerRespondent)
                        throw new Exception("All respondents must have the same number of tasks (including missing and best/worst codings).");

                    if (buildResp.Tasks.Any(t => t.Y.Length != _conceptsPerTask))
                        throw new Exception("All respondents and tasks must have the same number of concepts.");

                    if (buildResp.Tasks.Any(t => t.X.ColumnCount() != _parameterCount))
                        throw new Exception("All respondents and tasks must have the same number of parameters.");
                }

                // This runs for every respondent because the parameter count is only known after
                // the first respondent.
                if (_priorCovariances.RowCount() != _parameterCount)
                    throw new Exception("The size of the prior covariances matrix does not match the parameter count.");

                // Each entry holds one respondent's task matrices, one row per concept and one
                // column per parameter.
                _x.Add(buildResp.Tasks.Select(t => t.X).ToArray());
                // The choice is stored 1-based: for Y = [0, 0, 1, 0] the first index where the
                // value is 1 is 2, so 3 is stored.
                _y.Add(buildResp.Tasks.Select(t => t.Y.IndexOf(c => c == 1) + 1).ToArray());
            }
            catch (Exception e)
            {
                return new OperationResult(OperationResultStatus.Failed, e.Message);
            }

            return new OperationResult();
        }
        #endregion

        #region Write
        public OperationResult WriteLayoutVersion1()
        {
            // The file is opened, and any existing file overwritten, before the try block, so an
            // error opening it is thrown and not returned as a result.
            var writer = new StreamWriter(_fileName, false, Encoding.ASCII);
            try
            {
                // v is the parameter count plus the prior degrees of freedom, and S is the prior
                // covariances scaled by v. For example, with p = 10 and 5 degrees of freedom, v =
                // 15 and every covariance entry is multiplied by 15.
                var export = new
                {
                    version = 1,
                    r = _x.Count,
                    t = _tasksPerRespondent,
                    c = _conceptsPerTask,
                    p = _parameterCount,
                    x = _x.ToArray(),
                    y = _y.ToArray(),
                    v = (_parameterCount + _priorDegreesOfFreedom),
                    S = _priorCovariances.Select(r => r.Select(c => c * (_parameterCount + _priorDegreesOfFreedom)).ToArray()).ToArray()
                };
                writer.Write(JsonConvert.SerializeObject(export, Formatting.Indented));
            }
            catch (Exception e)
            {
                return new OperationResult(OperationResultStatus.Failed, e.Message);
            }
            finally
            {
                // Closing in finally releases the file even when serialization fails.
                writer?.Close();
            }
            return new OperationResult();
        }
        #endregion


    }
}
