/*
 * Implements ILicenseService by forwarding each call to a delegate held in a
 * RenlevexIntegrationBindings instance. Every member first passes the bindings through Require,
 * then passes the chosen delegate to RequireDelegate with the member's name, and invokes the
 * result with the caller's arguments. The two helpers decide what happens when the bindings or a
 * delegate are absent. The parameterless constructor supplies null bindings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Licensing
{
    public sealed class LicenseServiceAdapter : ILicenseService
    {
        private readonly RenlevexIntegrationBindings _bindings;
        public LicenseServiceAdapter(): this(null)
        {
        }

        public LicenseServiceAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        /// <summary>
        /// Evaluated on each access, so the Require check repeats for every member call instead of
        /// running once in the constructor.
        /// </summary>
        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<LicenseInfo> GetLicenseInfoAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetLicenseInfoAsync, "GetLicenseInfoAsync")();
        }

        public Task<IReadOnlyList<LicensePackage>> GetPackagesAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetPackagesAsync, "GetPackagesAsync")();
        }

        public Task<LicenseInfo> LoadLicenseFileAsync(string path, string password)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.LoadLicenseFileAsync, "LoadLicenseFileAsync")(path, password);
        }

        public Task<bool> RequestLicenseAsync(string packageName)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.RequestLicenseAsync, "RequestLicenseAsync")(packageName);
        }

        public Task<bool> LoginAsync(string email, string password)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.LoginAsync, "LoginAsync")(email, password);
        }

        /// <summary>
        /// The live runtime has no demo licence states to step through (IRuntimeStatusService.IsDemoMode
        /// is false), so this answers the licence as it stands.
        /// </summary>
        public Task<LicenseInfo> CycleDemoStateAsync()
        {
            // Returns the very task from GetLicenseInfoAsync, so it relies on the same bound
            // delegate and fails the same way when that delegate is absent.
            return GetLicenseInfoAsync();
        }
    }
}
