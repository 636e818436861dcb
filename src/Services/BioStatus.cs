/*
 * Enumerates result states, with Ok first at zero as the default.
 */
namespace Elbelio.Services;

public enum BioStatus
{
    Ok,
    Cancelled,
    Invalidated,
    Error,
}
