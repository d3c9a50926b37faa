using System;
using System.Diagnostics.CodeAnalysis;

namespace BRASATEC.Analysis.Cbc.Constraints
{
    /// <summary>
    /// Custom exception for errors that occur within the CBC application
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CbcConstraintException : Exception
    {
        /// <summary>
        /// Inherited method to display existing exception message or custom message
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public CbcConstraintException(string message = null) : base(message)
        {
        }
    }
}
