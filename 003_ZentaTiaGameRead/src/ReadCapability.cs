/*
 * Holds a capability's id and status; code and message default to null.
 */
namespace ZentaTia.GameRead;

public sealed record ReadCapability(
    string? Id,
    string? Status,
    string? Code = null,
    string? Message = null);
