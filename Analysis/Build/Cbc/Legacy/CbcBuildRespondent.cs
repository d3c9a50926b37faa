/*
 * Holds one respondent's build data (ID, weight, optional demographics, and per-task X matrices
 * with Y vectors) and copies or serializes it for memory-mapped storage. Serialize writes a
 * length-prefixed UTF-8 ID, the weight, a counted array of demographic doubles and a counted list
 * of tasks. Each task is its dimensions, then X row by row, then all of Y. GetSerializedSize
 * computes the same byte count ahead of writing, and Deserialize reads this layout back from
 * offset 0 of a view accessor and returns the bytes consumed.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using BRASATEC.Extensions.Core;
using BRASATEC.Shared.SpecializedCollections;

namespace BRASATEC.Analysis.Build.Cbc.Legacy
{
    public class CbcBuildRespondent : ISupportMemoryMappedFileSerialization
    {
        public string ID { get; set; }
        public double Weight { get; set; }
        public double[] Demographics { get; set; }

        /// <summary>
        /// Deserialize reads exactly as many Y values as X has rows, so Y's length must equal X's
        /// row count.
        /// </summary>
        public class Task
        {
            public double[][] X;
            public double[] Y;

            /// <summary>
            /// Y is copied into a new array; X goes through the Copy extension.
            /// </summary>
            public Task Clone()
            {
                return new Task()
                {
                    X = X.Copy(),
                    Y = (double[])Y.Clone()
                };
            }
        }

        public Task[] Tasks { get; set; }

        /// <summary>
        /// The weight defaults to 1.0 unless it is set.
        /// </summary>
        public CbcBuildRespondent()
        {
            Weight = 1.0;
        }

        /// <summary>
        /// Demographics get a new array, each task is cloned, and null Demographics or Tasks stay
        /// null.
        /// </summary>
        public CbcBuildRespondent Clone()
        {
            double[] demogs = null;

            if (Demographics != null)
                demogs = (double[])Demographics.Clone();

            return new CbcBuildRespondent()
            {
                ID = ID,
                Weight = Weight,
                Demographics = demogs,
                Tasks = Tasks?.Select(t => t.Clone()).ToArray()
            };
        }

        /// <summary>
        /// Example: ID "R1" (2 bytes), no demographics and one 3x4 task give 4+2+8+4+4 = 22 bytes,
        /// plus 8+96+24 = 128 for the task, 150 in all. GetByteCount throws on a null ID.
        /// </summary>
        public long GetSerializedSize()
        {
            long size = sizeof(int);
            size += Encoding.UTF8.GetByteCount(ID);             // ID
            size += sizeof(double);                             // Weight
            size += sizeof(int);                                // Number of demographics

            // Demographics
            if (Demographics != null)
                size += Demographics.Length * sizeof(double);   

            size += sizeof(int);                                // Number of tasks

            foreach (var task in Tasks ?? Enumerable.Empty<Task>())
            {
                size += sizeof(int) * 2;                        // Dimensions of X matrix
                // X is stored as doubles here, unlike the floats in the build file.
                size += task.X.RowCount() * task.X.ColumnCount() * sizeof(double);
                size += task.Y.Length * sizeof(double);
            }

            return size;
        }

        /// <summary>
        /// Null Demographics or Tasks are written as a zero count.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            var idBytes = Encoding.UTF8.GetBytes(ID);
            writer.Write(idBytes.Length);
            writer.Write(idBytes);

            writer.Write(Weight);

            if (Demographics != null)
            {
                writer.Write(Demographics.Length);

                foreach (var demog in Demographics)
                    writer.Write(demog);
            }
            else
                writer.Write(0);

            if (Tasks != null)
            {
                writer.Write(Tasks.Length);

                foreach (var task in Tasks)
                {
                    var tRows = task.X.RowCount();
                    writer.Write(tRows);
                    var tCols = task.X.ColumnCount();
                    writer.Write(tCols);

                    for (int r = 0; r < tRows; r++)
                    {
                        for (int c = 0; c < tCols; c++)
                            writer.Write(task.X[r][c]);
                    }

                    foreach (var y in task.Y)
                        writer.Write(y);
                }
            }
            else
                writer.Write(0);
        }

        /// <summary>
        /// Offsets are relative to the accessor's view. A zero count is read back as null, so an
        /// empty array round-trips as null.
        /// </summary>
        public long Deserialize(MemoryMappedViewAccessor va)
        {
            long offset = 0;

            var idLen = va.ReadInt32(offset);
            offset += sizeof(int);

            var buffer = new byte[idLen];
            va.ReadArray(offset, buffer, 0, idLen);
            offset += idLen;

            ID = Encoding.UTF8.GetString(buffer);

            Weight = va.ReadDouble(offset);
            offset += sizeof(double);

            var demoCount = va.ReadInt32(offset);
            offset += sizeof(int);

            if (demoCount > 0)
            {
                Demographics = new double[demoCount];
                va.ReadArray(offset, Demographics, 0, demoCount);
                offset += Demographics.Length * sizeof(double);
            }
            else
                Demographics = null;

            var taskCount = va.ReadInt32(offset);
            offset += sizeof(int);

            if (taskCount > 0)
            {
                Tasks = new Task[taskCount];

                for (int t = 0; t < taskCount; t++)
                {
                    Tasks[t] = new Task();

                    var xRows = va.ReadInt32(offset);
                    offset += sizeof(int);
                    var xCols = va.ReadInt32(offset);
                    offset += sizeof(int);

                    // Y is sized from X's row count.
                    Tasks[t].X = MatrixExtensions.AllocateMatrix<double>(xRows, xCols);
                    Tasks[t].Y = new double[xRows];

                    for (int r = 0; r < xRows; r++)
                    {
                        for (int c = 0; c < xCols; c++)
                        {
                            Tasks[t].X[r][c] = va.ReadDouble(offset);
                            offset += sizeof(double);
                        }
                    }

                    // All of Y is read in one call, after the X block.
                    va.ReadArray(offset, Tasks[t].Y, 0, xRows);
                    offset += Tasks[t].Y.Length * sizeof(double);
                }
            }
            else
                Tasks = null;

            // The returned offset equals GetSerializedSize for the same data, for example 150.
            return offset;
        }
    }
}
