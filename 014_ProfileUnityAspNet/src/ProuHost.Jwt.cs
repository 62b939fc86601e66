using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.IdentityModel.Tokens;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet;

public partial class ProuHost
{
    /// <summary>
    /// The key a request's JWT is checked with: the host's signing key, while the user the token
    /// names (its "id" claim) still exists and is not disabled. A token of a deleted or disabled
    /// user gets no key, so it no longer signs anyone in.
    /// </summary>
    private static IEnumerable<SecurityKey> IssuerSigningKeyResolver(string token, IUserManager userManager, ILogManager logManager)
    {
        var userId = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.FirstOrDefault(c => c.Type == "id")?.Value;
        try
        {
            if (userId == null || userManager?.GetById(userId, userId)?.Disabled != false)
            {
                logManager?.Debug($"JWT refused: user '{userId}' is disabled or unknown.");
                return [];
            }
        }
        catch (ArgumentException)
        {
            logManager?.Debug($"JWT refused: user '{userId}' no longer exists.");
            return [];
        }

        return [new SymmetricSecurityKey(ApiControllerBase.JwtKey)];
    }
}
