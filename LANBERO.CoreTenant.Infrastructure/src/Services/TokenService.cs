/*
 * Issues and checks HMAC-SHA256 signed JWTs using one symmetric key read from configuration. User
 * tokens last 30 days and service tokens last five hours; both carry a random jti, and both are
 * built by one shared signing method. Validation checks the signature and expiry with no clock
 * tolerance, then rejects any token whose id has been revoked. Revocation lives only in this
 * instance's memory, so it is lost on restart and is not shared with other instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Services
{
    public class TokenService : IJwtTokenGenerator
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// The UTF-8 bytes of the Jwt:Key setting are used both to sign and to validate, so
        /// changing the setting invalidates every token issued under the old key.
        /// </summary>
        private readonly byte[] _secretKey;

        // In-memory token revocation list
        private readonly ConcurrentDictionary<string, bool> _revokedTokens = new();

        public TokenService(IConfiguration config)
        {
            _config = config;
            _secretKey = Encoding.UTF8.GetBytes(_config["Jwt:Key"]);
        }

        /// <summary>
        /// Generates a service-to-service JWT token (no user context, tenant/service only),
        /// with a unique jti claim for revocation support.
        /// </summary>
        public string GenerateServiceToken(string tenantId, string serviceId)
        {
            var claims = new List<Claim>
            {
                new Claim("type", "service"),
                new Claim("tenant_id", tenantId),
                new Claim("service_id", serviceId),
                new Claim("jti", Guid.NewGuid().ToString()) // Unique token ID for revocation
            };

            // Service tokens expire five hours after issue.
            return WriteToken(claims, DateTime.UtcNow.AddHours(5));
        }
        /// <summary>
        /// Generates a user's JWT token for one organisation, valid for 30 days, with the handlers'
        /// claims and a jti, so ValidateToken and RevokeToken work on it too.
        /// </summary>
        public string GenerateToken(User user, string roleName, Guid organisationId, AuthExtensionData extensionData)
        {
            var claims = new List<Claim>
            {
                new Claim("type", "user"),
                new Claim("user_id", user.Id.ToString()),
                new Claim("email", user.Email),
                new Claim("role", roleName),
                new Claim("organisation_id", organisationId.ToString()),
                new Claim("jti", Guid.NewGuid().ToString())
            };
            // The user_type claim is added only when the extension data sets a user type.
            if (extensionData.UserType is not null)
                claims.Add(new Claim("user_type", extensionData.UserType));
            // Each additional key becomes a claim type as given. A key that equals a fixed name
            // such as role adds a second claim of that type rather than replacing the first.
            claims.AddRange(extensionData.AdditionalClaims.Select(c => new Claim(c.Key, c.Value)));

            return WriteToken(claims, DateTime.UtcNow.AddDays(30));
        }

        /// <summary>
        /// Signs the claims with the shared key (HMAC-SHA256).
        /// </summary>
        private string WriteToken(List<Claim> claims, DateTime expires)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // A new key object is built from the same bytes on each call, so signing and
            // validation always agree on the key.
            var key = new SymmetricSecurityKey(_secretKey);

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = expires,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256Signature),
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }
        public System.Security.Claims.ClaimsPrincipal ValidateToken(string token, out SecurityToken validatedToken)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = new SymmetricSecurityKey(_secretKey);

            // Issuer and audience are not checked because WriteToken sets neither. With a zero
            // ClockSkew, a token is rejected the moment it expires instead of after the library's
            // default five-minute grace period.
            var principal = tokenHandler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            }, out validatedToken);

            // Revocation is checked only after the signature and lifetime pass, so a forged or
            // expired token fails in the handler before this lookup runs.
            if (_revokedTokens.ContainsKey(validatedToken.Id))
            {
                throw new SecurityTokenException("Token has been revoked.");
            }

            return principal;
        }
        public void RevokeToken(string jti)
        {
            // Only the presence of the key matters. Revoking the same jti twice simply overwrites
            // the entry.
            _revokedTokens[jti] = true;
        }
    }
}
