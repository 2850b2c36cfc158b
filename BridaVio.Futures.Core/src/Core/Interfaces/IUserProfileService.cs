/*
 * Loads and saves the user profile, changes or verifies a password with a boolean result, and
 * reads credential info or replaces the stored Binance API and secret keys.
 */
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IUserProfileService
    {
        Task<UserProfile> GetProfileAsync();
        Task SaveProfileAsync(UserProfile profile);
        Task<bool> ChangePasswordAsync(string currentPassword, string newPassword);
        Task<bool> VerifyPasswordAsync(string password);
        
        Task<BinanceCredentialsInfo> GetCredentialsInfoAsync();
        Task UpdateBinanceKeysAsync(string apiKey, string secretKey);
    }
}
