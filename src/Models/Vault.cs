using System.Text.Json.Serialization;

namespace Elbelio.Models;

/// <summary>
/// A vault record: its fields filled from a template, its folder and look.
/// </summary>
public class VaultItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TemplateId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Own icon; "" follows the template's.</summary>
    public string Icon { get; set; } = "";
    /// <summary>Own colour; "" follows the template's.</summary>
    public string Color { get; set; } = "";
    /// <summary>The folder holding the item; "" is the top level.</summary>
    public string FolderId { get; set; } = "";
    /// <summary>Group name of older data, moved into a folder on load.</summary>
    public string Group { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; }
    /// <summary>Left out of the password check.</summary>
    public bool SkipCheck { get; set; }
    public List<VaultField> Fields { get; set; } = new();
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
}

/// <summary>
/// A folder of items; folders nest through ParentId ("" is the top level).
/// </summary>
public class VaultFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string ParentId { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public DateTime Updated { get; set; }
}

/// <summary>
/// A record type: the fields a new item starts with, and its look.
/// </summary>
public class ItemTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public List<TemplateField> Fields { get; set; } = new();
    public DateTime Updated { get; set; }

    /// <summary>One of BuiltInTemplates, or a stored override of one.</summary>
    [JsonIgnore]
    public bool BuiltIn => BuiltInTemplates.IsBuiltIn(Id);
}

/// <summary>
/// Argon2id parameters of a derived key.
/// </summary>
public class KdfParams
{
    /// <summary>Base64.</summary>
    public string Salt { get; set; } = "";
    public int MemoryKb { get; set; }
    public int Iterations { get; set; }
    public int Parallelism { get; set; }
}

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
