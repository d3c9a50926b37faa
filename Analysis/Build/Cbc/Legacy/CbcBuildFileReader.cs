using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.SpecializedCollections;

using BRASATEC.Analysis.Cbc.BucketCounter;
using BRASATEC.Data.Cbc.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using Attribute = BRASATEC.Data.Conjoint.Attributes.Abstractions.Attribute;
using BRASATEC.Data.VariableCoding.Abstractions;
using BRASATEC.Extensions.Core;
using BRASATEC.Data.Abstractions;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
	/// <summary>
	/// This class is used to read a compiled build file.
	/// </summary>
	public class CbcBuildFileReader : IDisposable
	{
		#region Private Properties

		private readonly long _fileLength;
		private readonly MemoryMappedFile _mmf;

		private uint _dataFileVersion;
		private long _projectDataOffset;
		private long _respondentDataOffset;
		private long _engineDataOffset;
		private long _respOffsetOffset;
		private long _respIdOffset;

		#endregion

		/// <summary>
		/// True if the respondent IDs in the ID section are numeric, false otherwise. If false, the user should never use the
		/// respondent IDs in the respondent file, instead they should always use the respondent IDs in the build file.
		/// </summary>
		public bool NumericRespondentIDs { get; private set; }

		/// <summary>
		/// The number of respondents in this build file.
		/// </summary>
		public int RespondentCount
		{
			get
			{
				// From version 5.2 on, the count is the size of the offset table mapped at
				// construction. Older files read it from the RESPDATA header.
				if (_dataFileVersion >= 0x00050200)
				{
					return _respOffsets.Count;
				}

				using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respondentDataOffset, 32, MemoryMappedFileAccess.Read))
				{
					var strHeader = new byte[8];
					va.ReadArray(0, strHeader, 0, 8);
					if (string.Compare(Encoding.ASCII.GetString(strHeader), "RESPDATA") != 0)
					{
						throw new Exception("The respondent data header was not found at the proper location.");
					}

					// The count follows the label; a reserved 4-byte field comes before the
					// respondent records at byte 16 of this section.
					return va.ReadInt32(8);
				}
			}
		}

		/// <summary>
		/// The engine settings data from a v2.4 build file or null if this is not a v2.4 file.
		/// </summary>
		public byte[] EngineSettings
		{
			get
			{
				// An offset of 0 marks the engine section as absent.
				if (_engineDataOffset == 0)
				{
					return null;
				}

				// This could go to the end of the file or the start of the respondent data
				long lTheEnd = _respondentDataOffset > _engineDataOffset ? _respondentDataOffset : _fileLength;
				// The offset table, when it lies between the engine data and the respondent data,
				// ends the engine section earlier.
				if (_respOffsetOffset < lTheEnd && _respOffsetOffset > _engineDataOffset)
				{
					lTheEnd = _respOffsetOffset;
				}

				long lLength = (lTheEnd - _engineDataOffset);
				using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_engineDataOffset, lLength, MemoryMappedFileAccess.Read))
				{
					var data = new byte[lLength];
					// A section longer than Int32.MaxValue bytes makes Convert.ToInt32 throw.
					va.ReadArray(0, data, 0, Convert.ToInt32(lLength));
					return data;
				}
			}
		}

		/// <summary>
		/// A Length of 0 means the record's size is not yet known.
		/// </summary>
		class RespondentOffsetInfo
		{
			public long Offset { get; set; }
			public uint Length { get; set; }
		}
		readonly Dictionary<int,RespondentOffsetInfo> _respOffsets = new Dictionary<int, RespondentOffsetInfo>();
		readonly List<string> _respIds = new List<string>();

		#region Constructors and Destructors

		/// <summary>
		/// Constructor for the CbcBuildFileReader class.
		/// </summary>
		public CbcBuildFileReader(string fileName)
		{
			// It starts true; only MapRespondentIDs can clear it, so files before 5.2 always
			// report true.
			NumericRespondentIDs = true;

			if (!File.Exists(fileName))
			{
				throw new FileNotFoundException("The following file does not exist: " + fileName);
			}

			var fi = new FileInfo(fileName);
			_fileLength = fi.Length;
			// The map is read-only, sized to the whole file, and unnamed (named maps are
			// Windows-only), so separate readers never share a map.
			_mmf = MemoryMappedFile.CreateFromFile(fileName, FileMode.Open, null, fi.Length, MemoryMappedFileAccess.Read);

			try
			{
				ReadBuildFileHeader();
			}
			catch
			{
				// A file that is refused does not stay mapped until finalization.
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Destructor that calls Dispose.
		/// </summary>
		~CbcBuildFileReader()
		{
			// The finalizer can run even if the constructor threw before _mmf was set, which is
			// why Dispose tolerates null.
			Dispose();
		}

		#endregion

		/// <summary>
		/// Retrieves the project data from the build file.
		/// </summary>
		/// <param name="model"></param>
		/// <param name="enumNone">A reference to the none option config value contained in the file.</param>
		/// <param name="bEstimateNone">A reference to a bool indicating if NONE should be estimated (true) or calculated (false).</param>
		public void ReadProjectData(ref IAttributeModel model, ref CbcChoiceTaskNoneOption enumNone, ref bool bEstimateNone, ref VariableCodingMethod varcoding)
		{
			// The end offset is the start of the next section; the first one found.
			long lTheEnd = _engineDataOffset;
			// The section ends at the nearest later section start. An engine offset of 0 means no
			// engine section.
			if (lTheEnd == 0 || (_respondentDataOffset < lTheEnd && _respondentDataOffset > _projectDataOffset))
			{
				lTheEnd = _respondentDataOffset;
			}
			if (_dataFileVersion >= 0x00050200 && _respOffsetOffset < lTheEnd && _respOffsetOffset > _projectDataOffset)
			{
				lTheEnd = _respOffsetOffset;
			}

			long lLength = (lTheEnd - _projectDataOffset);
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_projectDataOffset, lLength, MemoryMappedFileAccess.Read))
			{
				// Verify the header.
				var strHeader = new byte[8];
				va.ReadArray(0, strHeader, 0, 8);
				if (string.Compare(Encoding.ASCII.GetString(strHeader), "PROJDATA") != 0)
				{
					throw new Exception("The project data header was not found at the project data offset.");
				}

				int nPos = 8;			// File pointer.

				// Skip the fileVersion.
				va.ReadUInt32(nPos);
				nPos += 4;

				// Get the number of attributes and create an array of them.
				short nAttributeCount = va.ReadInt16(nPos);
				nPos += 2;

				// Loop as many times as there are attributes and get each of them.
				for (int i = 0; i < nAttributeCount; i++)
				{
					// Get the attribute name.
					int nLength = va.ReadInt32(nPos);
					nPos += 4;
					// The length is validated before allocation, so a corrupt value throws rather
					// than reading past the section.
					CheckLength(va, nPos, nLength, 1);
					var data = new byte[nLength];
					va.ReadArray(nPos, data, 0, nLength);
					nPos += nLength;
					string strName = Encoding.UTF8.GetString(data);

					// Get the rank order.
					ushort nRankOrder = va.ReadUInt16(nPos);
					nPos += 2;
					AttributeRankOrder enumRankOrder = AttributeRankOrder.NoOrder;
					// Unknown codes leave the default NoOrder.
					switch (nRankOrder)
					{
						case 0:
							enumRankOrder = AttributeRankOrder.NoOrder;
							break;
						case 1:
							enumRankOrder = AttributeRankOrder.HighestIsBest;
							break;
						case 2:
							enumRankOrder = AttributeRankOrder.LowestIsBest;
							break;
					}

					// Get the coding method.
					ushort nCodingMethod = va.ReadUInt16(nPos);
					nPos += 2;
					AttributeCodingMethod enumCodingMethod = AttributeCodingMethod.CategoricalCoding;
					VariableType enumVariableType = VariableType.NominalPredefined;
					// Unknown codes leave the Categorical / NominalPredefined defaults.
					switch (nCodingMethod)
					{
						case 0:
							enumCodingMethod = AttributeCodingMethod.CategoricalCoding;
							enumVariableType = VariableType.NominalPredefined;
							break;
						case 1:
							enumCodingMethod = AttributeCodingMethod.LinearFunction;
							enumVariableType = VariableType.Interval;
							break;
						case 2:
							enumCodingMethod = AttributeCodingMethod.DotsumSensitivity;
							enumVariableType = VariableType.Counting;
							break;
						case 3:
							enumCodingMethod = AttributeCodingMethod.StepFunction;
							enumVariableType = VariableType.NominalPredefined;
							break;
						case 4:
							enumCodingMethod = AttributeCodingMethod.PriceSensitivity;
							enumVariableType = VariableType.Interval;
							break;
						case 5:
							enumCodingMethod = AttributeCodingMethod.Ranking;
							enumVariableType = VariableType.Interval;
							break;
					}

					// Create the attribute and add it to the collection of them.
					var attrib = new Attribute(strName, enumRankOrder, false, enumVariableType, null);
					model.Add(attrib);
					// Coding methods are indexed by attribute position, so this must follow
					// model.Add.
					model.AttributeCodingMethods[model.Count - 1] = enumCodingMethod;

					// Get the attribute levels.
					short nLevelCount = va.ReadInt16(nPos);
					nPos += 2;
					for (int j = 0; j < nLevelCount; j++)
					{
						nLength = va.ReadInt32(nPos);
						nPos += 4;
						CheckLength(va, nPos, nLength, 1);
						data = new byte[nLength];
						va.ReadArray(nPos, data, 0, nLength);
						nPos += nLength;
						string strLevel = Encoding.UTF8.GetString(data);
						double dLevelValue = va.ReadDouble(nPos);
						nPos += 8;
						((List<AttributeLevel>)model[i]).Add(new AttributeLevel(strLevel, dLevelValue));
					}
				}

				// Get the interactions.
				short nInteractCount = va.ReadInt16(nPos);
				nPos += 2;
				for (int i = 0; i < nInteractCount; i++)
				{
					int nInteractVal1 = va.ReadInt16(nPos);
					nPos += 2;
					int nInteractVal2 = va.ReadInt16(nPos);
					nPos += 2;
					model.Interactions.Add(new AttributeInteraction(nInteractVal1, nInteractVal2));
				}

				// Files before 5.7 hold utility constraints of 12 bytes each. They are read only
				// to advance past them.
				if (_dataFileVersion < 0x00050700)
				{
					// Get the utility constraints.
					short nUtilConstaintsCount = va.ReadInt16(nPos);
					nPos += 2;
					for (int i = 0; i < nUtilConstaintsCount; i++)
					{
						va.ReadInt16(nPos);
						nPos += 2;
						va.ReadUInt16(nPos);
						nPos += 2;
						va.ReadDouble(nPos);
						nPos += 8;
					}
				}

				// Get the none option.
				ushort noneOption = va.ReadUInt16(nPos);
				nPos += 2;
				// Unknown codes leave the caller's enumNone unchanged, as the switches below do
				// for varcoding.
				switch (noneOption)
				{
					case 0:
						enumNone = CbcChoiceTaskNoneOption.DoNotIncludeFeature;
						break;
					case 1:
						enumNone = CbcChoiceTaskNoneOption.ConceptNone;
						break;
					case 2:
						enumNone = CbcChoiceTaskNoneOption.IncludeFeatureAndDualResponse;
						break;
				}

				// Get the estimate none flag.
				byte estimateNone = va.ReadByte(nPos);
				nPos += 1;
				bEstimateNone = (estimateNone != 0);

				// Get whether its dummy or effects coding.
				ushort code = va.ReadUInt16(nPos);
				nPos += 2;
				switch (code)
				{
					case 0:
						varcoding = VariableCodingMethod.DummyTail;
						break;
					case 1:
						varcoding = VariableCodingMethod.EffectsCoding;
						break;
					case 2:
						varcoding = VariableCodingMethod.None;
						break;
					case 3:
						varcoding = VariableCodingMethod.DummyFull;
						break;
				}
			}
		}

		/// <summary>
		/// Gets a RecordInfo object at the given index.
		/// </summary>
		/// <param name="idx">The zero-based index of a record.</param>
		/// <param name="dRespWeight">A reference to the respondent's raw weight.</param>
		/// <param name="adZ">An array of the Z values if they exist, or null.</param>
		/// <param name="x">A list of respondent task requirement matrices.</param>
		/// <param name="y">A list of chosen alternative vectors indicating a respondent's choices. Usually just a one and the rest zeros.</param>
		public void GetRespondent(int idx, ref double dRespWeight, ref double[] adZ, ref List<double[][]> x, ref List<double[]> y)
		{
			// Older files have no offset table, so each record's start is the previous record's
			// offset plus its length. Respondents must therefore be read in order from 0, or
			// _respOffsets[idx - 1] is missing and the lookup throws KeyNotFoundException.
			if (!_respOffsets.ContainsKey(idx))
			{
				// We need to calculate the offset.
				var roi = new RespondentOffsetInfo();
				if (idx == 0)
				{
					roi.Offset = _respondentDataOffset + 8 + 4 + 4; // Just skip over the "RESPDATA" label, respondent count, and the reserved four bytes.
				}
				else
				{
					roi.Offset = _respOffsets[idx - 1].Offset + _respOffsets[idx - 1].Length;
				}

				// A view size of 0 maps from the offset to the end of the file, so the record can
				// be parsed before its length is known.
				roi.Length = 0; // We don't know this yet either.
				_respOffsets[idx] = roi;
			}

			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respOffsets[idx].Offset, _respOffsets[idx].Length,
			                                             MemoryMappedFileAccess.Read))
			{
				int pos = 0;
				// The record index is skipped.
				va.ReadInt32(pos);
				pos += 4;
				if (_dataFileVersion >= 0x00040200)
				{
					dRespWeight = va.ReadDouble(pos);
					pos += 8;
				}
				else
				{
					dRespWeight = 1.0;
				}

				if (_dataFileVersion >= 0x00050000)
				{
					int numZ = va.ReadInt32(pos);
					pos += 4;
					// When numZ is 0 or less, adZ keeps whatever the caller passed in.
					if (numZ > 0)
					{
						CheckLength(va, pos, numZ, _dataFileVersion >= 0x00050700 ? 4 : 8);
						adZ = new double[numZ];
						for (int i = 0; i < numZ; ++i)
						{
							adZ[i] = _dataFileVersion >= 0x00050700 ? va.ReadSingle(pos) : va.ReadDouble(pos);
							pos += _dataFileVersion >= 0x00050700 ? 4 : 8;
						}
					}
				}
				else
				{
					adZ = null;
				}

				// Get the number of tasks.
				int nTaskCount = va.ReadInt32(pos);
				pos += 4;
				x.Clear();
				y.Clear();

				for (int i = 0; i < nTaskCount; i++)
				{
					// The number of alternatives.
					int m = va.ReadInt32(pos);
					pos += 4;

					// Get the number of attributes.
					int nx = va.ReadInt32(pos);
					pos += 4;

					// The matrix size is checked before allocation, so a corrupt count throws
					// instead of allocating a huge array.
					CheckMatrixSize(va, pos, m, nx);

					// Add to the collection.
					x.Add(MatrixExtensions.AllocateMatrix<double>(m, nx));
					y.Add(new double[m]);

					// Then get the elements if it exists.
					if (_dataFileVersion >= 0x00050700)
					{
						// Read all the x-vals in at once.
						var xRow = new float[nx];
						for (int j = 0; j < m; ++j)
						{
							va.ReadArray(pos, xRow, 0, nx);
							pos += (nx * 4);
							for (int k = 0; k < nx; k++)
							{
								x[i][j][k] = xRow[k];
							}

							y[i][j] = va.ReadDouble(pos);
							pos += 8;
						}
					}
					else
					{
						// Read all the x-vals in at once.
						var xRow = new double[nx];
						for (int j = 0; j < m; ++j)
						{
							va.ReadArray(pos, xRow, 0, nx);
							pos += (nx * 8);
							for (int k = 0; k < nx; k++)
							{
								x[i][j][k] = xRow[k];
							}

							// Before 5.0 the choice is stored as a 32-bit integer.
							if (_dataFileVersion >= 0x00050000)
							{
								y[i][j] = va.ReadDouble(pos);
								pos += 8;
							}
							else
							{
								y[i][j] = va.ReadInt32(pos);
								pos += 4;
							}
						}
					}


					// Get the task weight and ignore it.
					if (_dataFileVersion < 0x00050000)
					{
						pos += 8;
					}
				}

				// If it isn't already, update the offset mapping.
				if (_respOffsets[idx].Length == 0)
				{
					_respOffsets[idx].Length = Convert.ToUInt32(pos);
				}
			}
		}

		/// <summary>
		/// Gets a RecordInfo object at the given index.
		/// </summary>
		/// <param name="idx">The zero-based index of a record.</param>
		/// <param name="dRespWeight">A reference to the respondent's raw weight.</param>
		/// <param name="x">An array of matrices representing a respondent's CBC designs. Each task is represented by one design (n X nx matrix), where n is the number of product alternatives and nx is number of columns.</param>
		/// <param name="y">An array of vectors representing a respondent's choices. Usually a vector of zeros with a single one indicating which alternative was picked.</param>
		public void GetRespondent(int idx, ref double dRespWeight, ref List<double[,]> x, ref List<double[]> y)
		{
			if (!_respOffsets.ContainsKey(idx))
			{
				// We need to calculate the offset.
				var roi = new RespondentOffsetInfo();
				if (idx == 0)
				{
					roi.Offset = _respondentDataOffset + 8 + 4 + 4; // Just skip over the "RESPDATA" label, respondent count, and the reserved four bytes.
				}
				else
				{
					roi.Offset = _respOffsets[idx - 1].Offset + _respOffsets[idx - 1].Length;
				}

				roi.Length = 0; // We don't know this yet either.
				_respOffsets[idx] = roi;
			}
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respOffsets[idx].Offset, _respOffsets[idx].Length,
			                                             MemoryMappedFileAccess.Read))
			{
				int nPos = 0;
				va.ReadInt32(nPos);		// RecIndex
				nPos += 4;
				if (_dataFileVersion >= 0x00040200)
				{
					dRespWeight = va.ReadDouble(nPos);
					nPos += 8;
				}
				else
				{
					dRespWeight = 1.0;
				}

				if (_dataFileVersion >= 0x00050000)
				{
					// Z values are skipped rather than read: 4 bytes each from version 5.7, 8
					// before. Example: 3 Z values in a 5.0 file advance 4+24=28 bytes.
					int nNumZ = va.ReadInt32(nPos);
					if (_dataFileVersion >= 0x00050700)
					{
						nPos += 4 + (nNumZ * 4);
					}
					else
					{
						nPos += 4 + (nNumZ * 8);
					}
				}

				// Get the number of tasks that belong to this respondent's input.
				int nTaskCount = va.ReadInt32(nPos);
				nPos += 4;
				x.Clear();
				y.Clear();

				// Loop once per task.
				for (int i = 0; i < nTaskCount; i++)
				{
					// The first value will be the number of rows.
					int m = va.ReadInt32(nPos);
					nPos += 4;

					// The next value will be the number of columns.
					int nx = va.ReadInt32(nPos);
					nPos += 4;

					CheckMatrixSize(va, nPos, m, nx);
					x.Add(new double[m, nx]);
					y.Add(new double[m]);
					if (_dataFileVersion >= 0x00050700)
					{
						// Get the individual values of these matrices.
						for (int j = 0; j < m; ++j)
						{
							for (int k = 0; k < nx; ++k)
							{
								x[i][j, k] = va.ReadSingle(nPos);
								nPos += 4;
							}

							y[i][j] = va.ReadDouble(nPos);
							nPos += 8;
						}
					}
					else
					{
						// Get the individual values of these matrices.
						for (int j = 0; j < m; ++j)
						{
							for (int k = 0; k < nx; ++k)
							{
								x[i][j, k] = va.ReadDouble(nPos);
								nPos += 8;
							}

							if (_dataFileVersion >= 0x00050000)
							{
								y[i][j] = va.ReadDouble(nPos);
								nPos += 8;
							}
							else
							{
								y[i][j] = va.ReadInt32(nPos);
								nPos += 4;
							}
						}
					}

					// Get the task weight, but don't bother with it. Just advance the file pointer.
					if (_dataFileVersion < 0x00050000)
					{
						nPos += 8;
					}
				}

				// If it isn't already, update the offset mapping.
				if (_respOffsets[idx].Length == 0)
				{
					_respOffsets[idx].Length = Convert.ToUInt32(nPos);
				}
			}
		}

		/// <summary>
		/// Gets a RecordInfo object at the given index.
		/// </summary>
		/// <param name="idx">The zero-based index of a record.</param>
		/// <param name="dRespWeight">A reference to the respondent's raw weight.</param>
		/// <param name="x">An array of matrices representing a respondent's CBC designs. Each task is represented by one design (n X nx matrix), where n is the number of product alternatives and nx is number of columns.</param>
		/// <param name="y">An array of vectors representing a respondent's choices. Usually a vector of zeros with a single one indicating which alternative was picked.</param>
		/// <param name="adTaskWeights">An array of task weights.</param>
		public void GetRespondent(int idx, ref double dRespWeight, ref List<double[,]> x, ref List<double[]> y, ref double[] adTaskWeights)
		{
			if (!_respOffsets.ContainsKey(idx))
			{
				// We need to calculate the offset.
				var roi = new RespondentOffsetInfo();
				if (idx == 0)
				{
					roi.Offset = _respondentDataOffset + 8 + 4 + 4; // Just skip over the "RESPDATA" label, respondent count, and the reserved four bytes.
				}
				else
				{
					roi.Offset = _respOffsets[idx - 1].Offset + _respOffsets[idx - 1].Length;
				}

				roi.Length = 0; // We don't know this yet either.
				_respOffsets[idx] = roi;
			}

			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respOffsets[idx].Offset, _respOffsets[idx].Length,
			                                             MemoryMappedFileAccess.Read))
			{
				int nPos = 0;

				va.ReadInt32(nPos);		// RecIndex
				nPos += 4;
				if (_dataFileVersion >= 0x00040200)
				{
					dRespWeight = va.ReadDouble(nPos);
					nPos += 8;
				}
				else
				{
					dRespWeight = 1.0;
				}

				if (_dataFileVersion >= 0x00050000)
				{
					int nNumZ = va.ReadInt32(nPos);
					if (_dataFileVersion >= 0x00050700)
					{
						nPos += 4 + (nNumZ * 4);
					}
					else
					{
						nPos += 4 + (nNumZ * 8);
					}
				}

				// Get the number of tasks that belong to this respondent's input.
				int nTaskCount = va.ReadInt32(nPos);
				nPos += 4;
				x.Clear();
				y.Clear();
				// Each task takes at least 8 bytes (its row and column counts), so this bounds
				// nTaskCount before the weight array is allocated.
				CheckLength(va, nPos, nTaskCount, 8);
				adTaskWeights = new double[nTaskCount];

				// Loop once per task.
				for (int i = 0; i < nTaskCount; i++)
				{
					// The first value will be the number of rows.
					int m = va.ReadInt32(nPos);
					nPos += 4;

					// The next value will be the number of columns.
					int nx = va.ReadInt32(nPos);
					nPos += 4;

					CheckMatrixSize(va, nPos, m, nx);
					x.Add(new double[m, nx]);
					y.Add(new double[m]);

					if (_dataFileVersion >= 0x00050700)
					{
						// Get the individual values of these matrices.
						for (int j = 0; j < m; ++j)
						{
							for (int k = 0; k < nx; ++k)
							{
								x[i][j, k] = va.ReadSingle(nPos);
								nPos += 4;
							}

							y[i][j] = va.ReadDouble(nPos);
							nPos += 8;
						}
					}
					else
					{
						// Get the individual values of these matrices.
						for (int j = 0; j < m; ++j)
						{
							for (int k = 0; k < nx; ++k)
							{
								x[i][j, k] = va.ReadDouble(nPos);
								nPos += 8;
							}

							if (_dataFileVersion >= 0x00050000)
							{
								y[i][j] = va.ReadDouble(nPos);
								nPos += 8;
							}
							else
							{
								y[i][j] = va.ReadInt32(nPos);
								nPos += 4;
							}
						}
					}

					if (_dataFileVersion < 0x00050000)
					{
						// Get the task weight.
						adTaskWeights[i] = va.ReadDouble(nPos);
						nPos += 8;
					}
					else
					{
						// Files from version 5.0 on store no task weights, so every task weighs 1.
						adTaskWeights[i] = 1;
					}
				}

				// If it isn't already, update the offset mapping.
				if (_respOffsets[idx].Length == 0)
				{
					_respOffsets[idx].Length = Convert.ToUInt32(nPos);
				}
			}
		}

		public string GetRespondentID(int idx)
		{
			// IDs come from the ID table in 5.2+ files. Otherwise the record index is returned as
			// text, which needs the same in-order reads as GetRespondent.
			if (_respIds.Count > 0 && idx < _respIds.Count)
			{
				return _respIds[idx];
			}

			if (!_respOffsets.ContainsKey(idx))
			{
				// We need to calculate the offset.
				var roi = new RespondentOffsetInfo();
				if (idx == 0)
				{
					roi.Offset = _respondentDataOffset + 8 + 4 + 4; // Just skip over the "RESPDATA" label, respondent count, and the reserved four bytes.
				}
				else
				{
					roi.Offset = _respOffsets[idx - 1].Offset + _respOffsets[idx - 1].Length;
				}

				roi.Length = 0; // We don't know this yet either.
				_respOffsets[idx] = roi;
			}
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respOffsets[idx].Offset, _respOffsets[idx].Length,
				                                             MemoryMappedFileAccess.Read))
			{
				return va.ReadInt32(0).ToString();   // RecIndex
			}
		}

		#region Private Methods

		/// <summary>
		/// Reads the header of a build file.
		/// </summary>
		private void ReadBuildFileHeader()
		{
			// A file shorter than 64 bytes fails here, because the view exceeds the map's
			// capacity.
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read))
			{
				// Verify the header.
				var strHeader = new byte[8];
				va.ReadArray(0, strHeader, 0, 8);
				if (string.Compare(Encoding.ASCII.GetString(strHeader), "CBCBUILD") != 0)
				{
					throw new Exception("The build file contains an invalid header.");
				}

				// Read the file version so we can determine the offsets.
				_dataFileVersion = va.ReadUInt32(8);
				// Versions before 5.2 have no offset or ID tables, so _respOffsetOffset and
				// _respIdOffset stay 0. Version 5.7 uses 64-bit offsets ending at byte 52, inside
				// the 64-byte view.
				switch (_dataFileVersion)
				{
				case 0x00040000:
				case 0x00040200:
				case 0x00050000:
					_projectDataOffset = va.ReadUInt32(12);
					_respondentDataOffset = va.ReadUInt32(16);
					_engineDataOffset = va.ReadUInt32(20);
					break;
				case 0x00050200:
					_projectDataOffset = va.ReadUInt32(12);
					_respondentDataOffset = va.ReadUInt32(16);
					_engineDataOffset = va.ReadUInt32(20);
					_respOffsetOffset = va.ReadUInt32(24);
					_respIdOffset = va.ReadUInt32(28);
					// The offset table must be mapped before the IDs, because MapRespondentIDs
					// reads one ID per entry in _respOffsets.
					MapRespondentOffsets();
					MapRespondentIDs();
					break;
				case 0x00050700:
					_projectDataOffset = va.ReadInt64(12);
					_respondentDataOffset = va.ReadInt64(20);
					_engineDataOffset = va.ReadInt64(28);
					_respOffsetOffset = va.ReadInt64(36);
					_respIdOffset = va.ReadInt64(44);
					MapRespondentOffsets();
					MapRespondentIDs();
					break;
				default:
					throw new Exception("The build file is an unsupported version.");
				}
			}
		}

		/// <summary>
		/// Ensures that count elements of the given size fit in the view from the given position.
		/// </summary>
		private static void CheckLength(MemoryMappedViewAccessor va, long pos, long count, long elementSize)
		{
			// Dividing the remaining capacity avoids overflow in count * elementSize. Example:
			// capacity 100, pos 20, element size 8 allows at most 10 elements.
			if (count < 0 || pos < 0 || pos > va.Capacity || count > (va.Capacity - pos) / elementSize)
			{
				throw new Exception("The build file contains a length that exceeds its section.");
			}
		}

		/// <summary>
		/// Ensures that a task matrix of m rows and nx columns fits in the view from the given position.
		/// </summary>
		private void CheckMatrixSize(MemoryMappedViewAccessor va, long pos, int m, int nx)
		{
			long xSize = _dataFileVersion >= 0x00050700 ? 4 : 8;
			long ySize = _dataFileVersion >= 0x00050000 ? 8 : 4;
			CheckLength(va, pos, nx, xSize);
			// Each row holds nx x-values plus one y-value. Example, version 5.7 with nx=5:
			// 5*4+8=28 bytes per row. The first check rejects a negative nx before it is used in
			// the row size.
			CheckLength(va, pos, m, nx * xSize + ySize);
		}
		#endregion

		private void MapRespondentOffsets()
		{
			if (_respOffsetOffset == 0)
			{
				throw new Exception("There is no respondent offset section.");
			}

			// Get the size of the section by finding the next one.
			long lTheEnd = _respIdOffset;
			if (_engineDataOffset > _respOffsetOffset && _engineDataOffset < lTheEnd)
			{
				lTheEnd = _engineDataOffset;
			}
			if (_respondentDataOffset > _respOffsetOffset && _respondentDataOffset < lTheEnd)
			{
				lTheEnd = _respondentDataOffset;
			}
			if (_projectDataOffset > _respOffsetOffset && _projectDataOffset < lTheEnd)
			{
				lTheEnd = _projectDataOffset;
			}

			long lLength = (lTheEnd - _respOffsetOffset);
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respOffsetOffset, lLength, MemoryMappedFileAccess.Read))
			{
				// Verify the header.
				var strHeader = new byte[8];
				va.ReadArray(0, strHeader, 0, 8);
				if (string.Compare(Encoding.ASCII.GetString(strHeader), "RESPOFST") != 0)
				{
					throw new Exception("The respondent offset header was not found at the proper location.");
				}

				_respOffsets.Clear();
				uint filepos = 8;
				// The table is a sequence of 64-bit offsets after the 8-byte label. Example: a
				// 808-byte section holds 100 respondents.
				int count = Convert.ToInt32(lLength - 8)/8;
				for (int i = 0; i < count; i++)
				{
					RespondentOffsetInfo roi = _respOffsets[i] = new RespondentOffsetInfo();
					roi.Offset = va.ReadInt64(filepos);
					filepos += 8;
				}

				for (int i = 0; i < count - 1; i++)
				{
					// Each length is the gap to the next offset. Offsets must ascend, because a
					// negative gap makes Convert.ToUInt32 throw OverflowException.
					_respOffsets[i].Length = Convert.ToUInt32(_respOffsets[i + 1].Offset - _respOffsets[i].Offset);
				}

				// The last one has the length up to the end of the file.
				_respOffsets[count - 1].Length = Convert.ToUInt32(_fileLength - _respOffsets[count - 1].Offset);
			}
		}

		private void MapRespondentIDs()
		{
			if (_respIdOffset == 0)
			{
				throw new Exception("There is no respondent id section.");
			}

			// Get the size of the section by finding the next one.
			long lTheEnd = _fileLength;
			if (_engineDataOffset > _respIdOffset && _engineDataOffset < lTheEnd)
			{
				lTheEnd = _engineDataOffset;
			}
			if (_respondentDataOffset > _respIdOffset && _respondentDataOffset < lTheEnd)
			{
				lTheEnd = _respondentDataOffset;
			}
			if (_projectDataOffset > _respIdOffset && _projectDataOffset < lTheEnd)
			{
				lTheEnd = _projectDataOffset;
			}
			if (_respOffsetOffset > _respIdOffset && _respOffsetOffset < lTheEnd)
			{
				lTheEnd = _respOffsetOffset;
			}

			long lLength = (lTheEnd - _respIdOffset);
			using (MemoryMappedViewAccessor va = _mmf.CreateViewAccessor(_respIdOffset, lLength, MemoryMappedFileAccess.Read))
			{
				// Verify the header.
				var strHeader = new byte[8];
				va.ReadArray(0, strHeader, 0, 8);
				if (string.Compare(Encoding.ASCII.GetString(strHeader), "RESPDTID") != 0)
				{
					throw new Exception("The respondent offset header was not found at the proper location.");
				}

				_respIds.Clear();
				uint filepos = 8;
				for (int i = 0; i < _respOffsets.Count; i++)
				{
					// Get the length of the respondent ID.
					uint length = va.ReadUInt32(filepos);
					filepos += 4;
					CheckLength(va, filepos, length, 1);

					// Read in the bytes for the ID and advance the file pointer.
					var data = new byte[length];
					va.ReadArray(filepos, data, 0, Convert.ToInt32(length));
					filepos += length;

					// Store the value in the list.
					_respIds.Add(Encoding.UTF8.GetString(data));

					// Verify the value is numeric.
					uint testVal;		// We won't use this.
					// A single non-numeric ID (letters, a sign, or empty) clears the flag for the
					// whole file. Nothing sets it back.
					if (!uint.TryParse(_respIds[i], out testVal))
					{
						NumericRespondentIDs = false;
					}
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Cleans up the objects used by this class.
		/// </summary>
		public void Dispose()
		{
			_mmf?.Dispose();
		}

		#endregion
	}
}
