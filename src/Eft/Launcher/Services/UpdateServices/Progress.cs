/*
 * Tracks the bytes done of one operation of a fixed size. Every new value is handed to an
 * AverageValueCalculator, which supplies the speed and seconds-left figures. Only properties
 * marked JsonProperty are serialized, and each of them is tagged for the GUI.
 */
using System;
using Eft.Launcher.Services.SettingsService;
using Newtonsoft.Json;

namespace Eft.Launcher.Services.UpdateServices
{
    /// <summary>
    /// Bytes done of the running operation, with the average speed (B/s) and the seconds left once known (-1 before).
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Progress : IProgressReport, IDisposable
    {
        /// <summary>
        /// Owned by this object; Dispose disposes it.
        /// </summary>
        private readonly AverageValueCalculator _calculator;

        public Progress(double fileSize)
        {
            FileSize = fileSize;
            _calculator = new AverageValueCalculator(fileSize, 0);
        }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("bytesTransferred")]
        public double BytesTransferred { get; private set; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("fileSize")]
        public double FileSize { get; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("speed")]
        public int Speed => _calculator.CurrentSpeed;

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("secondsLeft")]
        public int SecondsLeft => _calculator.SecondsLeft;

        public void SetProgress(double bytesTransferred)
        {
            // The property is set before the calculator sees the value, so BytesTransferred always
            // holds the latest figure passed in.
            BytesTransferred = bytesTransferred;
            _calculator.SetProgress(bytesTransferred);
        }

        public void Dispose()
        {
            _calculator.Dispose();
        }
    }
}
