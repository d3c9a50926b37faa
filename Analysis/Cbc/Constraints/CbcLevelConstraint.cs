/*
 * Describes an ordering constraint between two levels of one attribute, using 1-based numbers. Its
 * default constructor marks it as a Level constraint with GreaterThan.
 */
using System;
namespace BRASATEC.Analysis.Cbc.Constraints
{
    public class CbcLevelConstraint : CbcConstraint
    {
        public CbcLevelConstraint()
        {
            this.Type = CbcConstraintType.Level;
            this.Comparator = CbcConstraintComparator.GreaterThan;
        }

        /// <summary>
        /// Level1 is the level that the effects algorithm keeps at or above Level2.
        /// </summary>
        public CbcLevelConstraint(int att, int lev1, int lev2) : this()
        {
            this.Attribute = att;
            this.Level1 = lev1;
            this.Level2 = lev2;
        }

        #region Public Properties
        public int Attribute { get; set; }
        public int Level1 { get; set; }
        public int Level2 { get; set; }
        #endregion
    }
}
