/*
 * Holds the descriptive data of one achievement as a plain mutable record: an identifier, separate
 * display names, descriptions and icon URLs for the locked and unlocked states, flavor text, a
 * hidden flag and a threshold count. Every property reads and writes its value unchanged, with no
 * validation, so null or empty strings are kept as given and callers must pick the locked or
 * unlocked pair themselves.
 */
namespace Jalmetra.Egs.Sdk.Achievements
{
    public class AchievementDefinition
    {
        private string achievementId;
        private string unlockedDisplayName;
        private string unlockedDescription;
        private string lockedDisplayName;
        private string lockedDescription;
        private string flavorText;
        private string unlockedIconUrl;
        private string lockedIconUrl;
        /// <summary>
        /// Defaults to false, so a new definition is not hidden until a caller sets it.
        /// </summary>
        private bool isHidden;

        /// <summary>
        /// Unsigned, so it can't go negative; it starts at 0, and nothing here ties it to any list
        /// of thresholds.
        /// </summary>
        public uint StatThresholdsCount { get; set; }

        /// <summary>
        /// No check for null, empty or duplicate identifiers is made on assignment.
        /// </summary>
        public string AchievementId
        {
            get
            {
                return this.achievementId;
            }
            set
            {
                this.achievementId = value;
            }
        }

        public string UnlockedDisplayName
        {
            get
            {
                return this.unlockedDisplayName;
            }
            set
            {
                this.unlockedDisplayName = value;
            }
        }

        public string UnlockedDescription
        {
            get
            {
                return this.unlockedDescription;
            }
            set
            {
                this.unlockedDescription = value;
            }
        }

        public string LockedDisplayName
        {
            get
            {
                return this.lockedDisplayName;
            }
            set
            {
                this.lockedDisplayName = value;
            }
        }

        public string LockedDescription
        {
            get
            {
                return this.lockedDescription;
            }
            set
            {
                this.lockedDescription = value;
            }
        }

        public string FlavorText
        {
            get
            {
                return this.flavorText;
            }
            set
            {
                this.flavorText = value;
            }
        }

        /// <summary>
        /// Stored as a plain string; nothing parses it or checks that it is a well-formed URL.
        /// </summary>
        public string UnlockedIconURL
        {
            get
            {
                return this.unlockedIconUrl;
            }
            set
            {
                this.unlockedIconUrl = value;
            }
        }

        public string LockedIconURL
        {
            get
            {
                return this.lockedIconUrl;
            }
            set
            {
                this.lockedIconUrl = value;
            }
        }

        public bool IsHidden
        {
            get
            {
                return this.isHidden;
            }
            set
            {
                this.isHidden = value;
            }
        }
    }
}
