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
        var randomNumber = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
    }

    public string Generate(Dictionary<string, string> claims)
    {
        var claimArr = new List<Claim>();
        foreach (var item in claims)
        {
            claimArr.Add(new Claim(item.Key, item.Value));
        }

        var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwtOptions.Secret));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var tokenHandler = new JwtSecurityTokenHandler();
        var securityToken = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claimArr, JwtBearerDefaults.AuthenticationScheme, "UserId", "Role"),
            Expires = DateTime.UtcNow.AddMinutes(jwtOptions.AccessExpireMins),
            NotBefore = DateTime.UtcNow,
            Audience = jwtOptions.Audience,
            Issuer = jwtOptions.Issuer,
            SigningCredentials = creds,
        };
        var tokenData = tokenHandler.CreateToken(securityToken);
        return tokenHandler.WriteToken(tokenData);
    }
}
