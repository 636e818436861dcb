using System.Text.Json.Serialization;

namespace Elbelio.Models;

/// <summary>
/// One field of a vault item; secret fields also track change time and history.
/// </summary>
public class VaultField
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>Stable field flavor.</summary>
    public FieldType Type { get; set; }
    /// <summary>The options of a ComboBox field.</summary>
    public List<string>? Options { get; set; }
    /// <summary>How a plain field is formatted; only non-default ones are stored.</summary>
    public FieldFormat Format { get; set; }
    /// <summary>When a secret's value last changed — null on data written before this existed.</summary>
    public DateTime? Changed { get; set; }
    /// <summary>A secret's last few previous values, newest first.</summary>
    public List<FieldHistory>? History { get; set; }

    /// <summary>Previous values a secret remembers.</summary>
    public const int HistoryMax = 3;

    /// <summary>Call before replacing a vault item with an edited one: stamps
    /// when a secret's value changed and rotates the old value into History.</summary>
    public void Track(VaultField? old, DateTime now)
    {
        // Carries the old stamp and history forward first, so a field that isn't a secret, or
        // whose value didn't change, keeps them as they were.
        Changed = old?.Changed;
        History = old?.History?.ToList();
        if (!FieldTypes.IsSecret(Type, Format)) return;
        var previous = old?.Value ?? "";
        if (Value == previous) return;
        // Clearing a secret leaves no change time, since there's no value to date.
        Changed = Value == "" ? null : now;
        var history = History ?? new List<FieldHistory>();
        // An empty old value isn't remembered; a non-empty one goes to the front, keeping History
        // newest first.
        if (previous != "") history.Insert(0, new FieldHistory { Value = previous, Replaced = now });
        // Drops any remembered copy of the value now current, e.g. switching back to an older
        // secret removes it from History.
        history.RemoveAll(h => h.Value == Value);
        // Keeps at most HistoryMax entries and stores null rather than an empty list.
        History = history.Count == 0 ? null : history.Take(HistoryMax).ToList();
    }
}

/// <summary>
/// A previous secret value and when it was replaced.
/// </summary>
public class FieldHistory
{
    public string Value { get; set; } = "";
    public DateTime Replaced { get; set; }
}

public class TemplateField
{
    public string Label { get; set; } = "";
    /// <summary>Stable field flavor.</summary>
    public FieldType Type { get; set; }
    /// <summary>The options of a ComboBox field.</summary>
    public List<string>? Options { get; set; }
    /// <summary>How a plain field is formatted; only non-default ones are stored.</summary>
    public FieldFormat Format { get; set; }
}

public class BackupFile
{
    public string Format { get; set; } = "Elbelio";
    public int Version { get; set; } = 2;
    public DateTime Created { get; set; }
    public KdfParams Kdf { get; set; } = new();
    public string Data { get; set; } = "";
    public string? Wrap { get; set; }
}

public class BackupPayload
{
    public List<VaultItem> Items { get; set; } = new();
    /// <summary>Type definitions — new packages only; older ones carried none.</summary>
    public List<ItemTemplate> Templates { get; set; } = new();
    /// <summary>Folders — new packages only; older ones carried none.</summary>
    public List<VaultFolder> Folders { get; set; } = new();
}
