/*
 * Implements IUserProfileService by forwarding each call to a delegate held in a
 * RenlevexIntegrationBindings instance. Each member checks the bindings through Require, checks
 * the delegate through RequireDelegate with the member's name, and then invokes it with the
 * caller's arguments. No state is kept here besides the bindings reference. The parameterless
 * constructor supplies null bindings.
 */
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Licensing
{
    public sealed class UserProfileAdapter : IUserProfileService
    {
        private readonly RenlevexIntegrationBindings _bindings;
        public UserProfileAdapter(): this(null)
        {
        }

        public UserProfileAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        /// <summary>
        /// Re-evaluated on every member call, so the bindings check is never cached.
        /// </summary>
        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<UserProfile> GetProfileAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetProfileAsync, "GetProfileAsync")();
        }

        public Task SaveProfileAsync(UserProfile profile)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.SaveProfileAsync, "SaveProfileAsync")(profile);
        }

        public Task<bool> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.ChangePasswordAsync, "ChangePasswordAsync")(currentPassword, newPassword);
        }

        public Task<bool> VerifyPasswordAsync(string password)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.VerifyPasswordAsync, "VerifyPasswordAsync")(password);
        }

        public Task<BinanceCredentialsInfo> GetCredentialsInfoAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetCredentialsInfoAsync, "GetCredentialsInfoAsync")();
        }

        public Task UpdateBinanceKeysAsync(string apiKey, string secretKey)
        {
            // The key and secret are handed to the bound delegate exactly as received, with no
            // trimming or validation here.
            return RenlevexIntegrationBindings.RequireDelegate(B.UpdateBinanceKeysAsync, "UpdateBinanceKeysAsync")(apiKey, secretKey);
        }
    }
}
