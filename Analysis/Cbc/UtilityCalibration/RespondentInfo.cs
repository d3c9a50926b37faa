/*
 * Holds one respondent's number and utility vector, plus the calibration concepts read for it;
 * Responses returns a new array of their ratings, or null without concepts.
 */
namespace BRASATEC.Analysis.Cbc.UtilityCalibration {
  internal class RespondentInfo {
    public int RespNum { get; set; }
    public CalibrationInfo[] CalibrationInfo { get; set; }
    public double[] Utilities { get; set; }
    public double[] Responses {
      get {
        if (CalibrationInfo == null) return null;

        var ret = new double[CalibrationInfo.Length];
        for (int index = 0; index < CalibrationInfo.Length; index++)
          ret[index] = CalibrationInfo[index].Response;

        return ret;
      }
    }
  }
}
