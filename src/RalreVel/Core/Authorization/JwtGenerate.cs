/*
 * Builds HMAC-SHA256 signed JWT access tokens from a set of string claims, along with random
 * refresh tokens, using the issuer, audience, secret and lifetime from JwtOptions.
 */
using RalreVel.Core.Application.Options;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

namespace RalreVel.Core.Authorization;

public class JwtGenerate
{
    private readonly JwtOptions jwtOptions;

    public JwtGenerate(JwtOptions jwtOptions)
    {
        this.jwtOptions = jwtOptions;
    }
    public string GenerateRefreshToken()
    {
        // Thirty-two random bytes encode to a 44-character Base64 string ending in one padding
        // character.
        var randomNumber = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
    }

    public string Generate(Dictionary<string, string> claims)
    {
        var claimList = new List<Claim>();
        // Each dictionary key becomes a claim type, so each token holds at most one claim per
        // type.
        foreach (var item in claims)
        {
            claimList.Add(new Claim(item.Key, item.Value));
        }

        // The UTF-8 bytes of the secret serve as the symmetric signing key.
        var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwtOptions.Secret));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var tokenHandler = new JwtSecurityTokenHandler();
        // "UserId" is used as the name claim type and "Role" as the role claim type. With
        // AccessExpireMins of 30, a token is valid from now until thirty minutes later.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claimList, JwtBearerDefaults.AuthenticationScheme, "UserId", "Role"),
            Expires = DateTime.UtcNow.AddMinutes(jwtOptions.AccessExpireMins),
            NotBefore = DateTime.UtcNow,
            Audience = jwtOptions.Audience,
            Issuer = jwtOptions.Issuer,
            SigningCredentials = creds,
        };
        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }
}
