/*
 * Declares reading and saving the user profile, changing and verifying a password with boolean
 * results, reading credential info, and replacing Binance API keys.
 */
using BridaVio.Futures.Core.Models;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces;

public interface IUserProfileService
{
    Task<UserProfile> GetProfileAsync();
    Task SaveProfileAsync(UserProfile profile);
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword);
    Task<bool> VerifyPasswordAsync(string password);
    Task<BinanceCredentialsInfo> GetCredentialsInfoAsync();
    Task UpdateBinanceKeysAsync(string apiKey, string secretKey);
}
