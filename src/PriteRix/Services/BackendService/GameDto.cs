/*
 * Describes one game as the backend sends it: the edition, region and purchase data, the branches,
 * and an ownership ticket with its creation time.
 */
using Newtonsoft.Json;
using System;

namespace PriteRix.Services.BackendService
{
    public class GameDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Holds only the branch name as a string, not a BranchDto.
        /// </summary>
        [JsonProperty("selectedBranch")]
        public string SelectedBranchName { get; set; }

        [JsonProperty("gameEdition")]
        public string GameEdition { get; set; }

        [JsonProperty("gameEditionTitle")]
        public string GameEditionTitle { get; set; }

        /// <summary>
        /// The property is nullable, so an absent flag stays null rather than false.
        /// </summary>
        [JsonProperty("isGameAvailable")]
        public bool? IsGameAvailable { get; set; }

        [JsonProperty("isLegalCheckRequired")]
        public bool IsLegalCheckRequired { get; set; }

        [JsonProperty("matcherRegionByIp")]
        public string MatcherRegionByIp { get; set; }

        [JsonProperty("authRegionByIp")]
        public string AuthRegionByIp { get; set; }

        [JsonProperty("purchaseRegion")]
        public string PurchaseRegion { get; set; }

        [JsonProperty("purchaseDate")]
        public long PurchaseDate { get; set; }

        [JsonProperty("gameKeyType")]
        public string GameKeyType { get; set; }

        [JsonProperty("supportNotificationsCount")]
        public int SupportNotificationsCount { get; set; }

        /// <summary>
        /// Stays null when "branches" is absent from the JSON.
        /// </summary>
        [JsonProperty("branches")]
        public BranchDto[] Branches { get; set; }

        [JsonProperty("ownershipTicket")]
        public string ExternalOwnershipOffersTicket { get; set; }

        /// <summary>
        /// The type is a non-nullable DateTime, so a missing value reads as DateTime.MinValue.
        /// </summary>
        [JsonProperty("ownershipTicketCT")]
        public DateTime ExternalOwnershipOffersTicketCreationTime { get; set; }
    }
}
