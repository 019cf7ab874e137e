/*
 * Registers a new active user from a user name, phone number and password. It returns the new user
 * id on success, or all identity error descriptions joined into one message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Identity;
using MideMex.MidaLia.Models;


namespace MideMex.MidaLia.Controllers;

/// <summary>
/// 用户注册
/// </summary>
[ApiController]
[Route("api/[controller]/[action]")]
public class UserRegisterController : AbpController
{
    private readonly IdentityUserManager _identityUserManager;

    public UserRegisterController(IdentityUserManager identityUserManager)
    {
        _identityUserManager = identityUserManager;
    }

    [HttpPost]
    public async Task<RegisterResult> RegisterAsync(RegisterRequest input)
    {
        var user = new IdentityUser(Guid.NewGuid(), input.UserName, input.PhoneNo + "@" + input.PhoneNo.Left(3) + ".com");
        // The phone number is stored as already confirmed.
        user.SetPhoneNumber(input.PhoneNo, true);
        user.SetIsActive(true);
        // CreateAsync applies the configured password and user validators; failures come back in
        // the result rather than as exceptions.
        var result = await _identityUserManager.CreateAsync(user, input.Password);
        if (result.Succeeded)
        {
            return new RegisterResult { Success = true, UserId = user.Id, Message = "注册成功！" };
        }
        else
        {
            string errors = "注册失败: ";
            // Descriptions are appended with a trailing space each, then trimmed. Two errors A and
            // B give "注册失败: A B".
            foreach (var error in result.Errors)
            {
                errors += error.Description + " ";
            }
            return new RegisterResult { Success = false, Message = errors.Trim() };
        }
    }
}
