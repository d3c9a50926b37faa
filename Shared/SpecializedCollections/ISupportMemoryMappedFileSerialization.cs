using System.IO;
using System.IO.MemoryMappedFiles;

namespace BRASATEC.Shared.SpecializedCollections
{
    /// <summary>
    /// An item that writes itself to a binary stream and reads itself back from a view of a
    /// memory-mapped file.
    /// </summary>
    public interface ISupportMemoryMappedFileSerialization
    {
        /// <summary>
        /// The number of bytes that Serialize writes.
        /// </summary>
        long GetSerializedSize();

        void Serialize(BinaryWriter writer);

        /// <summary>
        /// Reads the item from the start of the view and returns the number of bytes read.
        /// </summary>
        long Deserialize(MemoryMappedViewAccessor va);
    }
}
