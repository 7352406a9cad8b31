/*
 * Serilog enrichers that add the auth provider name, the selected branch and game, and the account
 * id and login to log events. The auth provider name is read once, when the enricher is
 * constructed. The settings service is resolved lazily on the first Enrich, and its values are
 * read again on every event.
 */
using System;
using Serilog.Core;
using Serilog.Events;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher;
using PriteRix.Services.ExternalServices;

internal class AuthProviderNameEnricher : ILogEventEnricher
{
    private readonly string _authProviderName;

    public AuthProviderNameEnricher()
    {
        try
        {
            // An exception here is replaced by a placeholder value, so building the enricher never
            // fails.
            _authProviderName = AuthProvider.GetAuthProviderName();
        }
        catch
        {
            _authProviderName = "[AuthProviderName error]";
        }
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Leaves any AuthProvider value already present on the event untouched.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("AuthProvider", _authProviderName));
    }
}

internal class BranchEnricher : ILogEventEnricher
{
    private readonly Lazy<ISettingsService> _settingsServiceLazy;

    public BranchEnricher(Lazy<ISettingsService> settingsServiceLazy)
    {
        _settingsServiceLazy = settingsServiceLazy;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Adds nothing when no branch is selected; otherwise overwrites existing values.
        if (_settingsServiceLazy.Value.TryGetSelectedBranch(out var currentBranch))
        {
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ProductId", currentBranch.Game.Name));
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("Branch", currentBranch.Name));
        }
    }
}

internal class AccountEnricher : ILogEventEnricher
{
    private readonly Lazy<ISettingsService> _settingsServiceLazy;

    public AccountEnricher(Lazy<ISettingsService> settingsServiceLazy)
    {
        _settingsServiceLazy = settingsServiceLazy;
    }
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (_settingsServiceLazy.Value.Account != null)
        {
            // An Id of 0 is treated as no account, and the property is left off.
            if (_settingsServiceLazy.Value.Account.Id != 0)
            {
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("AccountId", _settingsServiceLazy.Value.Account.Id));
            }
        }

        if (!string.IsNullOrEmpty(_settingsServiceLazy.Value.LoginOrEmail))
        {
            // The login is logged only after it has been passed through ToSecretData.
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("AccountEmail", _settingsServiceLazy.Value.LoginOrEmail.ToSecretData()));
        }
    }
}
