/*
 * Describes a user account with a role, password hash, active flag and login timestamps. New
 * accounts start active with the Podiatrist role, and Roles lists the three role constants in
 * Admin, Podiatrist, Reception order.
 */
using System;

namespace NorroNia.Domain.Entities;

public class AppUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// Role is a plain string, and nothing in this class limits it to the values in Roles.
    /// </summary>
    public string Role { get; set; } = Podiatrist;
    /// <summary>Número de colegiado.</summary>
    public string CollegiateNumber { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// CreatedAt is taken in local time when the object is built.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastLoginAt { get; set; }

    /// <summary>Perfiles de usuario.</summary>
    public const string Admin = "Administrador";
    public const string Podiatrist = "Podólogo";
    public const string Reception = "Recepción";
    /// <summary>Perfiles válidos y su orden en los selectores.</summary>
    public static readonly string[] Roles = { Admin, Podiatrist, Reception };
}
