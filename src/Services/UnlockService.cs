using Elbelio.Models;

namespace Elbelio.Services;

/// <summary>Итог набранного ввода.</summary>
public record UnlockResult(UnlockStatus Status, TimeSpan Wait = default);

/// <summary>Результат объединения сейфа.</summary>
public record ImportResult(int Added, int Updated, int Skipped);
