/*
 * Lets login code fail by throwing LoginException. The filter turns only that exception type into
 * an ObjectResult carrying a LoginResponse with HasError set and the exception message, and leaves
 * every other exception untouched.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MideMex.MidaLia.Models;

namespace MideMex.MidaLia.Controllers;

/// <summary>
/// 登录失败
/// </summary>
public class LoginException(string message) : Exception(message);

/// <summary>
/// 将 LoginException 转为 LoginResponse 错误
/// </summary>
public class LoginExceptionFilterAttribute : ExceptionFilterAttribute
{
    public override void OnException(ExceptionContext context)
    {
        if (context.Exception is LoginException exception)
        {
            context.Result = new ObjectResult(new LoginResponse { HasError = true, Message = exception.Message });
            // Marks the exception handled so ASP.NET Core sends the result instead of rethrowing.
            context.ExceptionHandled = true;
        }
    }
}
