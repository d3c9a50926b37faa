namespace BRASATEC.Data.Conjoint.Attributes.Abstractions
{
    /// <summary>
    /// A two-way interaction between two attributes, given by their 0-based indices.
    /// </summary>
    public class AttributeInteraction
    {
        public AttributeInteraction(int attribute1, int attribute2)
        {
            Attribute1 = attribute1;
            Attribute2 = attribute2;
        }

        public int Attribute1 { get; }
        public int Attribute2 { get; }
    }
}
