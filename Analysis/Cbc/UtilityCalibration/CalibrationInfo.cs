/*
 * One calibration concept: the 1-based level chosen for each attribute and the respondent's rated
 * response.
 */
namespace BRASATEC.Analysis.Cbc.UtilityCalibration {
  internal class CalibrationInfo {
    public int[] Levels { get; set; }
    public double Response { get; set; }
  }
}
