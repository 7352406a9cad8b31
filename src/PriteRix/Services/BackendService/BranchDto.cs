/*
 * Describes one game branch as the backend sends it. The using alias makes [JsonProperty] resolve
 * to Newtonsoft's attribute even though the SettingsService namespace is imported. Wire names are
 * fixed by the attributes.
 */
using Newtonsoft.Json;
using System;
using Eft.Launcher.Services.SettingsService;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace PriteRix.Services.BackendService
{
    public class BranchDto
    {
        [JsonProperty("game")]
        public string GameName { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("isActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// The wire name "clientVersion" is read into MatchingTag, so renaming the property does
        /// not change the JSON.
        /// </summary>
        [JsonProperty("clientVersion")]
        public string MatchingTag { get; set; }

        /// <summary>
        /// Newtonsoft turns these URI strings into Uri objects when reading.
        /// </summary>
        [JsonProperty("backendUri")]
        public Uri GameBackendUri { get; set; }

        [JsonProperty("siteUri")]
        public Uri SiteUri { get; set; }

        [JsonProperty("logsUri")]
        public Uri LogsUri { get; set; }

        [JsonProperty("tradingBackendUri")]
        public Uri TradingBackendUri { get; set; }

        [JsonProperty("feedbackBehavior")]
        public FeedbackBehavior FeedbackBehavior { get; set; }

        [JsonProperty("participantStatus")]
        public BranchParticipationStatus BranchParticipationStatus { get; set; }

        [JsonProperty("status")]
        public BranchStatus BranchStatus { get; set; }

        [JsonProperty("runAsAdmin")]
        public bool RunAsAdmin { get; set; }
        
        /// <summary>
        /// The property is nullable, so a missing value stays null rather than false.
        /// </summary>
        [Tag(TagAttribute.ForSave)]
        [JsonProperty("isInInstallationProgress")]
        public bool? IsInInstallationProgress { get; set; }        
    }
}
