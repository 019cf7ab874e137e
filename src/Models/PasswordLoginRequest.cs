/*
 * Username and password, both required in object initializers.
 */
namespace MideMex.MidaLia.Models;

public class PasswordLoginRequest
{
    public required string UserName { get; set; }

    public required string Password { get; set; }
}
