/*
 * Records a named integer stat value along with a start and end time.
 */
using System;

namespace Jalmetra.Egs.Sdk.Stats
{
    public class Stat
    {
        private string name;

        public DateTime StartTime { get; set; }

        /// <summary>
        /// Not checked against StartTime; both default to DateTime.MinValue.
        /// </summary>
        public DateTime EndTime { get; set; }

        public int Value { get; set; }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }
    }
}
