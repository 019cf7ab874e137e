/*
 * Registration input; all three fields are required at construction.
 */
namespace MideMex.MidaLia.Models;

public class RegisterRequest
{
    public required string UserName { get; set; }

    public required string PhoneNo { get; set; }

    public required string Password { get; set; }
}
