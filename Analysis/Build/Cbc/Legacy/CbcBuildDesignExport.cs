/*
 * Writes the coded CBC design to a CSV file, one row per concept. Construct it with the model and
 * build settings, call AddRespondent for each respondent, then call Close or Dispose to release
 * the writer; the finalizer also closes it. Each respondent is converted with ToBuildResp using
 * the stored settings. The header row is written on the first call. Every concept row holds the
 * respondent ID, the one-based task and concept numbers, the coded X values and Y.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Files.Writers.Csv;
using BRASATEC.Extensions.Core;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Analysis.Conjoint.Core;
using BRASATEC.Analysis.Build.Cbc.Abstractions;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
	public class CbcBuildDesignExport : IDisposable
	{
		/// <summary>
		/// Set to null by Close, so repeated calls from Close, Dispose and the finalizer close the
		/// writer only once.
		/// </summary>
		private CsvFileWriter _writer;
        private IAttributeModel _model;
        private ICbcChoiceTaskListItemList _taskfilterinfo;
        private CbcChoiceTaskNoneOption _noneoption = CbcChoiceTaskNoneOption.DoNotIncludeFeature;
		private VariableCodingMethod _variablecoding = VariableCodingMethod.EffectsCoding;
		private CbcBuildRespondentOptions _buildoptions;
		private CbcChoiceTaskResponseType _responsetype;
		private int _respondentswritten = 0;
		/// <summary>
		/// Ensures the header is written only on the first AddRespondent call, even when that first
		/// respondent is then skipped for having no tasks.
		/// </summary>
		private bool _headerswritten = false;

		public CbcBuildDesignExport(string strFile, IAttributeModel model, ICbcChoiceTaskListItemList taskfilters, CbcChoiceTaskNoneOption noneoption,
			CbcBuildRespondentOptions options, VariableCodingMethod varcoding, CbcChoiceTaskResponseType responsetype, CultureInfo locale)
		{
			_writer = new CsvFileWriter(strFile, locale);

			_model = model;
			_taskfilterinfo = taskfilters;
			_noneoption = noneoption;
			_buildoptions = options;
			_variablecoding = varcoding;
			_responsetype = responsetype;
		}

		~CbcBuildDesignExport()
		{
			Close();
		}

		/// <summary>
		/// Returns true when the respondent's rows were written. On a skip or any exception it
		/// returns false with the reason in strResults, and rows already written for that
		/// respondent stay written.
		/// </summary>
		public bool AddRespondent(CbcRespondent resp, ref string strResults)
		{
			try
			{
                CbcBuildRespondent br = resp.ToBuildResp(_model, _taskfilterinfo, _responsetype, _noneoption, _variablecoding, _buildoptions);

                //write headers if this is the first record
				if (!_headerswritten)
				{
					// These columns must line up with each record built below: three identifying
					// columns, one per coded variable, then Y.
					List<string> headers = new List<string> { "Respondent", "Task", "Concept" };
					// The none column is labelled only when neither IgnoreNone nor TreatNoneAsMissing
					// is set and a none option is in use.
					headers.AddRange(EffectsCodingHelpers.GetCodedVariableLabels(_model, !((_buildoptions & CbcBuildRespondentOptions.IgnoreNone) == CbcBuildRespondentOptions.IgnoreNone) && (_noneoption != CbcChoiceTaskNoneOption.DoNotIncludeFeature) && !_buildoptions.HasFlag(CbcBuildRespondentOptions.TreatNoneAsMissing), false));
					headers.Add("Y");

					_writer.WriteRecord(headers.ToArray());
					_headerswritten = true;
				}

				//if there are no eligible tasks to be counted, dont write
				if (br.Tasks.Length == 0)
				{
					strResults = string.Format("**Respondent '{0}' was skipped because there were no eligible tasks for estimation.", resp.ID);
					return false;
				}

				//export all (x) rows
				for (int t = 0; t < br.Tasks.Length; t++)
				{
					for (int i = 0; i < br.Tasks[t].X.RowCount(); i++)
					{
						// X is read as jagged rows X[i][k], so each concept row yields ColumnCount
						// coded values followed by that concept's Y.
						List<object> record = new List<object> { resp.ID, string.Format("{0}", t + 1), string.Format("{0}", i + 1) };
						for (int k = 0; k < br.Tasks[t].X.ColumnCount(); k++)
							record.Add(br.Tasks[t].X[i][k]);

						record.Add(br.Tasks[t].Y[i]);

						_writer.WriteRecord(record);
					}
				}

				_respondentswritten++;
               
                return true;
			}
			catch (Exception ex)
			{
				strResults = ex.Message;
                return false;
			}
		}

		public void Close()
		{
			if (_writer != null)
			{
				_writer.Close();
                _writer = null;
			}
		}

        public void Dispose()
        {
            Close();
        }
	}
}
