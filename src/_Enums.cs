/*
 * Enums for sort order, edit mode, commit promotion and TOTP algorithm.
 */
namespace Elbelio;

public enum SortOptions { Nameasc, Namedesc, Updatedasc, Updateddes, OldFirst, NewFirst }
public enum EditMode { New, Edit }
public enum PromoteCommitMode { Always, Never, Detached }
public enum TotpAlgo { SHA1, SHA256, SHA512 }
