/*
 * Enumerates unlock results; Ok is zero, the default for an unset status.
 */
namespace Elbelio.Services;

public enum UnlockStatus
{
    Ok,
    WrongPassword,
    LockedOut,
}
