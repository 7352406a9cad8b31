// A stand-in for FastRsync's BinaryDeltaReader (the FastRsync library is not served on NuGet).
using System;
using System.IO;
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;

namespace FastRsync.Delta
{
    public class BinaryDeltaReader : IDeltaReader
    {
        private readonly BinaryReader _reader;
        private readonly Stream _stream;
        private readonly IProgress<ProgressReport> _progress;
        private readonly int _readBufferSize;
        private string _hashAlgorithm;
        private byte[] _expectedHash;

        public BinaryDeltaReader(Stream stream, IProgress<ProgressReport> progressHandler, int readBufferSize = 4 * 1024 * 1024)
        {
            _stream = stream;
            _reader = new BinaryReader(stream, Encoding.UTF8, true);
            _progress = progressHandler;
            _readBufferSize = readBufferSize;
        }

        public string HashAlgorithm
        {
            get { ReadMetadata(); return _hashAlgorithm; }
        }

        public byte[] ExpectedHash
        {
            get { ReadMetadata(); return _expectedHash; }
        }

        public void Apply(Action<byte[], int, int> writeData, Action<long, long> copy)
        {
            ReadMetadata();
            var buffer = new byte[_readBufferSize];
            while (true)
            {
                var command = _reader.ReadByte();
                if (command == StreamFormat.EndOfDelta)
                    break;
                if (command == StreamFormat.CopyCommand)
                {
                    var offset = _reader.ReadInt64();
                    copy(offset, _reader.ReadInt64());
                }
                else if (command == StreamFormat.DataCommand)
                {
                    var length = _reader.ReadInt64();
                    while (length > 0)
                    {
                        var read = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read == 0)
                            throw new EndOfStreamException("The delta ends inside a data command.");
                        writeData(buffer, 0, read);
                        length -= read;
                    }
                }
                else
                {
                    throw new InvalidDataException("Unknown delta command " + command + ".");
                }
                if (_progress != null && _stream.CanSeek)
                    _progress.Report(new ProgressReport { CurrentPosition = _stream.Position, Total = _stream.Length });
            }
        }

        private void ReadMetadata()
        {
            if (_hashAlgorithm != null)
                return;
            StreamFormat.ExpectHeader(_reader, StreamFormat.DeltaHeader, "delta");
            var hashAlgorithm = _reader.ReadString();
            _expectedHash = _reader.ReadBytes(_reader.ReadByte());
            _hashAlgorithm = hashAlgorithm;
        }
    }
}
