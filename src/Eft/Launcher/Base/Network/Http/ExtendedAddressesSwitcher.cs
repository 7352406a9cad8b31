using System;
using System.Collections.Generic;
using System.Linq;
using Eft.Launcher.Services.SettingsService;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// One address switcher for the auth center addresses and one for the launcher backend addresses (from the
/// settings), shared by every client built with them.
/// </summary>
public class ExtendedAddressesSwitcher : IExtendedAddressesSwitcherProvider
{
    private readonly Lazy<IExtendedAddressesSwitcher> _authCenter;
    private readonly Lazy<IExtendedAddressesSwitcher> _backend;

    public ExtendedAddressesSwitcher(ISettingsService settingsService)
    {
        _authCenter = new Lazy<IExtendedAddressesSwitcher>(() => new AddressesSwitcher(settingsService.AuthCenterUris));
        _backend = new Lazy<IExtendedAddressesSwitcher>(() => new AddressesSwitcher(settingsService.LauncherBackendUris));
    }

    public IExtendedAddressesSwitcher GetForAuthCenter() => _authCenter.Value;

    public IExtendedAddressesSwitcher GetForBackend() => _backend.Value;

    private sealed class AddressesSwitcher : IExtendedAddressesSwitcher
    {
        private readonly object _lock = new object();
        private readonly IReadOnlyList<Uri> _addresses;
        private int _current;

        public event AddressSwitchedEventHandler AddressSwitched;

        public AddressesSwitcher(IReadOnlyList<Uri> addresses)
        {
            _addresses = addresses.ToList();
        }

        public IReadOnlyCollection<Uri> Addresses => _addresses;

        public Uri GetCurrentAddress()
        {
            lock (_lock)
                return _addresses[_current];
        }

        /// <summary>
        /// Moves on from the given address; when another caller has already moved on from it, the current one stays.
        /// </summary>
        public Uri SwitchNextAddress(Uri currentAddress)
        {
            Uri oldAddress, newAddress;
            lock (_lock)
            {
                if (_addresses[_current] != currentAddress)
                    return _addresses[_current];
                oldAddress = _addresses[_current];
                _current = (_current + 1) % _addresses.Count;
                newAddress = _addresses[_current];
            }
            AddressSwitched?.Invoke(oldAddress, newAddress);
            return newAddress;
        }

        public bool TrySwitchTo(Uri address)
        {
            Uri oldAddress;
            lock (_lock)
            {
                var index = _addresses.ToList().IndexOf(address);
                if (index < 0)
                    return false;
                oldAddress = _addresses[_current];
                _current = index;
            }
            if (oldAddress != address)
                AddressSwitched?.Invoke(oldAddress, address);
            return true;
        }
    }
}
