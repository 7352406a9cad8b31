using System;
using System.IO;

namespace PriteRix.Updating
{
    /// <summary>
    /// A binary patch method; Id is the number an update names to pick the algorithm.
    /// </summary>
    public interface IPatchAlgorithm
    {
        byte Id { get; }

        string Name { get; }

        void ApplyPatch(Stream originalFileStream, Stream patchStream, Stream resultFileStream, Action<long, long> onProgress);

        void CreatePatch(Stream oldFileStream, Stream newFileStream, Stream patchOutputStream);

        bool IsApplicableFor(long oldFileSize, long newFileSize);
    }
}
