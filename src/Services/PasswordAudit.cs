/*
 * Audits the password fields of vault items. Run gathers each non-empty password field from items
 * not marked SkipCheck, then flags values that are weak by the common list or
 * PasswordTools.Estimate, values that are old by their change date, and values shared by several
 * items. All findings come back in one AuditResult, with each list sorted for display by NameOrder
 * or by date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbelio.Models;

namespace Elbelio.Services;

// Одна находка на каждое поле пароля в записи
public record AuditHit(VaultItem Item, VaultField Field, string Detail);

public record AuditGroup(string Value, List<VaultItem> Items);

public class AuditResult
{
    public List<AuditHit> Weak { get; } = [];
    public List<AuditGroup> Reused { get; } = [];
    public List<AuditHit> Old { get; } = [];
    public List<VaultItem> Skipped { get; } = [];
    /// <summary>
    /// Counts checked fields, not items.
    /// </summary>
    public int Checked { get; set; }
}

public static class PasswordAudit
{
    public static bool Applies(VaultField f)
    {
        return f.Type == FieldType.Password && f.Value != "";
    }

    public static bool HasPasswords(VaultItem i)
    {
        return i.Fields.Any(Applies);
    }

    // months задает срок, с которого пароль считается старым; проверяются
    // только непустые поля-пароли
    public static AuditResult Run(IEnumerable<VaultItem> items, int months)
    {
        var result = new AuditResult();
        DateTime cutoff = DateTime.Now.AddMonths(-months);

        var all = new List<(VaultItem Item, VaultField Field, string Label)>();
        foreach (VaultItem item in items)
        {
            var fields = item.Fields.Where(Applies).ToList();
            if (fields.Count == 0)
            {
                continue;
            }
            // Items with no non-empty password field are neither checked nor listed as skipped.
            if (item.SkipCheck)
            {
                result.Skipped.Add(item);
                continue;
            }
            // The label prefix is added only when the item has more than one password field, so
            // the hits can tell those fields apart.
            all.AddRange(fields.Select(f => (item, f, fields.Count > 1 ? f.Label + ": " : "")));
        }
        result.Checked = all.Count;

        foreach ((VaultItem item, VaultField field, string label) in all)
        {
            // A common password gets exactly one Weak hit and skips the strength estimate.
            if (CommonPasswords.Contains(field.Value))
            {
                result.Weak.Add(new AuditHit(item, field, label + "популярный пароль"));
            }
            else if (PasswordTools.Estimate(field.Value) is { Level: 1 or 2 } s)
            {
                result.Weak.Add(new AuditHit(item, field, label + s.Text.ToLowerInvariant() + " пароль"));
            }
            // A field without its own change date falls back to the item's update time, and the
            // message says which one was used; for example, with months set to 12, anything last
            // changed more than a year before now counts as old.
            DateTime changed = field.Changed ?? item.Updated;
            if (changed < cutoff)
            {
                result.Old.Add(new AuditHit(item, field, label + (
                    field.Changed != null ? "не менялся с " : "запись не менялась с ") + changed.ToString("dd.MM.yyyy")));
            }
        }

        result.Weak.Sort((a, b) => NameOrder.Instance.Compare(Title(a.Item), Title(b.Item)));
        result.Old.Sort((a, b) => (a.Field.Changed ?? a.Item.Updated).CompareTo(b.Field.Changed ?? b.Item.Updated));

        foreach (IGrouping<string, (VaultItem Item, VaultField Field, string Label)> g in
            all.GroupBy(x => x.Field.Value))
        {
            // DistinctBy on Id stops two fields of the same item with one value from counting as
            // reuse.
            List<VaultItem> groupItems = g.Select(x => x.Item).DistinctBy(i => i.Id).OrderBy(Title, NameOrder.Instance).ToList();
            if (groupItems.Count > 1)
            {
                result.Reused.Add(new AuditGroup(g.Key, groupItems));
            }
        }
        // The largest groups come first, and ties are ordered by the first title.
        result.Reused.Sort((a, b) => b.Items.Count != a.Items.Count
            ? b.Items.Count.CompareTo(a.Items.Count)
            : NameOrder.Instance.Compare(Title(a.Items[0]), Title(b.Items[0])));

        return result;
    }

    private static string Title(VaultItem i) => i.Title == "" ? "Без названия" : i.Title;
}
