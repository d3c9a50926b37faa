namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// One level of an attribute. A categorical level's value is its 1-based level number.
    /// </summary>
    public class AttributeLevel
    {
        public AttributeLevel(string label, double value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public double Value { get; }
    }
}
