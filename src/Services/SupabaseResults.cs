/*
 * Declares three plain result holders, one each for sign-in, activation and subscription status.
 * Each pairs an outcome flag with a message and carries no logic of its own.
 */
using System;

namespace DraroDor.Services;

/// <summary>
/// The identity fields are nullable, so an unsuccessful result can leave them all null.
/// </summary>
public sealed class AuthResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? NumericUsername { get; set; }
    public string? Email { get; set; }
}

public sealed class ActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public int RemainingDays { get; set; }
}

public sealed class SubscriptionStatus
{
    public bool IsActive { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// Holds the remaining time both as a nullable span and as a whole-day count.
    /// </summary>
    public TimeSpan? Remaining { get; set; }
    public int RemainingDays { get; set; }
}
