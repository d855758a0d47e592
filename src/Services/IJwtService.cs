/*
 * Contract for issuing an access token for a user, with a separate GenerateKycAsync variant.
 */
using Entities;

namespace Services
{
    public interface IJwtService
    {
        Task<AccessToken> GenerateAsync(User user);
        Task<AccessToken> GenerateKycAsync(User user);
    }
}
