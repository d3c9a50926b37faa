/*
 * Decides whether a CBC design is deficient by building a probability-weighted information matrix
 * over every respondent's tasks and then testing its determinant. Each task's concepts get logit
 * probabilities from utilities with every coefficient set to 0.1. Their columns are centred on the
 * probability-weighted mean, and the weighted cross products are summed into one
 * variableCount-square matrix.
 */
using System;
using System.Threading;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.Progress.Abstractions;
using BRASATEC.Analysis.Mathematics.Statistics;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
	public class CbcBuildDeficiencyTest
	{
		/// <summary>
		/// Returns true when the summed matrix has a determinant below 1e-10, i.e. the design is
		/// deficient. Progress is reported per respondent, and OperationCanceledException is thrown
		/// between respondents when cancellation is requested.
		/// </summary>
		public static bool Run(string fileName, int variableCount, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
		{
			//collect design information

			if (progress != null) progress.Report(new ProgressUpdate(double.NaN,
				"Running design deficiency check, please wait..."));

			double[][] sumr = MatrixExtensions.AllocateMatrix<double>(variableCount);
			using (CbcBuildFileReader r = new CbcBuildFileReader(fileName))
			{
				double[] means = new double[variableCount];
				means.Initialize(0);

				for (int i = 0; i < r.RespondentCount; i++)
				{
					if (progress != null) progress.Report(new ProgressUpdate(i, 0, r.RespondentCount,
						string.Format("Collecting design info for respondent {0} of {1}, please wait...",
						i + 1, r.RespondentCount)));

					double rwgt = 1;
					var glx = new System.Collections.Generic.List<double[,]>();
					var glr = new System.Collections.Generic.List<double[]>();

					r.GetRespondent(i, ref rwgt, ref glx, ref glr);
					for (int j = 0; j < glx.Count; j++)
					{
						int cnt = glx[j].RowCount();
						double[] u = new double[cnt];
						double s = 0;
						for (int k = 0; k < cnt; k++)
						{
							for (int m2 = 0; m2 < variableCount; m2++)
								u[k] += glx[j][k, m2] * 0.1;

							u[k] = Math.Exp(u[k]);
							s += u[k];
						}

						// Means are reset for each task so every task is centred on its own
						// weighted average; for example, one column with values 1 and -1 gives
						// probabilities of about 0.55 and 0.45 and a mean of about 0.1.
						means.Initialize(0);
						for (int k = 0; k < cnt; k++)
						{
							u[k] /= s;
							for (int m2 = 0; m2 < variableCount; m2++)
								means[m2] += glx[j][k, m2] * u[k];
						}

						// Centring overwrites glx in place, and the cross-product loop below
						// relies on these centred values.
						for (int k = 0; k < cnt; k++)
							for (int m2 = 0; m2 < variableCount; m2++)
								glx[j][k, m2] -= means[m2];

						for (int k = 0; k < cnt; k++)
							for (int m2 = 0; m2 < variableCount; m2++)
								for (int m3 = 0; m3 < variableCount; m3++)
									sumr[m2][m3] += glx[j][k, m2] * glx[j][k, m3] * u[k];
					}

					cancellationToken.ThrowIfCancellationRequested();    //exit if task abort has been requested
				}
			}

			double det = LinearAlgebra.Determinant(sumr);
			return (det < 1.0e-10);
		}
	}
}
