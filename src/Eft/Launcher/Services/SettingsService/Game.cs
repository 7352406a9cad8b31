using PriteRix.Services.BackendService;
using PriteRix.Services.BackendService.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Services.SettingsService
{
    /// <summary>
    /// Opt-in: only members marked JsonProperty are serialized, so Path, ShortName, IsGameAvailable
    /// and SteamAppId are rebuilt rather than saved.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Game: IEquatable<Game>, IEquatable<string>, IDisposable
    {
        public const string DefaultGameName = "eft";

        /// <summary>
        /// Is it default game
        /// </summary>
        public bool IsDefault() => Name == DefaultGameName;

        public event GameUpdatedEventHandler OnUpdated;

        /// <summary>
        /// This compares references, since no == operator is defined here; a different instance
        /// with the same name does not count as selected.
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("isSelected")]
        public bool IsSelected => this == _settingsService.SelectedGame;

        /// <summary>
        /// Unique game name assigned by server
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI),
             nameof(TagAttribute.ForSave))]
        [JsonProperty("name")]
        public string Name { get; }

        /// <summary>
        /// Game edition key
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("gameEdition")]
        public string GameEdition { get; private set; }

        /// <summary>
        /// Game edition title
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("gameEditionTitle")]
        public string GameEditionTitle { get; private set; }

        /// <summary>
        /// Has user bought a copy of this game?
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("isBought")]
        public bool IsBought { get; private set; }

        /// <summary>
        /// Path of the main executable, relative to the game root directory
        /// </summary>
        public string Path { get; private set; }

        public string ShortName { get; private set; }

        /// <summary>
        /// Game may have name differ from displayed on launcher.
        /// This field is used across Launcher to identify game.
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("fullName")]
        public string FullName { get; private set; }

        /// <summary>
        /// Determines if User need pass legal check for this item
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("isLegalCheckRequired")]
        public bool IsLegalCheckRequired { get; private set; }

        /// <summary>
        /// Is user allowed to run this game
        /// </summary>
        public bool? IsGameAvailable { get; private set; }

        /// <summary>
        /// User payment region. Will be null if unavailable.
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("purchaseRegion")]
        public string PurchaseRegion { get; private set; }

        /// <summary>
        /// Region of location determined by our data center based on IP-Address. Will be null if unavailable.
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI))]
        [JsonProperty("authRegionByIp")]
        public string AuthRegionByIp { get; private set; }

        /// <summary>
        /// A private list is serialized directly. It is changed only by Update, which adds, updates
        /// in place or removes branches by name.
        /// </summary>
        [Tag(nameof(TagAttribute.ForGUI),
             nameof(TagAttribute.ForSave))]
        [JsonProperty("branches")]
        private readonly List<Branch> _branches = new List<Branch>();

        public IReadOnlyCollection<Branch> Branches => _branches;

        [Tag(nameof(TagAttribute.ForGUI),
             nameof(TagAttribute.ForSave))]
        [JsonProperty("selectedBranch")]
        private string _selectedBranchName;

        public Branch SelectedBranch
        {
            get
            {
                // This fails only when there are no branches at all; the lookup may also rewrite
                // the stored selection.
                if (!TryGetSelectedBranch(out Branch b))
                {
                    throw new InvalidOperationException("Unknown branch - launcher could not fetch info about available branches.");
                }

                return b;
            }
            // Null falls back to the default branch; with none marked default, the getter's lookup takes the first.
            set => _selectedBranchName = value?.Name ?? _branches.FirstOrDefault(b => b.IsDefault)?.Name;
        }

        private readonly ISettingsService _settingsService;
        private readonly IServiceProvider _serviceProvider;

        public int? SteamAppId { get; internal set; }

        [Tag(nameof(TagAttribute.ForSave))]
        [JsonProperty("ownershipTicket")]
        public string ExternalOwnershipOffersTicket { get; private set; }

        [Tag(nameof(TagAttribute.ForSave))]
        [JsonProperty("ownershipTicketCT")]
        public DateTime ExternalOwnershipOffersTicketCreationTime { get; private set; }

        /// <summary>
        /// The services must be assigned before Update runs, because Update creates branches from
        /// _serviceProvider.
        /// </summary>
        public Game(PriteRix.Services.BackendService.GameDto gameDto, IServiceProvider serviceProvider)
        {
            if (string.IsNullOrWhiteSpace(gameDto.Name))
            {
                throw new ArgumentException("Given game name is empty", nameof(gameDto.Name));
            }

            var settingsService = serviceProvider.GetRequiredService<ISettingsService>();

            _serviceProvider = serviceProvider;
            _settingsService = settingsService;
            Name = gameDto.Name;

            // The ownership ticket is copied only when Steam mode is on; otherwise it stays null.
            if (SteamArgs.IsEnabled)
            {
                SteamAppId = ResolveSteamAppId();
                ExternalOwnershipOffersTicket = gameDto.ExternalOwnershipOffersTicket;
                ExternalOwnershipOffersTicketCreationTime = gameDto.ExternalOwnershipOffersTicketCreationTime;
            }

            Update(gameDto, out _);
        }

        /// <summary>
        /// Updates game with actual information from backend
        /// </summary>
        /// <param name="gameDto">Actual game info from backend</param>
        /// <param name="obsoleteBranches">All obsolete branches will be returned as an array, so game can't remove them itself</param>
        public void Update(PriteRix.Services.BackendService.GameDto gameDto, out IReadOnlyCollection<Branch> obsoleteBranches)
        {
            // Name is the identity used by Equals and GetHashCode, so it never changes.
            if (gameDto.Name != Name)
            {
                throw new InvalidOperationException("You can't update game with different name");
            }

            var isDefaultGame = gameDto.Name == DefaultGameName;

            // For example, "eft_arena" gives Path "data/games/eft_arena/<game executable>", ShortName "ARENA" and
            // FullName "Escape from Tarkov ARENA".
            Path = System.IO.Path.Combine((isDefaultGame ? "/" : "/data/games/" + gameDto.Name).TrimStart('/'), _settingsService.GameExecutable);
            ShortName = isDefaultGame ? "EFT" : gameDto.Name.Split('_').Last().ToUpper();
            FullName = isDefaultGame ? "Escape from Tarkov" : "Escape from Tarkov " + ShortName;

            // A null in the DTO keeps the locally saved selection instead of clearing it.
            if (gameDto.SelectedBranchName != null)
            {
                _selectedBranchName = gameDto.SelectedBranchName;
            }

            IsGameAvailable = gameDto.IsGameAvailable;

            GameEdition = gameDto.GameEdition;
            GameEditionTitle = gameDto.GameEditionTitle;
            // Purchase is inferred only from the edition being non-null.
            IsBought = GameEdition != null;
            IsLegalCheckRequired = gameDto.IsLegalCheckRequired;
            PurchaseRegion = gameDto.PurchaseRegion;
            AuthRegionByIp = gameDto.AuthRegionByIp;

            // Pick up default branch if user hasn't selected a branch yet
            if (_selectedBranchName == null)
            {
                // If the backend marks no default branch, this stays null and TryGetSelectedBranch
                // later falls back to the first branch.
                _selectedBranchName = gameDto.Branches.FirstOrDefault(b => b.IsDefault)?.Name;
            }

            foreach (var bDto in gameDto.Branches)
            {
                // Branches are matched by name with ordinal comparison. Existing instances are
                // updated in place, so holders of them keep valid references.
                var branch = _branches.FirstOrDefault(b => b.Name == bDto.Name);
                if (branch == null)
                {
                    branch = ActivatorUtilities.CreateInstance<Branch>(_serviceProvider, this, bDto);

                    // Accepting the license on any branch clears this game's legal-check flag.
                    branch.GameService.OnLicenseAgreementAccepted += OnLicenseAgreementAccepted;

                    _branches.Add(branch);
                }
                else
                {
                    branch.Update(bDto);
                }
            }

            // ToList takes a snapshot so the list can be modified below. The returned branches are
            // already disposed.
            obsoleteBranches = _branches.Where(b => !gameDto.Branches.Any(bDto => bDto.Name == b.Name)).ToList();
            foreach (Branch b in obsoleteBranches)
            {
                _branches.Remove(b);
                b.Dispose();
            }

            // An unknown, inactive or suspended selection resets to the default branch (or the first).
            // With no branches at all, the getter throws.
            if (!TryGetSelectedBranch(out Branch selectedBranch) || !selectedBranch.IsActive || selectedBranch.BranchParticipationStatus == BranchParticipationStatus.Suspended)
            {
                SelectedBranch = null;
            }

            // Raised only after all fields and branches reflect the DTO.
            OnUpdated?.Invoke(this);
        }

        private int? ResolveSteamAppId()
        {
            switch (Name)
            {
                // Only the default game maps to an app id.
                case "eft": return 3932890;
                case "eft_beta": return null;
                default: return null;
            }
        }

        /// <summary>
        /// Lookup order is the named branch, then the default branch, then the first branch. Any
        /// fallback is stored as the new selection. Returns false only when the list is empty.
        /// </summary>
        public bool TryGetSelectedBranch(out Branch branch)
        {
            branch =
            _selectedBranchName != null ?
                _branches.FirstOrDefault(b => _selectedBranchName == b.Name)
            : _branches.FirstOrDefault(b => b.IsDefault);
            if (branch == null)
            {
                branch = _branches.FirstOrDefault(b => b.IsDefault) ?? _branches.FirstOrDefault();
                _selectedBranchName = branch?.Name;
            }

            return branch != null;
        }

        public void Dispose()
        {
            // Branches are disposed but stay in the list.
            foreach (Branch branch in Branches)
            {
                branch.Dispose();
            }
        }

        public bool Equals(Game other)
        {
            // A null game yields a null name, which compares unequal.
            return Equals(other?.Name);
        }

        public bool Equals(string other)
        {
            // Names match case-insensitively with invariant culture.
            return Name.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool Equals(object other)
        {
            return Equals(other as Game);
        }

        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }

        private void OnLicenseAgreementAccepted()
        {
            IsLegalCheckRequired = false;
        }

        /// <summary>
        ///     This is intended for legacy purchased accounts.
        ///     External merch stores are not available for users, who does not haw at least 1 legacy purchased account.
        /// </summary>
        /// <param name="ticket"></param>
        public void SaveExternalOwnershipOffersTicket(string ticket)
        {
            ExternalOwnershipOffersTicket = ticket;
            // The creation time is stored in UTC and saved immediately.
            ExternalOwnershipOffersTicketCreationTime = DateTime.UtcNow;
            _settingsService.Save();
        }
    }
}
