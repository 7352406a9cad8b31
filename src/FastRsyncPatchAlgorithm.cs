/*
 * Builds and applies rsync-style binary patches with the FastRsync library. CreatePatch writes a
 * signature of the old stream into memory and then writes the new stream as a delta against that
 * signature. ApplyPatch replays such a delta over the original stream to rebuild the new content.
 */
using System;
using System.IO;
using PriteRix.Updating;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Signature;

internal class FastRsyncPatchAlgorithm : IPatchAlgorithm
{
    public byte Id => 0;

    public string Name => nameof(FastRsyncPatchAlgorithm);

    public void ApplyPatch(Stream originalFileStream, Stream patchStream, Stream resultFileStream, Action<long, long> onProgress)
    {
        const int chunkSize = 4 * 1024 * 1024;
        var progress = new Progress<ProgressReport>();
        // Progress<T> posts each report through the synchronization context captured when it was
        // created, or through the thread pool if there is none, so onProgress may run on another
        // thread.
        progress.ProgressChanged += (sender, report) => onProgress?.Invoke(report.CurrentPosition, report.Total);
        
        var deltaReader = new BinaryDeltaReader(patchStream, progress, chunkSize);
        // With the hash check on, the applier verifies the rebuilt output against the hash stored
        // in the delta.
        var deltaApplier = new DeltaApplier(chunkSize)
        {
            SkipHashCheck = false
        };
        deltaApplier.Apply(originalFileStream, deltaReader, resultFileStream);
    }

    public void CreatePatch(Stream oldFileStream, Stream newFileStream, Stream patchOutputStream)
    {
        const int chunkSize = 4 * 1024 * 1024;
        
        var signatureBuilder = new SignatureBuilder();
        using (var signatureStream = new MemoryStream())
        {
            signatureBuilder.Build(oldFileStream, new SignatureWriter(signatureStream) );
            // The signature has just been written, so the stream is rewound before SignatureReader
            // reads it from the start.
            signatureStream.Seek(0, SeekOrigin.Begin);

            var deltaBuilder = new DeltaBuilder(chunkSize);
            var deltaWriter = new BinaryDeltaWriter(patchOutputStream, 1048576);
            var writer = new AggregateCopyOperationsDecorator(deltaWriter);
            deltaBuilder.BuildDelta(newFileStream, new SignatureReader(signatureStream, null), writer);
        }
    }

    public bool IsApplicableFor(long oldFileSize, long newFileSize)
    {
        // Unlike BsDiffPatchAlgorithm, this algorithm sets no size limit.
        return true;
    }

    public override string ToString() => Name + ":";
}
