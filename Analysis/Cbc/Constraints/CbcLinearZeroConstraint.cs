/*
 * Defines two constraint kinds for linear attributes: a sign constraint on one attribute and an
 * order between two attributes. Both use 1-based attribute numbers, and each default constructor
 * sets its Type.
 */
using System;
namespace BRASATEC.Analysis.Cbc.Constraints
{
    public class CbcLinearZeroConstraint : CbcConstraint
    {
        #region Constructors
        public CbcLinearZeroConstraint()
        {
            this.Type = CbcConstraintType.LinearZero;
        }

        /// <summary>
        /// GreaterThan keeps the attribute's parameter at or above zero, and LessThan keeps it at
        /// or below zero.
        /// </summary>
        public CbcLinearZeroConstraint(int att, CbcConstraintComparator comparator) : this()
        {
            this.Comparator = comparator;
            this.Attribute = att;
        }
        #endregion
        /// <summary>
        /// Gets and sets the Attribute for the constraint
        /// </summary>
        public int Attribute { get; set; }
    }

    public class CbcTwoLinearsConstraint : CbcConstraint
    {
        #region Constructors
        public CbcTwoLinearsConstraint()
        {
            this.Type = CbcConstraintType.TwoLinears;
        }

        /// <summary>
        /// GreaterThan asks that att1's parameter be at least att2's, and LessThan asks the
        /// reverse.
        /// </summary>
        public CbcTwoLinearsConstraint(int att1, CbcConstraintComparator comparator, int att2) : this()
        {
            this.Comparator = comparator;
            this.Attribute1 = att1;
            this.Attribute2 = att2;
        }
        #endregion

        public int Attribute1 { get; set; }
        public int Attribute2 { get; set; }
    }
}
