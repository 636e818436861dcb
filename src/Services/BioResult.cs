/*
 * Carries a status plus optional byte data and message, both defaulting to null.
 */
namespace Elbelio.Services;

public record BioResult(BioStatus Status, byte[]? Data = null, string? Message = null);
