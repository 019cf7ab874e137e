/*
 * Registration outcome; UserId is nullable, so a result can carry no id.
 */
using System;

namespace MideMex.MidaLia.Models;

public class RegisterResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }

    public Guid? UserId { get; set; }
}
