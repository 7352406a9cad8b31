/*
 * Declares the P/Invoke surface for the EOS SDK native library: entry points, callback delegate
 * types and the C structs they exchange, grouped by SDK interface. A caller initializes the SDK,
 * creates a platform, gets a handle for each interface from it, fills an options struct with the
 * matching ApiVersion constant and calls an entry point. Asynchronous calls report back through a
 * delegate that receives a callback-info struct carrying the caller's ClientData pointer
 * unchanged. Synchronous Copy calls return native allocations that go back through their paired
 * Release entry point. No state is held here; all handles and pointers belong to the callers or
 * the native library.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Every nested class binds the same library under one calling convention, so changing either
/// constant below retargets all imports and callback delegates at once.
/// </summary>
internal static class EosSdkNative
{
    /// <summary>
    /// The name has no extension or path, so the runtime's native library probing supplies the
    /// platform-specific file name and prefix when the first entry point is called.
    /// </summary>
    private const string LibraryName = "EOSSDK-Shipping";
    /// <summary>
    /// StdCall only changes generated code on 32-bit x86 Windows; on x64 and ARM64 there is a
    /// single native convention and this value is ignored. The delegates use the same constant, so
    /// callbacks raised by the SDK clean up the stack the same way as the imports.
    /// </summary>
    private const CallingConvention CallingConventionToUse = CallingConvention.StdCall;

    /// <summary>
    /// Achievement reads follow a query-then-copy order: QueryDefinitions or
    /// QueryPlayerAchievements fills the SDK's cache asynchronously, the matching count call says
    /// how many entries are cached, and the CopyByIndex calls read entries 0 through count minus 1,
    /// each copy then going to its Release call.
    /// </summary>
    internal class AchievementsNative
    {
        /// <summary>
        /// Each constant goes into the ApiVersion field of the struct it is named for, and the SDK
        /// interprets the rest of that struct by this number. For example,
        /// QueryPlayerAchievementsOptions at version 3 must carry exactly ApiVersion, LocalUserId
        /// and TargetUserId in that order.
        /// </summary>
        internal const int CopyDefinitionV2ByIndexApiVersion = 2;
        internal const int CopyPlayerAchievementByIndexApiVersion = 2;
        internal const int GetDefinitionCountApiVersion = 1;
        internal const int GetPlayerAchievementCountApiVersion = 1;
        internal const int QueryDefinitionsApiVersion = 2;
        internal const int QueryPlayerAchievementsApiVersion = 3;
        internal const int UnlockAchievementsApiVersion = 2;
        internal const int PlayerAchievementReleaseApiVersion = 1;

        /// <summary>
        /// On success this writes a newly allocated definition through outDefinition. The caller
        /// owns it and must pass it to DefinitionV2Release exactly once, after it has finished
        /// reading the string pointers inside it.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_CopyAchievementDefinitionV2ByIndex", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyAchievementDefinitionV2ByIndex(void* achievementsHandle, CopyAchievementDefinitionV2ByIndexOptions* options, AchievementDefinitionV2** outDefinition);

        /// <summary>
        /// Same ownership rule as the definition copy, paired with PlayerAchievementRelease. Index
        /// must be below the count GetPlayerAchievementCount returns for the same user, so a count
        /// of 0 leaves no valid index.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_CopyPlayerAchievementByIndex", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyPlayerAchievementByIndex(void* achievementsHandle, CopyPlayerAchievementByIndexOptions* options, PlayerAchievement** outAchievement);

        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_DefinitionV2_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void DefinitionV2Release(AchievementDefinitionV2* achievementDefinition);

        /// <summary>
        /// Returns a bare count rather than a ResultCode, so a failed or missing query shows up
        /// only as a small or zero count.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_GetAchievementDefinitionCount", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern UInt32 GetAchievementDefinitionCount(void* achievementsHandle, GetAchievementDefinitionCountOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_GetPlayerAchievementCount", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern UInt32 GetPlayerAchievementCount(void* achievementsHandle, GetPlayerAchievementCountOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_PlayerAchievement_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void PlayerAchievementRelease(PlayerAchievement* achievement);

        /// <summary>
        /// Returns at once; the outcome arrives later in completionDelegate, with clientData echoed
        /// back in QueryDefinitionsCallbackInfo.ClientData. The delegate is marshaled to a function
        /// pointer, so the caller must keep a managed reference to it until the callback has run,
        /// or the garbage collector may reclaim it first.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_QueryDefinitions", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryDefinitions(void* achievementsHandle, QueryDefinitionsOptions* options, void* clientData, QueryDefinitionsCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_QueryPlayerAchievements", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryPlayerAchievements(void* achievementsHandle, QueryPlayerAchievementsOptions* options, void* clientData, QueryPlayerAchievementsCallback completionDelegate);

        /// <summary>
        /// Completion is reported through UnlockAchievementsCallbackInfo, whose
        /// UnlockedAchievementCount can be compared with the number of ids sent in the options.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Achievements_UnlockAchievements", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void UnlockAchievements(void* achievementsHandle, UnlockAchievementsOptions* options, void* clientData, UnlockAchievementsCallback completionDelegate);

        /// <summary>
        /// Callback-info pointers handed to these delegates point into SDK memory that is valid
        /// only while the callback runs, so anything needed later must be copied out before
        /// returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void QueryDefinitionsCallback(QueryDefinitionsCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void QueryPlayerAchievementsCallback(QueryPlayerAchievementsCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void UnlockAchievementsCallback(UnlockAchievementsCallbackInfo* data);

        /// <summary>
        /// Read-only view of SDK memory reached through CopyAchievementDefinitionV2ByIndex.
        /// Sequential layout with Pack 8 reproduces the C field offsets: in a 64-bit process
        /// ApiVersion takes bytes 0 to 3, four padding bytes follow, and AchievementId starts at
        /// offset 8. Reordering or retyping a field shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct AchievementDefinitionV2
        {
            public readonly Int32 ApiVersion;
            /// <summary>
            /// The Byte* text fields are null-terminated UTF-8 strings owned by the SDK. Check each
            /// one for null before decoding, and decode it into a managed string before the struct
            /// is released.
            /// </summary>
            public readonly unsafe Byte* AchievementId;
            public readonly unsafe Byte* UnlockedDisplayName;
            public readonly unsafe Byte* LockedDisplayName;
            public readonly unsafe Byte* Description;
            public readonly unsafe Byte* UnlockedIconUrl;
            public readonly unsafe Byte* LockedIconUrl;
            public readonly unsafe Byte* LockedFlavorText;
            public readonly unsafe Byte* UnlockedFlavorText;
            /// <summary>
            /// Boolean in the SDK's 32-bit form, where 0 is false and any other value is true; a C#
            /// bool here would be one byte and would shift StatThresholdCount.
            /// </summary>
            public readonly Int32 IsHidden;
            /// <summary>
            /// Number of threshold entries reachable through StatThresholds; when it is 0,
            /// StatThresholds must not be read.
            /// </summary>
            public readonly UInt32 StatThresholdCount;
            public readonly unsafe AchievementDefinitionStatThreshold** StatThresholds;
        }

        /// <summary>
        /// Pairs a stat Name with the ThresholdValue set for it. It is only ever read as memory
        /// through a definition's StatThresholds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct AchievementDefinitionStatThreshold
        {
            public readonly Int32 ApiVersion;
            public readonly unsafe Byte* Name;
            public readonly Int32 ThresholdValue;
        }

        /// <summary>
        /// Input structs are built on the caller's stack and passed by address. Index must be less
        /// than GetAchievementDefinitionCount; for example, with 5 definitions cached, the valid
        /// indices are 0 to 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CopyAchievementDefinitionV2ByIndexOptions
        {
            public Int32 ApiVersion;
            public UInt32 Index;
        }

        /// <summary>
        /// LocalUserId and TargetUserId take product user handles such as those from
        /// ProductUserIdNative.FromString. The target's achievements must have been queried first,
        /// or there is nothing cached to copy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CopyPlayerAchievementByIndexOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public UInt32 Index;
            public unsafe void* TargetUserId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct GetAchievementDefinitionCountOptions
        {
            public Int32 ApiVersion;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct GetPlayerAchievementCountOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
        }

        /// <summary>
        /// Under Pack 8 on a 64-bit process, the offsets are ApiVersion 0, AchievementId 8,
        /// Progress 16, UnlockTime 24, StatInfoCount 32 and, after four padding bytes, StatInfo 40.
        /// The double and Int64 keep their 8-byte alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct PlayerAchievement
        {
            public readonly Int32 ApiVersion;
            public readonly unsafe Byte* AchievementId;
            public readonly double Progress;
            public readonly Int64 UnlockTime;
            /// <summary>
            /// StatInfo points to StatInfoCount consecutive PlayerAchievementStatInfo entries, so
            /// entry i is at StatInfo + i; with a count of 0 the pointer must not be read.
            /// </summary>
            public readonly Int32 StatInfoCount;
            public readonly unsafe PlayerAchievementStatInfo* StatInfo;
            public readonly unsafe Byte* DisplayName;
            public readonly unsafe Byte* Description;
            public readonly unsafe Byte* IconUrl;
            public readonly unsafe Byte* FlavorText;
        }

        /// <summary>
        /// Per-stat progress toward an achievement: CurrentValue is the player's value for the stat
        /// Name, and ThresholdValue is the value it is measured against.
        /// </summary>
        internal readonly ref struct PlayerAchievementStatInfo
        {
            public readonly Int32 ApiVersion;
            public readonly unsafe Byte* Name;
            public readonly Int32 CurrentValue;
            public readonly Int32 ThresholdValue;
        }

        /// <summary>
        /// ResultCode tells whether the definitions cache was filled. ClientData is the pointer
        /// given to QueryDefinitions, unchanged, and is the only link from this completion back to
        /// its request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryDefinitionsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
        }

        /// <summary>
        /// The three private obsolete fields are never assigned and stay zero, but they keep the
        /// struct the size expected for QueryDefinitionsApiVersion 2; removing them would shorten
        /// what the SDK reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct QueryDefinitionsOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            [Obsolete]
            private readonly unsafe void* deprecatedEpicUserId;
            [Obsolete]
            private readonly unsafe void* deprecatedHiddenAchievementIds;
            [Obsolete]
            private readonly UInt32 deprecatedHiddenAchievementsCount;
        }

        /// <summary>
        /// The field order matches the SDK struct, with TargetUserId before LocalUserId; swapping
        /// the declarations would silently exchange the two users.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryPlayerAchievementsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* TargetUserId;
            public readonly unsafe void* LocalUserId;
        }

        /// <summary>
        /// LocalUserId is the requesting user, and TargetUserId is the player whose achievements
        /// are fetched into the cache that CopyPlayerAchievementByIndex later reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct QueryPlayerAchievementsOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public unsafe void* TargetUserId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct UnlockAchievementsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* TargetUserId;
            public readonly UInt32 UnlockedAchievementCount;
        }

        /// <summary>
        /// AchievementIds is an array of AchievementsCount pointers to UTF-8 ids. To unlock two
        /// achievements, the caller stores the addresses of two null-terminated strings in a
        /// two-element Byte* array and sets the count to 2. Those buffers must stay fixed in memory
        /// until UnlockAchievements returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct UnlockAchievementsOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public unsafe Byte** AchievementIds;
            public UInt32 AchievementsCount;
        }
    }

    /// <summary>
    /// Epic account sign-in: Login starts it asynchronously with the credentials in LoginOptions,
    /// CopyIdToken reads the signed-in account's token, and DeletePersistentAuth removes a stored
    /// refresh token.
    /// </summary>
    internal class AuthNative
    {
        internal const int CopyIdTokenApiVersion = 2;
        internal const int DeletePersistentAuthApiVersion = 1;
        internal const int LoginApiVersion = 4;
        internal const int IdTokenApiVersion = 3;

        /// <summary>
        /// On success, this writes an SDK-allocated IdToken through outIdToken. AccountId in the
        /// options is an account handle such as one from EpicAccountIdNative.FromString.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Auth_CopyIdToken", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyIdToken(void* handle, CopyIdTokenOptions* options, IdToken** outIdToken);

        [DllImport(LibraryName, EntryPoint = "EOS_Auth_DeletePersistentAuth", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void DeletePersistentAuth(void* handle, DeletePersistentAuthOptions* options, void* clientData, DeletePersistentAuthCallback completionDelegate);

        /// <summary>
        /// Credentials in LoginOptions is a pointer, so the AuthCredentials struct and every string
        /// it points to must stay at fixed addresses for the whole call.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Auth_Login", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void Login(void* authHandle, LoginOptions* options, void* clientData, LoginCallback completionDelegate);

        /// <summary>
        /// These use auto-properties instead of fields; each property is stored in a hidden backing
        /// field in declaration order, so the sequential layout is the same as two plain fields,
        /// with ApiVersion first and AccountId at offset 8 on 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct CopyIdTokenOptions
        {
            public Int32 ApiVersion { get; set; }

            public unsafe void* AccountId { get; set; }
        }

        /// <summary>
        /// JsonWebToken and AccountId point into the SDK memory belonging to the copied token and
        /// must be decoded while that copy is alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct IdToken
        {
            public Int32 ApiVersion { get; set; }

            public unsafe Byte* JsonWebToken { get; set; }

            public unsafe Byte* AccountId { get; set; }
        }

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void LoginCallback(LoginCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void DeletePersistentAuthCallback(DeletePersistentAuthCallbackInfo* data);

        /// <summary>
        /// Which of Id, Token and SystemAuthCredentialsOptions the SDK reads depends on LoginType,
        /// and ExternalType applies to external-credential logins.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct AuthCredentials
        {
            public Int32 ApiVersion;
            public unsafe Byte* Id;
            public unsafe Byte* Token;
            public Jalmetra.Egs.Sdk.Auth.LoginCredentialType LoginType;
            public unsafe void* SystemAuthCredentialsOptions;
            public Jalmetra.Egs.Sdk.ExternalCredentialType ExternalType;
        }

        /// <summary>
        /// RefreshToken is passed as a UTF-8 string pointer; the result arrives later in
        /// DeletePersistentAuthCallbackInfo along with the echoed ClientData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct DeletePersistentAuthOptions
        {
            public Int32 ApiVersion;
            public unsafe Byte* RefreshToken;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct DeletePersistentAuthCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
        }

        /// <summary>
        /// The obsolete AccountFeatureRestrictedInfo stays declared so that PinGrantInfo keeps its
        /// offset, 48 bytes in on a 64-bit process: ClientData 8, LocalUserId 16, SelectedAccountId
        /// 24, ContinuanceToken 32, the obsolete slot 40.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct LoginCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe Byte* LocalUserId;
            public readonly unsafe Byte* SelectedAccountId;
            public readonly unsafe Byte* ContinuanceToken;
            [Obsolete]
            public readonly unsafe Byte* AccountFeatureRestrictedInfo;
            public readonly unsafe Byte* PinGrantInfo;
        }

        /// <summary>
        /// Credentials points to a caller-built AuthCredentials, and ApiVersion must be
        /// AuthNative.LoginApiVersion so the SDK expects both flag fields after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct LoginOptions
        {
            public Int32 ApiVersion;
            public unsafe AuthCredentials* Credentials;
            public Jalmetra.Egs.Sdk.Auth.AuthScopeFlags ScopeFlags;
            public Jalmetra.Egs.Sdk.Auth.LoginFlags LoginFlags;
        }
    }

    /// <summary>
    /// Product user sign-in: Login exchanges an external token for a product user. When no product
    /// user exists yet, the callback's ContinuanceToken is what CreateUser takes to make one.
    /// GetLoginStatus answers synchronously, and QueryExternalAccountMappings resolves external ids
    /// asynchronously.
    /// </summary>
    internal class ConnectNative
    {
        /// <summary>
        /// These versions are separate from AuthNative's; for example, Connect LoginApiVersion is 2
        /// where Auth uses 4, and taking the constant from the wrong class sends a version that
        /// does not match the struct.
        /// </summary>
        internal const int CopyIdTokenApiVersion = 1;
        internal const int CreateUserApiVersion = 1;
        internal const int GetLoginStatusApiVersion = 1;
        internal const int LoginApiVersion = 2;
        internal const int QueryExternalAccountMappingsApiVersion = 1;

        /// <summary>
        /// Pair every successful copy with IdTokenRelease, reading ProductUserId and JsonWebToken
        /// before the release.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Connect_CopyIdToken", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyIdToken(void* handle, CopyIdTokenOptions* options, ConnectIdToken** outIdToken);

        [DllImport(LibraryName, EntryPoint = "EOS_Connect_IdToken_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void IdTokenRelease(ConnectIdToken* idToken);

        [DllImport(LibraryName, EntryPoint = "EOS_Connect_CreateUser", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void CreateUser(void* handle, CreateUserOptions* options, void* clientData, CreateUserCallback completionDelegate);

        /// <summary>
        /// Takes the local user pointer directly instead of an options struct and returns the
        /// status without a callback.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Connect_GetLoginStatus", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.Connect.LoginStatus GetLoginStatus(void* connectHandle, Byte* localUserId);

        [DllImport(LibraryName, EntryPoint = "EOS_Connect_Login", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void Login(void* connectHandle, LoginOptions* options, void* clientData, LoginCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Connect_QueryExternalAccountMappings", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryExternalAccountMappings(void* connectHandle, QueryExternalAccountMappingsOptions* options, void* clientData, QueryExternalAccountMappingsCallback completionDelegate);

        /// <summary>
        /// Same property-backed layout as the Auth version, but a ref struct, so it can only live
        /// on the stack and be passed by address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CopyIdTokenOptions
        {
            public Int32 ApiVersion { get; set; }

            public unsafe void* LocalUserId { get; set; }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct ConnectIdToken
        {
            public Int32 ApiVersion { get; set; }

            public unsafe Byte* ProductUserId { get; set; }

            public unsafe Byte* JsonWebToken { get; set; }
        }

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void CreateUserCallback(CreateUserCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void LoginCallback(LoginCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        internal unsafe delegate void QueryExternalAccountMappingsCallback(QueryExternalAccountMappingsCallbackInfo* data);

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct CreateUserCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe Byte* LocalUserId;
        }

        /// <summary>
        /// ContinuanceToken carries the value received in LoginCallbackInfo.ContinuanceToken,
        /// passed back as an opaque pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CreateUserOptions
        {
            public Int32 ApiVersion;
            public unsafe void* ContinuanceToken;
        }

        /// <summary>
        /// Token is the UTF-8 external credential, and ExternalType says which kind it is; the
        /// struct is reached only through LoginOptions.Credentials.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct ConnectCredentials
        {
            public Int32 ApiVersion;
            public unsafe Byte* Token;
            public Jalmetra.Egs.Sdk.ExternalCredentialType ExternalType;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct LoginCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe Byte* LocalUserId;
            public readonly unsafe Byte* ContinuanceToken;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct LoginOptions
        {
            public Int32 ApiVersion;
            public unsafe ConnectCredentials* Credentials;
            public unsafe void* LoginInfo;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryExternalAccountMappingsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe Byte* LocalUserId;
        }

        /// <summary>
        /// ExternalAccountIds is an array of ExternalAccountIdCount UTF-8 ids, all of the kind
        /// named by AccountIdType; looking up three ids means a three-element Byte* array and a
        /// count of 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct QueryExternalAccountMappingsOptions
        {
            public Int32 ApiVersion;
            public unsafe Byte* LocalUserId;
            public Jalmetra.Egs.Sdk.Connect.ExternalAccountType AccountIdType;
            public unsafe Byte** ExternalAccountIds;
            public UInt32 ExternalAccountIdCount;
        }
    }

    /// <summary>
    /// Binds the same EOS_ProductUserId_ToString entry point as ProductUserIdNative.ToString, with
    /// a 1024-byte buffer constant instead of 32.
    /// </summary>
    internal class ProductUserIdToStringNative
    {
        internal const int StringBufferLength = 1024;

        /// <summary>
        /// inOutBufferLength holds the buffer capacity on entry and the length reported by the SDK
        /// on return; the bytes written are UTF-8.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_ProductUserId_ToString", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode ProductUserIdToString(void* productUserId, Byte* outBuffer, Int32* inOutBufferLength);
    }

    /// <summary>
    /// Store and ownership calls: QueryOffers caches a user's offers, GetOfferCount and
    /// CopyOfferByIndex read them, and GetOfferItemCount and CopyOfferItemByIndex read the items of
    /// one offer. The two ownership queries deliver their results through their callbacks.
    /// </summary>
    internal class EcomNative
    {
        internal const int CopyOfferByIndexApiVersion = 3;
        internal const int CopyOfferItemByIndexApiVersion = 1;
        internal const int GetOfferCountApiVersion = 1;
        internal const int GetOfferItemCountApiVersion = 1;
        internal const int QueryOffersApiVersion = 1;
        internal const int QueryOwnershipBySandboxIdsApiVersion = 1;
        internal const int QueryOwnershipTokenApiVersion = 2;

        /// <summary>
        /// Frees an offer from CopyOfferByIndex, just as CatalogItemRelease frees an item from
        /// CopyOfferItemByIndex; each copy is released once.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_CatalogOffer_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void CatalogOfferRelease(CatalogOffer* catalogOffer);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_CatalogItem_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void CatalogItemRelease(CatalogItem* catalogItem);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_CopyOfferByIndex", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyOfferByIndex(void* ecomHandle, CopyOfferByIndexOptions* options, CatalogOffer** outOffer);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_CopyOfferItemByIndex", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyOfferItemByIndex(void* ecomHandle, CopyOfferItemByIndexOptions* options, CatalogItem** outItem);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_GetOfferCount", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern UInt32 GetOfferCount(void* ecomHandle, GetOfferCountOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_GetOfferItemCount", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern UInt32 GetOfferItemCount(void* ecomHandle, GetOfferItemCountOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_QueryOffers", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryOffers(void* ecomHandle, QueryOffersOptions* options, void* clientData, QueryOffersCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_QueryOwnershipBySandboxIds", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryOwnershipBySandboxIds(void* ecomHandle, QueryOwnershipBySandboxIdsOptions* options, void* clientData, QueryOwnershipBySandboxIdsCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Ecom_QueryOwnershipToken", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryOwnershipToken(void* ecomHandle, QueryOwnershipTokenOptions* options, void* clientData, QueryOwnershipTokenCallback completionDelegate);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void QueryOffersCallback(QueryOffersCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void QueryOwnershipBySandboxIdsCallback(QueryOwnershipBySandboxIdsCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void QueryOwnershipTokenCallback(QueryOwnershipTokenCallbackInfo* data);

        /// <summary>
        /// ServerIndex follows ApiVersion directly, so the two Int32s fill the first eight bytes
        /// and CatalogNamespace starts at offset 8 on 64-bit. The obsolete fields stay declared
        /// because every later field, such as CurrentPrice64, is located by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct CatalogOffer
        {
            public readonly Int32 ApiVersion;
            public readonly Int32 ServerIndex;
            public readonly unsafe Byte* CatalogNamespace;
            public readonly unsafe Byte* Id;
            public readonly unsafe Byte* TitleText;
            public readonly unsafe Byte* DescriptionText;
            public readonly unsafe Byte* LongDescriptionText;
            [Obsolete]
            public readonly unsafe Byte* TechnicalDetailsText;
            public readonly unsafe Byte* CurrencyCode;
            public readonly Jalmetra.Egs.Sdk.ResultCode PriceResult;
            [Obsolete]
            public readonly UInt32 OriginalPrice;
            [Obsolete]
            public readonly UInt32 CurrentPrice;
            /// <summary>
            /// A single byte, after which sequential layout pads so that the Int64
            /// ExpirationTimestamp starts on an 8-byte boundary.
            /// </summary>
            public readonly Byte DiscountPercentage;
            public readonly Int64 ExpirationTimestamp;
            [Obsolete]
            public readonly UInt32 PurchasedCount;
            public readonly Int32 PurchaseLimit;
            /// <summary>
            /// A 32-bit boolean where nonzero means true, kept as Int32 so the 64-bit prices after
            /// it stay at their native offsets.
            /// </summary>
            public readonly Int32 AvailableForPurchase;
            /// <summary>
            /// The 64-bit prices are integers in the smallest currency unit; DecimalPoint says where
            /// the decimal point goes. For example CurrentPrice64 1999 with DecimalPoint 2 displays
            /// as 19.99.
            /// </summary>
            public readonly UInt64 OriginalPrice64;
            public readonly UInt64 CurrentPrice64;
            public readonly UInt32 DecimalPoint;
            public readonly Int64 ReleaseDateTimestamp;
            public readonly Int64 EffectiveDateTimestamp;
        }

        /// <summary>
        /// An item inside an offer, read from SDK memory obtained through CopyOfferItemByIndex and
        /// freed with CatalogItemRelease.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct CatalogItem
        {
            public readonly Int32 ApiVersion;
            public readonly unsafe Byte* CatalogNamespace;
            public readonly unsafe Byte* Id;
            public readonly unsafe Byte* EntitlementName;
            public readonly unsafe Byte* TitleText;
            public readonly unsafe Byte* DescriptionText;
            public readonly unsafe Byte* LongDescriptionText;
            public readonly unsafe Byte* TechnicalDetailsText;
            public readonly unsafe Byte* DeveloperText;
            public readonly Jalmetra.Egs.Sdk.Ecom.EcomItemType ItemType;
            public readonly Int64 EntitlementEndTimestamp;
        }

        /// <summary>
        /// OfferIndex runs from 0 to GetOfferCount minus 1 for the same LocalUserId, which is only
        /// populated once QueryOffers has completed for that user.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CopyOfferByIndexOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public UInt32 OfferIndex;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct CopyOfferItemByIndexOptions
        {
            public Int32 ApiVersion;
            /// <summary>
            /// OfferId identifies one of the offers cached for LocalUserId; the item index runs
            /// from 0 to the count returned by GetOfferItemCount minus 1.
            /// </summary>
            public unsafe void* LocalUserId;
            public unsafe Byte* OfferId;
            public UInt32 ItemIndex;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct GetOfferCountOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
        }

        /// <summary>
        /// OfferId is the UTF-8 Id text of a cached offer, as read from CatalogOffer.Id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct GetOfferItemCountOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public unsafe Byte* OfferId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryOffersCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* LocalUserId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct QueryOffersOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public unsafe Byte* OverrideCatalogNamespace;
        }

        /// <summary>
        /// Ownership points to OwnershipCount consecutive SandboxOwnershipList entries, and like
        /// every callback-info pointer it is valid only during the callback, so the results must be
        /// copied out there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryOwnershipBySandboxIdsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* LocalUserId;
            public readonly unsafe SandboxOwnershipList* Ownership;
            public readonly UInt32 OwnershipCount;
        }

        /// <summary>
        /// The first field, ApiVersion20, is by position the struct's version slot and takes
        /// QueryOwnershipBySandboxIdsApiVersion. SandboxIds is an array of SandboxIdCount UTF-8 id
        /// pointers.
        /// </summary>
        internal ref struct QueryOwnershipBySandboxIdsOptions
        {
            public Int32 ApiVersion20;
            public unsafe void* LocalUserId;
            public unsafe Byte** SandboxIds;
            public UInt32 SandboxIdCount;
        }

        /// <summary>
        /// ApiVersion21 is likewise the version slot. CatalogItemIds holds CatalogItemIdCount item
        /// id strings, and the OwnershipToken in the callback is a string that lives only for that
        /// callback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct QueryOwnershipTokenOptions
        {
            public Int32 ApiVersion21;
            public unsafe void* LocalUserId;
            public unsafe Byte** CatalogItemIds;
            public UInt32 CatalogItemIdCount;
            public unsafe Byte* Namespace;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct QueryOwnershipTokenCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* LocalUserId;
            public readonly unsafe Byte* OwnershipToken;
        }

        internal readonly ref struct SandboxOwnershipList
        {
            public readonly unsafe Byte* Ownership;
            public readonly unsafe Byte** SandboxIds;
            public readonly UInt32 SandboxIdCount;
        }
    }

    /// <summary>
    /// Converts between text and account handles: FromString turns a UTF-8 id into a handle,
    /// IsValid reports a 32-bit boolean, and ToString writes the text back into a caller buffer
    /// sized by StringBufferLength.
    /// </summary>
    internal class EpicAccountIdNative
    {
        internal const int StringBufferLength = 32;

        [DllImport(LibraryName, EntryPoint = "EOS_EpicAccountId_FromString", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* FromString(Byte* accountIdString);

        /// <summary>
        /// Returns 0 for false and nonzero for true, so callers compare the result with 0 rather
        /// than with 1.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "EOS_EpicAccountId_IsValid", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Int32 IsValid(void* accountId);

        [DllImport(LibraryName, EntryPoint = "EOS_EpicAccountId_ToString", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode ToString(void* accountId, Byte* outBuffer, Int32* inOutBufferLength);
    }

    /// <summary>
    /// Initialize has to succeed before PlatformNative.Create can be used, and Shutdown ends use of
    /// the SDK.
    /// </summary>
    internal class SdkLifecycleNative
    {
        internal const int InitializeApiVersion = 4;

        [DllImport(LibraryName, EntryPoint = "EOS_Initialize", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode Initialize(InitializeOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Shutdown", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static extern Jalmetra.Egs.Sdk.ResultCode Shutdown();

        /// <summary>
        /// Null memory function pointers leave allocation to the SDK's own allocator. ApiVersion
        /// must be InitializeApiVersion 4 for this nine-field layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct InitializeOptions
        {
            public Int32 ApiVersion;
            public unsafe void* AllocateMemoryFunction;
            public unsafe void* ReallocateMemoryFunction;
            public unsafe void* ReleaseMemoryFunction;
            public unsafe void* ProductName;
            public unsafe void* ProductVersion;
            public unsafe void* Reserved;
            public unsafe void* SystemInitializeOptions;
            public unsafe void* OverrideThreadAffinity;
        }
    }

    /// <summary>
    /// Writes a new container handle through its out parameter and returns a ResultCode; the handle
    /// is only meaningful when that result is success.
    /// </summary>
    internal class IntegratedPlatformNative
    {
        internal const int CreateIntegratedPlatformOptionsContainerApiVersion = 1;

        [DllImport(LibraryName, EntryPoint = "EOS_IntegratedPlatform_CreateIntegratedPlatformOptionsContainer", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CreateIntegratedPlatformOptionsContainer(IntegratedPlatformOptions* options, void** outIntegratedPlatformOptionsContainer);

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct IntegratedPlatformOptions
        {
            public Int32 ApiVersion;
        }
    }

    /// <summary>
    /// SetCallback hands the SDK a function pointer made from the delegate, which the SDK keeps
    /// calling after SetCallback returns. The delegate must stay referenced from managed code for
    /// as long as logging can happen.
    /// </summary>
    internal class LoggingNative
    {
        [DllImport(LibraryName, EntryPoint = "EOS_Logging_SetLogLevel", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static extern Jalmetra.Egs.Sdk.ResultCode SetLogLevel(Jalmetra.Egs.Sdk.Logging.EgsLogCategory logCategory, Jalmetra.Egs.Sdk.Logging.EgsLogLevel logLevel);

        [DllImport(LibraryName, EntryPoint = "EOS_Logging_SetCallback", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static extern Jalmetra.Egs.Sdk.ResultCode SetCallback(LogCallback callback);

        /// <summary>
        /// Category and Message are UTF-8 strings valid only during the log callback, and Level is
        /// the level the message was logged at.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal readonly ref struct EgsLogMessage
        {
            public readonly unsafe Byte* Category;
            public readonly unsafe Byte* Message;
            public readonly Jalmetra.Egs.Sdk.Logging.EgsLogLevel Level;
        }

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void LogCallback(EgsLogMessage* log);
    }

    /// <summary>
    /// Create returns the platform handle, or null on failure. Each Get...Interface call derives
    /// from it the handle passed to the matching Native class. Tick must be called regularly, since
    /// the SDK runs queued work and raises asynchronous callbacks from inside it.
    /// </summary>
    internal class PlatformNative
    {
        internal const int CreateApiVersion = 14;

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_Create", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* Create(PlatformOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_GetAchievementsInterface", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* GetAchievementsInterface(void* platformHandle);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_GetAuthInterface", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* GetAuthInterface(void* platformHandle);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_GetConnectInterface", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* GetConnectInterface(void* platformHandle);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_GetEcomInterface", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* GetEcomInterface(void* platformHandle);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_GetStatsInterface", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* GetStatsInterface(void* platformHandle);

        [DllImport(LibraryName, EntryPoint = "EOS_Platform_Tick", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void Tick(void* platformHandle);

        /// <summary>
        /// Embedded by value in PlatformOptions, so its two pointers occupy PlatformOptions' own
        /// bytes rather than a separate allocation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct ClientCredentials
        {
            public unsafe Byte* ClientId;
            public unsafe Byte* ClientSecret;
        }

        /// <summary>
        /// ApiVersion must be CreateApiVersion 14 for this field list. On 64-bit, ClientCredentials
        /// covers offsets 32 to 47, IsServer is a 32-bit boolean at 48, and padding puts
        /// EncryptionKey at 56.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct PlatformOptions
        {
            public Int32 ApiVersion;
            public unsafe void* Reserved;
            public unsafe Byte* ProductId;
            public unsafe Byte* SandboxId;
            public ClientCredentials ClientCredentials;
            public Int32 IsServer;
            public unsafe void* EncryptionKey;
            public unsafe void* OverrideCountryCode;
            public unsafe void* OverrideLocaleCode;
            public unsafe Byte* DeploymentId;
            public Jalmetra.Egs.Sdk.Platform.EgsPlatformFlags PlatformFlags;
            public unsafe Byte* CacheDirectory;
            public UInt32 TickBudgetInMilliseconds;
            public unsafe void* ReservedHandleA;
            public unsafe void* ReservedHandleB;
            public unsafe void* ReservedHandleC;
            public unsafe void* ReservedHandleD;
        }
    }

    /// <summary>
    /// Same text-and-handle conversions as EpicAccountIdNative, for product user handles;
    /// StringBufferLength sizes the ToString buffer.
    /// </summary>
    internal class ProductUserIdNative
    {
        internal const int StringBufferLength = 32;

        [DllImport(LibraryName, EntryPoint = "EOS_ProductUserId_FromString", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void* FromString(Byte* productUserIdString);

        [DllImport(LibraryName, EntryPoint = "EOS_ProductUserId_IsValid", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Int32 IsValid(void* productUserId);

        [DllImport(LibraryName, EntryPoint = "EOS_ProductUserId_ToString", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode ToString(void* productUserId, Byte* outBuffer, Int32* inOutBufferLength);
    }

    /// <summary>
    /// IngestStat sends stat increments for a target user, and QueryStats loads a user's stats into
    /// the SDK cache. GetStatsCount and CopyStatByIndex read that cache, and each copy is freed
    /// through StatRelease.
    /// </summary>
    internal class StatsNative
    {
        internal const int CopyStatByIndexApiVersion = 1;
        internal const int GetStatsCountApiVersion = 1;
        internal const int IngestStatApiVersion = 3;
        internal const int QueryStatsApiVersion = 1;
        internal const int StatApiVersion = 3;

        [DllImport(LibraryName, EntryPoint = "EOS_Stats_CopyStatByIndex", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode CopyStatByIndex(void* statsHandle, CopyStatByIndexOptions* options, Stat** outStat);

        [DllImport(LibraryName, EntryPoint = "EOS_Stats_GetStatsCount", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern UInt32 GetStatsCount(void* statsHandle, GetStatsCountOptions* options);

        [DllImport(LibraryName, EntryPoint = "EOS_Stats_IngestStat", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern Jalmetra.Egs.Sdk.ResultCode IngestStat(void* statsHandle, IngestStatOptions* options, void* clientData, IngestStatCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Stats_QueryStats", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void QueryStats(void* statsHandle, QueryStatsOptions* options, void* clientData, QueryStatsCallback completionDelegate);

        [DllImport(LibraryName, EntryPoint = "EOS_Stats_Stat_Release", ExactSpelling = true, CallingConvention = CallingConventionToUse)]
        internal static unsafe extern void StatRelease(Stat* stat);

        /// <summary>
        /// One increment: IngestAmount applies to the stat named StatName. IngestStatOptions.Stats
        /// points to StatsCount of these laid out back to back.
        /// </summary>
        internal ref struct IngestData
        {
            public Int32 ApiVersion;
            public unsafe Byte* StatName;
            public Int32 IngestAmount;
        }

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void IngestStatCallback(IngestStatCallbackInfo* data);

        [UnmanagedFunctionPointer(CallingConventionToUse)]
        public unsafe delegate void QueryStatsCallback(QueryStatsCallbackInfo* data);

        /// <summary>
        /// StatIndex runs from 0 to the GetStatsCount result minus 1 for the same user, after
        /// QueryStats has completed.
        /// </summary>
        internal ref struct CopyStatByIndexOptions
        {
            public Int32 ApiVersion;
            public unsafe void* TargetUserId;
            public UInt32 StatIndex;
        }

        internal ref struct GetStatsCountOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
        }

        internal readonly ref struct IngestStatCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* LocalUserId;
            public readonly unsafe void* TargetUserId;
        }

        /// <summary>
        /// Ingesting three stats at once means a contiguous array of three IngestData values, each
        /// with its ApiVersion set, with Stats pointing at the first and StatsCount set to 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal ref struct IngestStatOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public unsafe IngestData* Stats;
            public UInt32 StatsCount;
            public unsafe void* TargetUserId;
        }

        internal readonly ref struct QueryStatsCallbackInfo
        {
            public readonly Jalmetra.Egs.Sdk.ResultCode ResultCode;
            public readonly unsafe void* ClientData;
            public readonly unsafe void* LocalUserId;
            public readonly unsafe void* TargetUserId;
        }

        /// <summary>
        /// StatNames is an array of StatNameCount UTF-8 names, and StartTime and EndTime are 64-bit
        /// time values passed to the SDK as given.
        /// </summary>
        internal ref struct QueryStatsOptions
        {
            public Int32 ApiVersion;
            public unsafe void* LocalUserId;
            public Int64 StartTime;
            public Int64 EndTime;
            public unsafe Byte** StatNames;
            public UInt32 StatNameCount;
            public unsafe void* TargetUserId;
        }

        /// <summary>
        /// A cached stat copied by CopyStatByIndex; on 64-bit the offsets are Name 8, StartTime 16,
        /// EndTime 24 and Value 32, with the Int64 fields kept 8-byte aligned.
        /// </summary>
        internal readonly ref struct Stat
        {
            public readonly Int32 ApiVersion;
            public readonly unsafe Byte* Name;
            public readonly Int64 StartTime;
            public readonly Int64 EndTime;
            public readonly Int32 Value;
        }
    }
}
