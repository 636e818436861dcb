/*
 * Immutable backup description, compared by value across all five fields.
 */
namespace Elbelio.Services;

public record BackupEntry(string Name, DateTime Date, long Size, string Location,
                          bool External);
