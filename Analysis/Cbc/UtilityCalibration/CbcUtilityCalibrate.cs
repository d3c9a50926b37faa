/*
 * Rescales each respondent's part-worth utilities so that summed concept utilities line up with
 * that respondent's ratings of calibration concepts. ReadUtilityFile must run first: it fills the
 * header fields and the _respondents dictionary. ReadDataFile then looks up each of those
 * respondents in the calibration file and attaches their concepts. For every respondent, the
 * concepts' summed utilities and the rescaled ratings go to UtilityCalibrate.Calibrate, which fits
 * a bias and a slope. The adjusted utilities are then written to a new utility file with the same
 * header. The run ends with a Success, Failed or Canceled result, and a text summary on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.OperationResult;
using BRASATEC.Shared.Progress.Abstractions;
using BRASATEC.Analysis.Utilities.Conjoint.UtilityCalibration;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Files.Readers.Conjoint.LegacyCalib;
using BRASATEC.Files.Readers.Conjoint.LegacyHbu;
using BRASATEC.Files.Writers.Conjoint.LegacyHbu;

namespace BRASATEC.Analysis.Cbc.UtilityCalibration {
  public class CbcUtilityCalibrate {
    private readonly Dictionary<int, RespondentInfo> _respondents = new Dictionary<int, RespondentInfo>();
    private bool _anyCalibrationData;
    private int _attributeCount;
    private int[] _levelCounts;
    private AttributeCodingMethod[] _attributeCodingMethods;
    private int[][] _interactions;
    private string[] _parameterLabels;
    private bool _noneOption;

    public OperationResult<string> Calibrate(string calibrationFile, string hbuFileName,
      string outputFileName, double scaleMin, double scaleMax, bool generateDefaultConcepts,
      IProgress<ProgressUpdate> progress, CancellationToken cancellationToken) {
      string strInfo;
      
      strInfo = "Utility Calibration\n" + "=====================================================";
      strInfo += String.Format("\nUtility file:  {0}", hbuFileName);
      strInfo += String.Format("\nData file:     {0}", calibrationFile);
      strInfo += String.Format("\nOutput file:   {0}", outputFileName);

      try {
        if (progress != null) progress.Report(new ProgressUpdate((0), "Reading utility file...", null));
        ReadUtilityFile(hbuFileName);

        // Checked before the data file is read, so such files fail without touching the
        // calibration data.
        if (_attributeCodingMethods.ContainsAny(AttributeCodingMethod.LinearFunction, AttributeCodingMethod.StepFunction, AttributeCodingMethod.PriceSensitivity))
          throw new Exception("Calibration cannot be used with linear terms since the level values are not known.");

        if (progress != null) progress.Report(new ProgressUpdate((0), "Reading data file...", null));
        ReadDataFile(calibrationFile);

        // Proceeding with no measured concepts anywhere is allowed only when every respondent can
        // fall back to default concepts.
        if (_anyCalibrationData == false && generateDefaultConcepts == false)
          throw new Exception("There is no calibration concept information in the data file.");

        using (var writer = new LegacyUtilityFileWriter(outputFileName)) {
          writer.WriteHeader(_attributeCount, _levelCounts, _attributeCodingMethods, _interactions, _noneOption, _parameterLabels);

          // Kept as a double so the progress fraction isn't truncated by integer division.
          double counter = 0;
          foreach (RespondentInfo resp in _respondents.Values) {
            if (progress != null)
              progress.Report(new ProgressUpdate(counter / _respondents.Count, $"Calibrating respondent {resp.RespNum}...", null));

            double[] adUtilitySums = GetUtilitySums(resp);
            // The getter builds a fresh array, so the in-place rescaling below leaves the stored
            // concept responses unchanged.
            double[] adResponses = resp.Responses;
            double bias = 0;
            double slope = 1;
            double rsq = 0;
            bool calibrationOccurred = false;
            // At least two concepts are needed to fit a line, so a respondent with zero or one
            // concept is handled like one with no data.
            if (adUtilitySums.Length > 1) {
              for (int i = 0; i < adResponses.Length; i++)
                adResponses[i] = (adResponses[i] - scaleMin) / (scaleMax - scaleMin);
              // Bias, slope and rsq come back through ref; a positive rsq is then squared, so 0.9
              // is written as 0.81.
              UtilityCalibrate.Calibrate(adUtilitySums, adResponses, ref bias, ref slope, ref rsq);
              calibrationOccurred = true;
              // Force rsq to 0 if is < 0.
              if (rsq < 0) rsq = 0;
              else rsq = rsq * rsq;
            }
            else if (generateDefaultConcepts) {
              strInfo += $"\nCalibrating using default calibration concepts for respondent {resp.RespNum}.";
              // Two synthetic concepts replace the empty data; their responses are already on the
              // 0 to 1 scale, so no rescaling is done here.
              CreateDefaultConcepts(resp.Utilities, ref adUtilitySums, ref adResponses);
              UtilityCalibrate.Calibrate(adUtilitySums, adResponses, ref bias, ref slope, ref rsq);
            }
            else {
              strInfo += $"\nNo calibration data is available for respondent {resp.RespNum}.";
            }

            double[] adUtilities = new double[resp.Utilities.Length];
            // Main-effect cells come first in the utility vector. With attributes of 3, 4 and 2
            // levels, the first 9 cells each gain bias / 3.
            int mainEffectCount = _levelCounts.Sum();
            for (int utilIndex = 0; utilIndex < resp.Utilities.Length; utilIndex++) {
              adUtilities[utilIndex] = resp.Utilities[utilIndex] * slope;
              // Spreading the bias evenly over the attributes' main effects adds exactly bias to
              // any concept's summed utility, since each concept takes one level per attribute;
              // interaction and none cells take no share.
              if (utilIndex < mainEffectCount)
                adUtilities[utilIndex] += bias / _attributeCount;
            }

            // Whenever the measured concepts weren't used, including the default-concept case, -1
            // is written as the fit in place of rsq.
            writer.WriteRespondent(resp.RespNum, calibrationOccurred ? rsq : -1, _noneOption, adUtilities);

            // Checked after each respondent is written, so a canceled run leaves the respondents
            // already finished in the output file.
            cancellationToken.ThrowIfCancellationRequested();
            counter++;
          }
        }

        strInfo += $"\n\nPart worths have been calibrated for {_respondents.Count} respondents.";
      }
      catch (OperationCanceledException) {
        return new OperationResult<string>(OperationResultStatus.Canceled, null, null);
      }
      catch (Exception exc) {
        return new OperationResult<string>(OperationResultStatus.Failed, exc.Message, null);
      }

      return new OperationResult<string>(OperationResultStatus.Success, null, strInfo);
    }

    /// <summary>
    /// A respondent without concepts gets an empty array, which fails the two-concept test in
    /// Calibrate.
    /// </summary>
    private double[] GetUtilitySums(RespondentInfo resp) {
      if (resp.CalibrationInfo == null) return new double[0];

      double[] results = new double[resp.CalibrationInfo.Length];
      for (int conceptIndex = 0; conceptIndex < results.Length; conceptIndex++) {
        results[conceptIndex] = GetUtilitySum(resp.CalibrationInfo[conceptIndex].Levels, resp.Utilities);
      }

      return results;
    }

    /// <summary>
    /// The utility vector holds main effects attribute by attribute, then one block per
    /// interaction, and levels are 1-based. With attributes of 3 and 2 levels and concept levels
    /// {2, 1}, the main effects read cells 1 and 3. The offset then reaches 5, and interaction (0,
    /// 1) reads cell 5 + 1 * 2 + 0 = 7. Any none cell is not added.
    /// </summary>
    private double GetUtilitySum(int[] aiLevels, double[] adUtilities) {
      double dUtility = 0;
      int offset = 0;
      for (int attributeIndex = 0; attributeIndex < _attributeCount; attributeIndex++) {
        dUtility += adUtilities[offset + aiLevels[attributeIndex] - 1];
        offset += _levelCounts[attributeIndex];
      }
      if (_interactions.Length != 0) {
        for (int intIndex = 0; intIndex < _interactions.Length; intIndex++) {
          int attrib1 = _interactions[intIndex][0];
          int attrib2 = _interactions[intIndex][1];
          // Interaction entries hold zero-based attribute indices, so they index aiLevels
          // directly.
          int level1 = aiLevels[attrib1] - 1;
          int level2 = aiLevels[attrib2] - 1;
          // Each interaction block is row-major, with the first attribute's level as the row.
          dUtility += adUtilities[offset + level1 * _levelCounts[attrib2] + level2];
          offset += _levelCounts[attrib1] * _levelCounts[attrib2];
        }
      }
      return dUtility;
    }

    private void ReadUtilityFile(string strHbu) {
      using (LegacyUtilityFileReader reader = new LegacyUtilityFileReader(strHbu)) {
        // The header fields are filled through ref and shared by every later step, including the
        // writer's header.
        reader.ReadHeader(ref _attributeCount, ref _levelCounts, ref _attributeCodingMethods, ref _interactions, ref _parameterLabels, ref _noneOption);
        for (int index = 0; index < _attributeCount; index++) {
          if (_attributeCodingMethods[index] == AttributeCodingMethod.LinearFunction || _attributeCodingMethods[index] == AttributeCodingMethod.StepFunction)
            _levelCounts[index] = 1;
        }
        int respNum = 0;
        double fit = 0;
        double[] adUtilities = null;
        while (reader.ReadNextRespondent(ref respNum, ref fit, ref adUtilities)) {
          var resp = new RespondentInfo { RespNum = respNum, Utilities = adUtilities };
          // A repeated respondent number replaces the earlier entry.
          _respondents[respNum] = resp;
        }
      }
    }

    /// <summary>
    /// Walks the respondents from the utility file, so respondents found only in the calibration
    /// file are ignored.
    /// </summary>
    private void ReadDataFile(string strCalibrationFile) {
      LegacyCalibFileReader reader = new LegacyCalibFileReader(strCalibrationFile);
      foreach (int respNum in _respondents.Keys) {
        LegacyCalibFileRespondentInfo respondent = reader[respNum];
        if (respondent == null)
          throw new Exception("The utility file contains a respondent not present in the calibration file.");

        // Only the first concept's attribute count is compared with the utility file; the copy
        // below uses that same length for every concept.
        if (respondent.CalibrationInfo.Length >= 1 &&
            respondent.CalibrationInfo[0].Levels.Length != _attributeCount)
          throw new Exception("The utility file contains a different number of attributes than the calibration file.");

        RespondentInfo resp = _respondents[respNum];
        // A respondent with no concepts keeps a null CalibrationInfo, and _anyCalibrationData
        // becomes true as soon as any respondent has one.
        if (respondent.CalibrationInfo.Length >= 1) {
          resp.CalibrationInfo = new CalibrationInfo[respondent.CalibrationInfo.Length];
          for (int conceptIndex = 0; conceptIndex < respondent.CalibrationInfo.Length; conceptIndex++) {
            resp.CalibrationInfo[conceptIndex] = new CalibrationInfo();
            resp.CalibrationInfo[conceptIndex].Levels = new int[respondent.CalibrationInfo[0].Levels.Length];
            for (int attrIndex = 0; attrIndex < respondent.CalibrationInfo[0].Levels.Length; attrIndex++) {
              resp.CalibrationInfo[conceptIndex].Levels[attrIndex] = respondent.CalibrationInfo[conceptIndex].Levels[attrIndex];
            }
            resp.CalibrationInfo[conceptIndex].Response = respondent.CalibrationInfo[conceptIndex].Response;
          }
          _anyCalibrationData = true;
        }
      }
    }

    /// <summary>
    /// Builds a worst concept from each attribute's lowest utility and a best concept from each
    /// attribute's highest, rated 0.05 and 0.95. For example, attributes with utilities {-1, 0.5,
    /// 0.5} and {-0.2, 0.2} give sums -1.2 and 0.7. Interaction cells are not used.
    /// </summary>
    private void CreateDefaultConcepts(double[] adUtilities, ref double[] adUtilitySums, ref double[] adResponses) {
      adUtilitySums = new double[2];
      adResponses = new double[] { 0.05, 0.95 };

      int offset = 0;
      for (int attrIndex = 0; attrIndex < _attributeCount; attrIndex++) {
        double minUtility = adUtilities[offset];
        double maxUtility = adUtilities[offset];
        for (int levelIndex = 0; levelIndex < _levelCounts[attrIndex]; levelIndex++) {
          minUtility = Math.Min(minUtility, adUtilities[offset + levelIndex]);
          maxUtility = Math.Max(maxUtility, adUtilities[offset + levelIndex]);
        }

        adUtilitySums[0] += minUtility;
        adUtilitySums[1] += maxUtility;
        offset += _levelCounts[attrIndex];
      }
    }
  }
}
