/*
 * Carries an activation outcome, its token, message and device usage against the maximum.
 */
namespace LandeNia.Core.Interfaces;

public sealed record ActivationResult(bool Success, string Token, string Message,
    int ActiveDevices, int MaxDevices);
