/*
 * Holds the refresh token, which must be set when the object is created.
 */
namespace MideMex.MidaLia.Models;

public class RefreshTokenRequest
{
    public required string RefreshToken { get; set; }
}
