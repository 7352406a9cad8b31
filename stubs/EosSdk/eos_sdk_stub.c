/*
 * A stand-in for the store SDK native library (EOSSDK-Shipping), built with gcc into
 * libEOSSDK-Shipping.so. It exports only the entry points the launcher's P/Invoke declarations
 * (src/EosShim.Native.cs) call, with the struct layouts those declarations imply (x64, natural
 * alignment). It keeps everything in this process and talks to no server:
 * - asynchronous calls copy their inputs, queue the completion, and EOS_Platform_Tick delivers it;
 * - a Connect login of an unknown external account answers InvalidUser with a continuance token,
 *   EOS_Connect_CreateUser makes the product user;
 * - ownership queries answer "not owned", offers come from the small table below, and nothing is
 *   ever granted (there is no purchase entry point).
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t EOS_EResult;
enum {
	R_Success = 0, R_InvalidParameters = 2, R_InvalidUser = 3, R_AlreadyConfigured = 15,
	R_NotConfigured = 14, R_NotFound = 18, R_LimitExceeded = 22,
	R_EcomCatalogOfferPriceInvalid = 4003
};
enum { LOG_OFF = 0, LOG_WARNING = 300, LOG_INFO = 400 };
enum { ID_PRODUCT_USER = 1, ID_EPIC_ACCOUNT = 2, ID_CONTINUANCE = 3 };

/* ---- structs as the C# declarations lay them out ---- */
typedef struct { int32_t ApiVersion; void *Alloc, *Realloc, *Release; const char *ProductName, *ProductVersion;
	void *Reserved, *SystemInitializeOptions, *OverrideThreadAffinity; } InitializeOptions;
typedef struct { const char *Category; const char *Message; int32_t Level; } LogMessage;
typedef void (*LogFunc)(const LogMessage *);
typedef struct { int32_t ApiVersion; void *Reserved; const char *ProductId, *SandboxId, *ClientId, *ClientSecret;
	int32_t bIsServer; const char *EncryptionKey, *OverrideCountryCode, *OverrideLocaleCode;
	const char *DeploymentId; /* @80: the wrapper writes the deployment id here */
	uint64_t Flags; const char *CacheDirectory; uint32_t TickBudgetInMilliseconds;
	void *RtcOptions, *IntegratedPlatformOptions, *SystemSpecificOptions; double *TaskNetworkTimeoutSeconds; } PlatformOptions;
_Static_assert(offsetof(PlatformOptions, DeploymentId) == 80 && offsetof(PlatformOptions, Flags) == 88
	&& sizeof(PlatformOptions) == 144, "platform options layout");

typedef struct { EOS_EResult ResultCode; void *ClientData; } CallbackHead;

/* Auth */
typedef struct { int32_t ApiVersion; const char *Id, *Token; int32_t Type; void *SystemAuthCredentialsOptions;
	int32_t ExternalType; } AuthCredentials;
typedef struct { int32_t ApiVersion; const AuthCredentials *Credentials; int32_t ScopeFlags; uint64_t LoginFlags; } AuthLoginOptions;
typedef struct { CallbackHead h; void *LocalUserId, *SelectedAccountId, *ContinuanceToken, *Restricted, *PinGrantInfo; } AuthLoginCallbackInfo;
typedef struct { int32_t ApiVersion; void *AccountId; } AuthCopyIdTokenOptions;
typedef struct { int32_t ApiVersion; const char *JsonWebToken; const char *AccountId; } AuthIdToken;
_Static_assert(offsetof(AuthLoginOptions, LoginFlags) == 24, "auth login options layout");
/* Connect */
typedef struct { int32_t ApiVersion; const char *Token; int32_t Type; } ConnectCredentials;
typedef struct { int32_t ApiVersion; const ConnectCredentials *Credentials; const void *UserLoginInfo; } ConnectLoginOptions;
typedef struct { CallbackHead h; void *LocalUserId; void *ContinuanceToken; } ConnectLoginCallbackInfo;
typedef struct { int32_t ApiVersion; void *ContinuanceToken; } CreateUserOptions;
typedef struct { CallbackHead h; void *LocalUserId; } UserCallbackInfo;
typedef struct { int32_t ApiVersion; void *LocalUserId; int32_t AccountIdType; const char **ExternalAccountIds;
	uint32_t ExternalAccountIdCount; } QueryMappingsOptions;
typedef struct { int32_t ApiVersion; void *LocalUserId; } UserOptions;
typedef struct { int32_t ApiVersion; void *ProductUserId; const char *JsonWebToken; } ConnectIdToken;
/* Ecom */
typedef struct { int32_t ApiVersion; void *LocalUserId; const char *OverrideCatalogNamespace; } QueryOffersOptions;
typedef struct { int32_t ApiVersion; void *LocalUserId; uint32_t OfferIndex; } CopyOfferByIndexOptions;
typedef struct { int32_t ApiVersion; int32_t ServerIndex; const char *CatalogNamespace, *Id, *TitleText, *DescriptionText,
	*LongDescriptionText, *TechnicalDetailsText, *CurrencyCode; EOS_EResult PriceResult; uint32_t OriginalPrice, CurrentPrice;
	uint8_t DiscountPercentage; int64_t ExpirationTimestamp; uint32_t PurchasedCount; int32_t PurchaseLimit;
	int32_t bAvailableForPurchase; uint64_t OriginalPrice64, CurrentPrice64; uint32_t DecimalPoint;
	int64_t ReleaseDateTimestamp, EffectiveDateTimestamp; } CatalogOffer;
_Static_assert(offsetof(CatalogOffer, PriceResult) == 64 && offsetof(CatalogOffer, DiscountPercentage) == 76
	&& offsetof(CatalogOffer, PurchaseLimit) == 92 && offsetof(CatalogOffer, OriginalPrice64) == 104
	&& offsetof(CatalogOffer, DecimalPoint) == 120 && sizeof(CatalogOffer) == 144, "catalog offer layout");
typedef struct { int32_t ApiVersion; void *LocalUserId; const char *OfferId; } OfferItemCountOptions;
typedef struct { int32_t ApiVersion; void *LocalUserId; const char *OfferId; uint32_t ItemIndex; } CopyOfferItemOptions;
typedef struct { int32_t ApiVersion; const char *CatalogNamespace, *Id, *EntitlementName, *TitleText, *DescriptionText,
	*LongDescriptionText, *TechnicalDetailsText, *DeveloperText; int32_t ItemType; int64_t EntitlementEndTimestamp; } CatalogItem;
_Static_assert(offsetof(CatalogItem, ItemType) == 72 && sizeof(CatalogItem) == 88, "catalog item layout");
typedef struct { int32_t ApiVersion; void *LocalUserId; const char **SandboxIds; uint32_t SandboxIdsCount; } OwnershipBySandboxOptions;
typedef struct { const char *SandboxId; const char **OwnedCatalogItemIds; uint32_t OwnedCatalogItemIdsCount; } SandboxOwnership;
typedef struct { CallbackHead h; void *LocalUserId; const SandboxOwnership *Ownerships; uint32_t Count; } OwnershipBySandboxCallbackInfo;
typedef struct { int32_t ApiVersion; void *LocalUserId; const char **CatalogItemIds; uint32_t CatalogItemIdCount;
	const char *CatalogNamespace; } OwnershipTokenOptions;
typedef struct { CallbackHead h; void *LocalUserId; const char *OwnershipToken; } OwnershipTokenCallbackInfo;
/* Stats */
typedef struct { int32_t ApiVersion; const char *StatName; int32_t IngestAmount; } IngestData;
typedef struct { int32_t ApiVersion; void *LocalUserId; const IngestData *Stats; uint32_t StatsCount; void *TargetUserId; } IngestStatOptions;
typedef struct { CallbackHead h; void *LocalUserId, *TargetUserId; } StatsCallbackInfo;
typedef struct { int32_t ApiVersion; void *LocalUserId; int64_t StartTime, EndTime; const char **StatNames;
	uint32_t StatNamesCount; void *TargetUserId; } QueryStatsOptions;
typedef struct { int32_t ApiVersion; void *TargetUserId; uint32_t StatIndex; } CopyStatOptions;
typedef struct { int32_t ApiVersion; const char *Name; int64_t StartTime, EndTime; int32_t Value; } Stat;
_Static_assert(sizeof(QueryStatsOptions) == 56 && sizeof(Stat) == 40, "stats layout");

/* ---- state ---- */
typedef void (*Callback)(const void *);
typedef struct Block { struct Block *next; } Block;
typedef struct Pending { struct Pending *next; Callback cb; void *info; Block *owned; } Pending;
typedef struct Id { struct Id *next; int kind; char text[]; } Id;
typedef struct Link { struct Link *next; Id *id; } Link;
typedef struct StatTotal { struct StatTotal *next; Id *user; char *name; int32_t value; } StatTotal;
typedef struct Snapshot { struct Snapshot *next; Id *user; uint32_t count; Stat *stats; } Snapshot;
typedef struct Platform Platform;
typedef struct { Platform *owner; } Iface;
struct Platform {
	Platform *next; Iface achievements, auth, connect, ecom, stats;
	char *sandboxId; Pending *queue, **queueTail;
	Link *authUsers, *connectUsers, *offerUsers; Snapshot *snapshots;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static LogFunc logFunc;
static int32_t logLevels[32];
static Platform *platforms;
static Id *ids;              /* interned ids; never freed, so a stale handle stays harmless */
static Link *mappings;       /* continuance tokens (external accounts) that have a product user */
static StatTotal *totals;

static void *xcalloc(size_t n) { void *p = calloc(1, n ? n : 1); if (!p) abort(); return p; }
static char *xstrdup(const char *s) { return strcpy(xcalloc(strlen(s) + 1), s); }

static Id *intern(int kind, const char *text)
{
	if (!text || !*text) return NULL;
	for (Id *i = ids; i; i = i->next)
		if (i->kind == kind && !strcmp(i->text, text)) return i;
	Id *i = xcalloc(sizeof(Id) + strlen(text) + 1);
	i->kind = kind; strcpy(i->text, text); i->next = ids; ids = i;
	return i;
}

static Id *find_id(const void *handle, int kind)
{
	for (Id *i = ids; i; i = i->next)
		if ((const void *)i == handle && i->kind == kind) return i;
	return NULL;
}

static int has(Link *l, Id *id) { for (; l; l = l->next) if (l->id == id) return 1; return 0; }
static void add(Link **l, Id *id) { if (!has(*l, id)) { Link *n = xcalloc(sizeof(Link)); n->id = id; n->next = *l; *l = n; } }
static void free_links(Link *l) { while (l) { Link *n = l->next; free(l); l = n; } }

/* Finds the platform that owns an interface handle (offset of the Iface inside Platform). */
static Platform *owner(const void *handle, size_t offset)
{
	for (Platform *p = platforms; p; p = p->next)
		if ((const char *)p + offset == (const char *)handle) return p;
	return NULL;
}
#define OWNER(h, field) owner(h, offsetof(Platform, field))

/* 64-bit FNV-1a, used to derive stable ids from text. */
static uint64_t fnv(const char *a, const char *b)
{
	uint64_t h = 1469598103934665603ULL;
	for (const char *s = a; *s; s++) { h ^= (unsigned char)*s; h *= 1099511628211ULL; }
	h ^= 0xff; h *= 1099511628211ULL;
	for (const char *s = b; *s; s++) { h ^= (unsigned char)*s; h *= 1099511628211ULL; }
	return h;
}

static Id *derive(int kind, const char *salt, const char *text)
{
	char buf[33];
	snprintf(buf, sizeof buf, "%016llx%016llx", (unsigned long long)fnv(salt, text),
		(unsigned long long)fnv(text, salt));
	return intern(kind, buf);
}

static void emit_log(int32_t category, int32_t level, const char *message)
{
	LogFunc f = logFunc;
	if (f && level != LOG_OFF && level <= logLevels[category]) {
		LogMessage m = { "LogEOS", message, level };
		f(&m);
	}
}

/* ---- queued completions ---- */
static Pending *pending_new(size_t infoSize, void *clientData, void *cb)
{
	Pending *p = xcalloc(sizeof(Pending));
	p->cb = (Callback)cb; p->info = xcalloc(infoSize);
	((CallbackHead *)p->info)->ClientData = clientData;
	return p;
}

static void *pending_alloc(Pending *p, size_t n)
{
	Block *b = xcalloc(sizeof(Block) + n);
	b->next = p->owned; p->owned = b;
	return b + 1;
}

static const char *pending_str(Pending *p, const char *s) { return s ? strcpy(pending_alloc(p, strlen(s) + 1), s) : NULL; }

static void enqueue(Platform *pl, Pending *p, EOS_EResult code)
{
	((CallbackHead *)p->info)->ResultCode = code;
	*pl->queueTail = p; pl->queueTail = &p->next;
}

static void pending_free(Pending *p)
{
	while (p->owned) { Block *n = p->owned->next; free(p->owned); p->owned = n; }
	free(p->info); free(p);
}

static void platform_free(Platform *p)
{
	while (p->queue) { Pending *n = p->queue->next; pending_free(p->queue); p->queue = n; }
	for (Snapshot *s = p->snapshots, *n; s; s = n) { n = s->next; free(s->stats); free(s); }
	free_links(p->authUsers); free_links(p->connectUsers); free_links(p->offerUsers);
	free(p->sandboxId); free(p);
}

/* ---- lifecycle, logging, platform ---- */
EXPORT EOS_EResult EOS_Initialize(const InitializeOptions *o)
{
	if (!o || o->ApiVersion < 1 || !o->ProductName || !o->ProductVersion) return R_InvalidParameters;
	pthread_mutex_lock(&lock);
	EOS_EResult r = initialized ? R_AlreadyConfigured : R_Success;
	if (!initialized) {
		initialized = 1;
		for (int i = 0; i < 32; i++) logLevels[i] = LOG_WARNING;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT EOS_EResult EOS_Shutdown(void)
{
	pthread_mutex_lock(&lock);
	if (!initialized) { pthread_mutex_unlock(&lock); return R_NotConfigured; }
	Platform *ps = platforms;
	platforms = NULL; initialized = 0;
	free_links(mappings); mappings = NULL;
	while (totals) { StatTotal *n = totals->next; free(totals->name); free(totals); totals = n; }
	pthread_mutex_unlock(&lock);
	while (ps) { Platform *n = ps->next; platform_free(ps); ps = n; }
	emit_log(0, LOG_INFO, "SDK shut down");
	logFunc = NULL;
	return R_Success;
}

EXPORT EOS_EResult EOS_Logging_SetLogLevel(int32_t category, int32_t level)
{
	if (category == 0x7fffffff) { for (int i = 0; i < 32; i++) logLevels[i] = level; return R_Success; }
	if (category < 0 || category >= 32) return R_InvalidParameters;
	logLevels[category] = level;
	return R_Success;
}

EXPORT EOS_EResult EOS_Logging_SetCallback(LogFunc f) { logFunc = f; return R_Success; }

EXPORT void *EOS_Platform_Create(const PlatformOptions *o)
{
	if (!o || o->ApiVersion != 14 || !o->ProductId || !o->SandboxId || !o->DeploymentId) return NULL;
	pthread_mutex_lock(&lock);
	Platform *p = NULL;
	if (initialized) {
		p = xcalloc(sizeof(Platform));
		p->achievements.owner = p->auth.owner = p->connect.owner = p->ecom.owner = p->stats.owner = p;
		p->sandboxId = xstrdup(o->SandboxId);
		p->queueTail = &p->queue;
		p->next = platforms; platforms = p;
	}
	pthread_mutex_unlock(&lock);
	if (p) {
		char msg[256];
		snprintf(msg, sizeof msg, "Platform created for product %s", o->ProductId);
		emit_log(0, LOG_INFO, msg);
	}
	return p;
}

EXPORT void *EOS_Platform_GetAchievementsInterface(Platform *p) { return p ? &p->achievements : NULL; }
EXPORT void *EOS_Platform_GetAuthInterface(Platform *p) { return p ? &p->auth : NULL; }
EXPORT void *EOS_Platform_GetConnectInterface(Platform *p) { return p ? &p->connect : NULL; }
EXPORT void *EOS_Platform_GetEcomInterface(Platform *p) { return p ? &p->ecom : NULL; }
EXPORT void *EOS_Platform_GetStatsInterface(Platform *p) { return p ? &p->stats : NULL; }

/* Delivers the platform's queued completions; callbacks run without the lock, as they call back in. */
EXPORT void EOS_Platform_Tick(void *handle)
{
	pthread_mutex_lock(&lock);
	Pending *q = NULL;
	for (Platform *p = platforms; p; p = p->next)
		if (p == handle) { q = p->queue; p->queue = NULL; p->queueTail = &p->queue; }
	pthread_mutex_unlock(&lock);
	while (q) {
		Pending *n = q->next;
		q->cb(q->info);
		pending_free(q);
		q = n;
	}
}

/* ---- ids ---- */
static EOS_EResult id_to_string(const void *handle, int kind, char *out, int32_t *len)
{
	pthread_mutex_lock(&lock);
	Id *id = find_id(handle, kind);
	EOS_EResult r = R_Success;
	if (!id || !len) r = R_InvalidParameters;
	else {
		int32_t need = (int32_t)strlen(id->text) + 1;
		if (!out || *len < need) r = R_LimitExceeded;
		else memcpy(out, id->text, need);
		*len = need;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

static void *id_from_string(int kind, const char *text)
{
	pthread_mutex_lock(&lock);
	void *id = intern(kind, text);
	pthread_mutex_unlock(&lock);
	return id;
}

EXPORT void *EOS_ProductUserId_FromString(const char *s) { return id_from_string(ID_PRODUCT_USER, s); }
EXPORT void *EOS_EpicAccountId_FromString(const char *s) { return id_from_string(ID_EPIC_ACCOUNT, s); }
EXPORT EOS_EResult EOS_ProductUserId_ToString(void *id, char *out, int32_t *len) { return id_to_string(id, ID_PRODUCT_USER, out, len); }
EXPORT EOS_EResult EOS_EpicAccountId_ToString(void *id, char *out, int32_t *len) { return id_to_string(id, ID_EPIC_ACCOUNT, out, len); }

/* ---- tokens: unsigned JWT-like text "header.payload." ---- */
static char *b64url(const char *in)
{
	static const char a[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
	size_t n = strlen(in), o = 0;
	char *out = xcalloc(n * 4 / 3 + 4);
	for (size_t i = 0; i < n; i += 3) {
		uint32_t v = (uint8_t)in[i] << 16 | (i + 1 < n ? (uint8_t)in[i + 1] << 8 : 0) | (i + 2 < n ? (uint8_t)in[i + 2] : 0);
		out[o++] = a[v >> 18 & 63]; out[o++] = a[v >> 12 & 63];
		if (i + 1 < n) out[o++] = a[v >> 6 & 63];
		if (i + 2 < n) out[o++] = a[v & 63];
	}
	return out;
}

static char *make_token(const char *payload)
{
	char *h = b64url("{\"alg\":\"none\",\"typ\":\"JWT\"}"), *p = b64url(payload);
	char *t = xcalloc(strlen(h) + strlen(p) + 3);
	sprintf(t, "%s.%s.", h, p);
	free(h); free(p);
	return t;
}

/* ---- Auth ---- */
EXPORT void EOS_Auth_Login(void *h, const AuthLoginOptions *o, void *cd, void (*cb)(const AuthLoginCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, auth);
	if (pl) {
		Pending *p = pending_new(sizeof(AuthLoginCallbackInfo), cd, cb);
		AuthLoginCallbackInfo *info = p->info;
		const AuthCredentials *c = o ? o->Credentials : NULL;
		EOS_EResult r = R_InvalidParameters;
		if (c && c->Token && *c->Token) {
			/* the account follows from the login id, or from the token when there is none */
			Id *account = derive(ID_EPIC_ACCOUNT, "account", c->Id && *c->Id ? c->Id : c->Token);
			add(&pl->authUsers, account);
			info->LocalUserId = info->SelectedAccountId = account;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

EXPORT EOS_EResult EOS_Auth_CopyIdToken(void *h, const AuthCopyIdTokenOptions *o, AuthIdToken **out)
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, auth);
	Id *account = o ? find_id(o->AccountId, ID_EPIC_ACCOUNT) : NULL;
	EOS_EResult r = R_NotFound;
	if (!pl || !out) r = R_InvalidParameters;
	else if (account && has(pl->authUsers, account)) {
		char payload[128];
		snprintf(payload, sizeof payload, "{\"sub\":\"%s\"}", account->text);
		AuthIdToken *t = xcalloc(sizeof(AuthIdToken));
		t->ApiVersion = 1; t->JsonWebToken = make_token(payload); t->AccountId = account->text;
		*out = t; /* the wrapper never releases it */
		r = R_Success;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

/* ---- Connect ---- */
EXPORT void EOS_Connect_Login(void *h, const ConnectLoginOptions *o, void *cd, void (*cb)(const ConnectLoginCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, connect);
	if (pl) {
		Pending *p = pending_new(sizeof(ConnectLoginCallbackInfo), cd, cb);
		ConnectLoginCallbackInfo *info = p->info;
		const ConnectCredentials *c = o ? o->Credentials : NULL;
		EOS_EResult r = R_InvalidParameters;
		if (c && c->Token && *c->Token) {
			char type[16];
			snprintf(type, sizeof type, "%d", c->Type);
			/* the external account is named by the credential type and token */
			Id *external = derive(ID_CONTINUANCE, type, c->Token);
			if (has(mappings, external)) {
				Id *user = derive(ID_PRODUCT_USER, "user", external->text);
				add(&pl->connectUsers, user);
				info->LocalUserId = user;
				r = R_Success;
			} else {
				info->ContinuanceToken = external;
				r = R_InvalidUser;
			}
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

EXPORT void EOS_Connect_CreateUser(void *h, const CreateUserOptions *o, void *cd, void (*cb)(const UserCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, connect);
	if (pl) {
		Pending *p = pending_new(sizeof(UserCallbackInfo), cd, cb);
		Id *external = o ? find_id(o->ContinuanceToken, ID_CONTINUANCE) : NULL;
		EOS_EResult r = R_InvalidParameters;
		if (external) {
			add(&mappings, external);
			Id *user = derive(ID_PRODUCT_USER, "user", external->text);
			add(&pl->connectUsers, user);
			((UserCallbackInfo *)p->info)->LocalUserId = user;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

EXPORT int32_t EOS_Connect_GetLoginStatus(void *h, void *userId)
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, connect);
	Id *user = find_id(userId, ID_PRODUCT_USER);
	int32_t status = pl && user && has(pl->connectUsers, user) ? 2 : 0;
	pthread_mutex_unlock(&lock);
	return status;
}

EXPORT EOS_EResult EOS_Connect_CopyIdToken(void *h, const UserOptions *o, ConnectIdToken **out)
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, connect);
	Id *user = o ? find_id(o->LocalUserId, ID_PRODUCT_USER) : NULL;
	EOS_EResult r = R_NotFound;
	if (!pl || !out) r = R_InvalidParameters;
	else if (user && has(pl->connectUsers, user)) {
		char payload[128];
		snprintf(payload, sizeof payload, "{\"sub\":\"%s\"}", user->text);
		ConnectIdToken *t = xcalloc(sizeof(ConnectIdToken));
		t->ApiVersion = 1; t->ProductUserId = user; t->JsonWebToken = make_token(payload);
		*out = t;
		r = R_Success;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT void EOS_Connect_IdToken_Release(ConnectIdToken *t)
{
	if (!t) return;
	free((void *)t->JsonWebToken); free(t);
}

EXPORT void EOS_Connect_QueryExternalAccountMappings(void *h, const QueryMappingsOptions *o, void *cd, void (*cb)(const UserCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, connect);
	if (pl) {
		Pending *p = pending_new(sizeof(UserCallbackInfo), cd, cb);
		Id *user = o ? find_id(o->LocalUserId, ID_PRODUCT_USER) : NULL;
		EOS_EResult r = R_InvalidUser;
		if (user && has(pl->connectUsers, user)) {
			((UserCallbackInfo *)p->info)->LocalUserId = user;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

/* ---- Ecom: the offer table ---- */
typedef struct { const char *id, *entitlement, *title; int32_t type; } ItemRow;
typedef struct { const char *id, *title, *description; uint64_t price; EOS_EResult priceResult; int n; ItemRow items[2]; } OfferRow;
static const OfferRow offerTable[] = {
	{ "offer-standard", "Standard edition", "The base product", 2999, R_Success, 1,
		{ { "item-base", "base", "Base product", 0 } } },
	{ "offer-upgrade", "Edition upgrade", "Upgrade with extra content", 1999, R_Success, 2,
		{ { "item-extra", "extra", "Extra content", 0 }, { "item-bonus", "bonus", "Bonus pack", 0 } } },
	{ "offer-coins", "Coin pack", "A pack of in-game coins", 499, R_EcomCatalogOfferPriceInvalid, 1,
		{ { "item-coins", "coins", "Coins", 1 } } },
};
#define OFFER_COUNT (sizeof offerTable / sizeof offerTable[0])

static int ecom_user_ready(void *h, void *userId, Platform **pl)
{
	*pl = OWNER(h, ecom);
	Id *user = find_id(userId, ID_EPIC_ACCOUNT);
	return *pl && user && has((*pl)->offerUsers, user);
}

static const OfferRow *find_offer(const char *id)
{
	for (size_t i = 0; id && i < OFFER_COUNT; i++)
		if (!strcmp(offerTable[i].id, id)) return &offerTable[i];
	return NULL;
}

EXPORT void EOS_Ecom_QueryOffers(void *h, const QueryOffersOptions *o, void *cd, void (*cb)(const UserCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, ecom);
	if (pl) {
		Pending *p = pending_new(sizeof(UserCallbackInfo), cd, cb);
		Id *user = o ? find_id(o->LocalUserId, ID_EPIC_ACCOUNT) : NULL;
		EOS_EResult r = R_InvalidUser;
		if (user && has(pl->authUsers, user)) {
			add(&pl->offerUsers, user);
			((UserCallbackInfo *)p->info)->LocalUserId = user;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

EXPORT uint32_t EOS_Ecom_GetOfferCount(void *h, const UserOptions *o)
{
	Platform *pl;
	pthread_mutex_lock(&lock);
	uint32_t n = o && ecom_user_ready(h, o->LocalUserId, &pl) ? OFFER_COUNT : 0;
	pthread_mutex_unlock(&lock);
	return n;
}

EXPORT EOS_EResult EOS_Ecom_CopyOfferByIndex(void *h, const CopyOfferByIndexOptions *o, CatalogOffer **out)
{
	Platform *pl;
	pthread_mutex_lock(&lock);
	EOS_EResult r = R_NotFound;
	if (!o || !out) r = R_InvalidParameters;
	else if (ecom_user_ready(h, o->LocalUserId, &pl) && o->OfferIndex < OFFER_COUNT) {
		const OfferRow *row = &offerTable[o->OfferIndex];
		CatalogOffer *c = xcalloc(sizeof(CatalogOffer));
		c->ApiVersion = 5; c->CatalogNamespace = xstrdup(pl->sandboxId); c->Id = xstrdup(row->id);
		c->TitleText = xstrdup(row->title); c->DescriptionText = xstrdup(row->description);
		c->CurrencyCode = xstrdup("USD"); c->PriceResult = row->priceResult;
		c->OriginalPrice64 = c->CurrentPrice64 = row->price; c->DecimalPoint = 2;
		c->ExpirationTimestamp = -1; c->PurchaseLimit = -1; c->bAvailableForPurchase = 1;
		*out = c;
		r = row->priceResult;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT uint32_t EOS_Ecom_GetOfferItemCount(void *h, const OfferItemCountOptions *o)
{
	Platform *pl;
	pthread_mutex_lock(&lock);
	const OfferRow *row = o ? find_offer(o->OfferId) : NULL;
	uint32_t n = row && ecom_user_ready(h, o->LocalUserId, &pl) ? (uint32_t)row->n : 0;
	pthread_mutex_unlock(&lock);
	return n;
}

EXPORT EOS_EResult EOS_Ecom_CopyOfferItemByIndex(void *h, const CopyOfferItemOptions *o, CatalogItem **out)
{
	Platform *pl;
	pthread_mutex_lock(&lock);
	const OfferRow *row = o ? find_offer(o->OfferId) : NULL;
	EOS_EResult r = R_NotFound;
	if (!o || !out) r = R_InvalidParameters;
	else if (row && ecom_user_ready(h, o->LocalUserId, &pl) && o->ItemIndex < (uint32_t)row->n) {
		const ItemRow *it = &row->items[o->ItemIndex];
		CatalogItem *c = xcalloc(sizeof(CatalogItem));
		c->ApiVersion = 1; c->CatalogNamespace = xstrdup(pl->sandboxId); c->Id = xstrdup(it->id);
		c->EntitlementName = xstrdup(it->entitlement); c->TitleText = xstrdup(it->title);
		c->DescriptionText = xstrdup(it->title); c->DeveloperText = xstrdup("Stand-in developer");
		c->ItemType = it->type; c->EntitlementEndTimestamp = -1;
		*out = c;
		r = R_Success;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT void EOS_Ecom_CatalogOffer_Release(CatalogOffer *c)
{
	if (!c) return;
	free((void *)c->CatalogNamespace); free((void *)c->Id); free((void *)c->TitleText);
	free((void *)c->DescriptionText); free((void *)c->CurrencyCode); free(c);
}

EXPORT void EOS_Ecom_CatalogItem_Release(CatalogItem *c)
{
	if (!c) return;
	free((void *)c->CatalogNamespace); free((void *)c->Id); free((void *)c->EntitlementName);
	free((void *)c->TitleText); free((void *)c->DescriptionText); free((void *)c->DeveloperText); free(c);
}

/* Ownership: every requested sandbox answers with no owned item. */
EXPORT void EOS_Ecom_QueryOwnershipBySandboxIds(void *h, const OwnershipBySandboxOptions *o, void *cd,
	void (*cb)(const OwnershipBySandboxCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, ecom);
	if (pl) {
		Pending *p = pending_new(sizeof(OwnershipBySandboxCallbackInfo), cd, cb);
		OwnershipBySandboxCallbackInfo *info = p->info;
		Id *user = o ? find_id(o->LocalUserId, ID_EPIC_ACCOUNT) : NULL;
		EOS_EResult r = R_InvalidUser;
		if (user && has(pl->authUsers, user)) {
			SandboxOwnership *list = pending_alloc(p, sizeof(SandboxOwnership) * o->SandboxIdsCount);
			for (uint32_t i = 0; i < o->SandboxIdsCount; i++)
				list[i].SandboxId = pending_str(p, o->SandboxIds[i]);
			info->LocalUserId = user; info->Ownerships = list; info->Count = o->SandboxIdsCount;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

EXPORT void EOS_Ecom_QueryOwnershipToken(void *h, const OwnershipTokenOptions *o, void *cd,
	void (*cb)(const OwnershipTokenCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, ecom);
	if (pl) {
		Pending *p = pending_new(sizeof(OwnershipTokenCallbackInfo), cd, cb);
		OwnershipTokenCallbackInfo *info = p->info;
		Id *user = o ? find_id(o->LocalUserId, ID_EPIC_ACCOUNT) : NULL;
		EOS_EResult r = R_InvalidUser;
		if (user && has(pl->authUsers, user)) {
			size_t size = 128 + strlen(pl->sandboxId) + (o->CatalogNamespace ? strlen(o->CatalogNamespace) : 0);
			for (uint32_t i = 0; i < o->CatalogItemIdCount; i++) size += strlen(o->CatalogItemIds[i]) + 32;
			char *payload = xcalloc(size);
			int n = sprintf(payload, "{\"sub\":\"%s\",\"ns\":\"%s\",\"items\":[", user->text,
				o->CatalogNamespace ? o->CatalogNamespace : pl->sandboxId);
			for (uint32_t i = 0; i < o->CatalogItemIdCount; i++)
				n += sprintf(payload + n, "%s{\"id\":\"%s\",\"owned\":false}", i ? "," : "", o->CatalogItemIds[i]);
			strcpy(payload + n, "]}");
			char *token = make_token(payload);
			info->LocalUserId = user; info->OwnershipToken = pending_str(p, token);
			free(token); free(payload);
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

/* ---- Stats ---- */
static int known_user(Id *user)
{
	for (Link *m = mappings; m; m = m->next)
		if (derive(ID_PRODUCT_USER, "user", m->id->text) == user) return 1;
	return 0;
}

/* A submission failure returns its code and queues nothing; otherwise the callback reports. */
EXPORT EOS_EResult EOS_Stats_IngestStat(void *h, const IngestStatOptions *o, void *cd, void (*cb)(const StatsCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, stats);
	Id *target = o ? find_id(o->TargetUserId, ID_PRODUCT_USER) : NULL;
	EOS_EResult r = R_InvalidParameters;
	if (pl && target && (o->Stats || !o->StatsCount)) {
		Pending *p = pending_new(sizeof(StatsCallbackInfo), cd, cb);
		StatsCallbackInfo *info = p->info;
		info->LocalUserId = find_id(o->LocalUserId, ID_PRODUCT_USER); info->TargetUserId = target;
		EOS_EResult cr = R_InvalidUser;
		if (known_user(target)) {
			for (uint32_t i = 0; i < o->StatsCount; i++) {
				StatTotal *t = totals;
				while (t && !(t->user == target && !strcmp(t->name, o->Stats[i].StatName))) t = t->next;
				if (!t) { t = xcalloc(sizeof(StatTotal)); t->user = target; t->name = xstrdup(o->Stats[i].StatName); t->next = totals; totals = t; }
				t->value += o->Stats[i].IngestAmount;
			}
			cr = R_Success;
		}
		enqueue(pl, p, cr);
		r = R_Success;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

static int wanted(const QueryStatsOptions *o, const char *name)
{
	if (!o->StatNamesCount) return 1;
	for (uint32_t i = 0; i < o->StatNamesCount; i++)
		if (!strcmp(o->StatNames[i], name)) return 1;
	return 0;
}

EXPORT void EOS_Stats_QueryStats(void *h, const QueryStatsOptions *o, void *cd, void (*cb)(const StatsCallbackInfo *))
{
	pthread_mutex_lock(&lock);
	Platform *pl = OWNER(h, stats);
	if (pl) {
		Pending *p = pending_new(sizeof(StatsCallbackInfo), cd, cb);
		StatsCallbackInfo *info = p->info;
		Id *target = o ? find_id(o->TargetUserId, ID_PRODUCT_USER) : NULL;
		EOS_EResult r = R_InvalidUser;
		if (target && known_user(target)) {
			Snapshot *s = pl->snapshots;
			while (s && s->user != target) s = s->next;
			if (!s) { s = xcalloc(sizeof(Snapshot)); s->user = target; s->next = pl->snapshots; pl->snapshots = s; }
			free(s->stats); s->stats = NULL; s->count = 0;
			for (StatTotal *t = totals; t; t = t->next)
				if (t->user == target && wanted(o, t->name)) {
					s->stats = realloc(s->stats, sizeof(Stat) * (s->count + 1));
					if (!s->stats) abort();
					Stat st = { 1, t->name, o->StartTime, o->EndTime, t->value };
					s->stats[s->count++] = st;
				}
			info->LocalUserId = find_id(o->LocalUserId, ID_PRODUCT_USER); info->TargetUserId = target;
			r = R_Success;
		}
		enqueue(pl, p, r);
	}
	pthread_mutex_unlock(&lock);
}

static Snapshot *snapshot(void *h, void *userId)
{
	Platform *pl = OWNER(h, stats);
	for (Snapshot *s = pl ? pl->snapshots : NULL; s; s = s->next)
		if ((void *)s->user == userId) return s;
	return NULL;
}

EXPORT uint32_t EOS_Stats_GetStatsCount(void *h, const UserOptions *o)
{
	pthread_mutex_lock(&lock);
	Snapshot *s = o ? snapshot(h, o->LocalUserId) : NULL;
	uint32_t n = s ? s->count : 0;
	pthread_mutex_unlock(&lock);
	return n;
}

EXPORT EOS_EResult EOS_Stats_CopyStatByIndex(void *h, const CopyStatOptions *o, Stat **out)
{
	pthread_mutex_lock(&lock);
	Snapshot *s = o ? snapshot(h, o->TargetUserId) : NULL;
	EOS_EResult r = R_NotFound;
	if (!o || !out) r = R_InvalidParameters;
	else if (s && o->StatIndex < s->count) {
		Stat *st = xcalloc(sizeof(Stat));
		*st = s->stats[o->StatIndex];
		st->Name = xstrdup(st->Name);
		*out = st;
		r = R_Success;
	}
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT void EOS_Stats_Stat_Release(Stat *s)
{
	if (!s) return;
	free((void *)s->Name); free(s);
}
