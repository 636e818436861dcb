/*
 * Keeps an encrypted vault in one SQLite file: a random data key is stored in the Meta table,
 * encrypted under a key derived from the password. Each item, template, folder and state record is
 * encrypted separately under that data key in the Records table. Unlocking recovers the data key,
 * and Load decrypts every record into the in-memory lists that all queries read. Every change goes
 * through WriteRecord or DeleteRecord, which update the file, while WriteItem and WriteFolder also
 * update the matching list. Batch shares one connection and transaction through the batch field so
 * that nested writes commit together. Failed password attempts are counted in Meta and trigger a
 * growing lockout, and backups are JSON files encrypted either under a password or under the data
 * key itself.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Elbelio.Models;

namespace Elbelio.Services;

public class VaultService
{
    /// <summary>
    /// Values stored in Records.Kind; Load dispatches on them, and KindState writes are the only
    /// ones that do not bump Changes.
    /// </summary>
    const int KindItem = 1;
    const int KindTemplate = 2;
    const int KindFolder = 3;
    const int KindState = 4;
    /// <summary>
    /// Reserved record id for the recent list; Sanitize drops imported entries that use it, so a
    /// backup can never overwrite this record.
    /// </summary>
    const string RecentId = "recent";
    const int RecentMax = 50;
    /// <summary>
    /// Number of consecutive wrong passwords allowed before each further failure sets a lockout.
    /// </summary>
    const int FreeAttempts = 5;
    /// <summary>
    /// Legacy template id that Normalize rewrites to "note" on items and deletes as a stored
    /// template.
    /// </summary>
    const string OldEmptyId = "empty";

    readonly string dbPath = Path.Combine(FileSystem.AppDataDirectory, "vault.db");
    readonly List<VaultItem> items = [];
    readonly List<ItemTemplate> templates = [];
    readonly List<VaultFolder> folders = [];
    /// <summary>
    /// Item ids, most recent first, capped at RecentMax; reassigned by Lock and Load rather than
    /// cleared in place.
    /// </summary>
    List<string> recent = [];
    /// <summary>
    /// The data key while unlocked; null means locked, and Lock wipes the array before dropping it.
    /// </summary>
    byte[]? key;

    public bool IsUnlocked => key != null;
    /// <summary>
    /// A file without a wrap_pwd row counts as not created.
    /// </summary>
    public bool IsCreated => File.Exists(dbPath) && GetMeta("wrap_pwd") != null;
    public IReadOnlyList<VaultItem> Items => items;
    public IReadOnlyList<VaultFolder> Folders => folders;
    /// <summary>
    /// Built-ins come first in their fixed order, each replaced by a stored template with the same
    /// id if one exists; custom templates follow, sorted by name. For example, after a built-in
    /// "note" is edited and saved, GetTemplate("note") returns the stored version.
    /// </summary>
    public IEnumerable<ItemTemplate> Templates => BuiltInTemplates.All
        .Select(b => templates.FirstOrDefault(t => t.Id == b.Id) ?? b)
        .Concat(CustomTemplates);
    public IEnumerable<ItemTemplate> CustomTemplates =>
        templates.Where(t => !t.BuiltIn).OrderBy(t => t.Name, NameOrder.Instance);

    /// <summary>
    /// A built-in counts as modified once a record with its id is stored.
    /// </summary>
    public bool IsTemplateModified(string id) =>
        BuiltInTemplates.IsBuiltIn(id) && templates.Any(t => t.Id == id);
    public ItemTemplate? GetTemplate(string id) => Templates.FirstOrDefault(t => t.Id == id);
    public VaultItem? GetItem(string id) => items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Deletes any existing file and writes, in one transaction, the format version, the KDF
    /// parameters, the data key encrypted under the password key, and a check blob of fixed text
    /// encrypted under the data key, which UnlockWithKey uses to test a key. The derived key is
    /// wiped even if writing fails.
    /// </summary>
    public async Task CreateAsync(string password)
    {
        var kdf = Crypto.NewKdf();
        var tmp = await Crypto.DeriveKeyAsync(password, kdf);
        var dek = RandomNumberGenerator.GetBytes(Crypto.KeySize);
        try
        {
            if (File.Exists(dbPath)) File.Delete(dbPath);
            using var db = Open();
            using var tr = db.BeginTransaction();
            SetMeta(db, "version", Encoding.UTF8.GetBytes("1"));
            SetMeta(db, "kdf", JsonSerializer.SerializeToUtf8Bytes(kdf, JsonCtx.Default.KdfParams));
            SetMeta(db, "wrap_pwd", Crypto.Encrypt(tmp, dek, "dek"));
            SetMeta(db, "check", Crypto.Encrypt(dek, Encoding.UTF8.GetBytes("Elbelio"), "check"));
            tr.Commit();
        }
        finally { Crypto.Wipe(tmp); }
        // Lock clears any lists and key left from a previous vault; the new data key then becomes
        // the live key of an empty vault.
        Lock();
        key = dek;
    }

    public async Task<UnlockResult> UnlockAsync(string password)
    {
        // Records are loaded only when the password unwrapped the key; otherwise the status alone
        // is returned.
        var (result, dek) = await CheckPasswordAsync(password);
        if (dek != null) Load(dek);
        return result;
    }

    public static string LockoutText(TimeSpan wait) =>
        $"Слишком много попыток. Подождите {Math.Ceiling(wait.TotalSeconds)} с";

    /// <summary>
    /// Returns the status plus the unwrapped data key on success; the caller owns that array and
    /// must either keep it as the live key or wipe it.
    /// </summary>
    async Task<(UnlockResult, byte[]?)> CheckPasswordAsync(string password)
    {
        var wait = LockoutLeft();
        // While locked out, no key is derived and the failure counter is not advanced.
        if (wait > TimeSpan.Zero) return (new UnlockResult(UnlockStatus.LockedOut, wait), null);
        var dek = await TryUnwrapAsync(password);
        if (dek == null)
        {
            // The counter lives in Meta, so restarting the app does not reset it.
            var fails = GetInt("fail_count") + 1;
            SetInt("fail_count", fails);
            if (fails >= FreeAttempts)
            {
                // Lockout is 30 s at the fifth failure and doubles with each failure after it: 5 →
                // 30 s, 6 → 60 s, 9 → 480 s; at 10 failures 960 s is capped to 900 s, and it stays
                // there.
                var delay = TimeSpan.FromSeconds(Math.Min(
                    30d * Math.Pow(2d, fails - FreeAttempts),
                    900d));
                SetLong("fail_until", (DateTime.UtcNow + delay).Ticks);
                return (new UnlockResult(UnlockStatus.LockedOut, delay), null);
            }
            return (new UnlockResult(UnlockStatus.WrongPassword, default), null);
        }
        // A correct password clears both the counter and the lockout deadline.
        SetInt("fail_count", 0);
        SetLong("fail_until", 0L);
        return (new UnlockResult(UnlockStatus.Ok, default), dek);
    }

    /// <summary>
    /// Accepts a data key obtained elsewhere and tests it by decrypting the check blob, where a
    /// wrong key throws CryptographicException. No lockout is checked or counted here, and a
    /// success resets the counters just like a correct password.
    /// </summary>
    public bool UnlockWithKey(byte[] dek)
    {
        try { Crypto.Decrypt(dek, GetMeta("check")!, "check"); }
        catch (CryptographicException) { return false; }
        SetInt("fail_count", 0);
        SetLong("fail_until", 0L);
        Load(dek);
        return true;
    }

    public TimeSpan LockoutLeft()
    {
        // The deadline is stored as UTC ticks; the reset value 0 becomes year 1, so the difference
        // is negative and clamps to zero.
        var wait = new DateTime(GetLong("fail_until"), DateTimeKind.Utc) - DateTime.UtcNow;
        return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
    }

    /// <summary>
    /// Only memory is cleared; the file is untouched. Changes is bumped so observers see that the
    /// lists were emptied.
    /// </summary>
    public void Lock()
    {
        Crypto.Wipe(key);
        key = null;
        items.Clear();
        templates.Clear();
        folders.Clear();
        recent = [];
        Changes++;
    }

    /// <summary>
    /// Goes through the same counting and lockout as unlocking, but discards the key and leaves the
    /// vault state unchanged.
    /// </summary>
    public async Task<UnlockResult> VerifyPasswordAsync(string password)
    {
        var (result, dek) = await CheckPasswordAsync(password);
        Crypto.Wipe(dek);
        return result;
    }

    /// <summary>
    /// Only the KDF parameters and the wrapped key are rewritten, with a fresh KDF, while the data
    /// key stays the same, so no record needs re-encrypting. The unwrapped key is a separate array
    /// from the live key, so wiping it does not lock the vault.
    /// </summary>
    public async Task<UnlockResult> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        var (check, dek) = await CheckPasswordAsync(oldPassword);
        if (dek == null) return check;
        var kdf = Crypto.NewKdf();
        var tmp = await Crypto.DeriveKeyAsync(newPassword, kdf);
        try
        {
            using var db = Open();
            using var tr = db.BeginTransaction();
            SetMeta(db, "kdf", JsonSerializer.SerializeToUtf8Bytes(kdf, JsonCtx.Default.KdfParams));
            SetMeta(db, "wrap_pwd", Crypto.Encrypt(tmp, dek, "dek"));
            tr.Commit();
        }
        finally { Crypto.Wipe(tmp); Crypto.Wipe(dek); }
        return check;
    }

    /// <summary>
    /// Returns a copy, so the caller can wipe it without affecting the live key; throws when
    /// locked.
    /// </summary>
    public byte[] GetKeyCopy() => (byte[])(key ?? throw new InvalidOperationException("Хранилище заблокировано")).Clone();

    /// <summary>
    /// Opaque bytes stored under wrap_bio and never interpreted here; assigning null deletes the
    /// row, and reading returns null when the file is missing.
    /// </summary>
    public byte[]? BioBlob
    {
        get => GetMeta("wrap_bio");
        set
        {
            using var db = Open();
            if (value == null) Exec(db, "delete from Meta where Key = 'wrap_bio'");
            else SetMeta(db, "wrap_bio", value);
        }
    }

    public void Wipe()
    {
        Lock();
        // Connection pools are cleared before the file is deleted.
        SqliteConnection.ClearAllPools();
        if (File.Exists(dbPath)) File.Delete(dbPath);
    }

    /// <summary>
    /// Connection of the outermost running Batch; WriteRecord and DeleteRecord use it instead of
    /// opening their own.
    /// </summary>
    SqliteConnection? batch;
    /// <summary>
    /// Set while Reload runs, so a failure inside its Load does not trigger another reload.
    /// </summary>
    bool reloading;

    /// <summary>
    /// A nested call simply runs inside the outer transaction. If the action throws, the
    /// transaction is disposed without a commit, and the lists, which may already have been changed
    /// in memory, are reloaded from the file so they match it again before the exception is
    /// rethrown.
    /// </summary>
    public void Batch(Action action)
    {
        if (batch != null) { action(); return; }
        try
        {
            using var db = Open();
            using var tr = db.BeginTransaction();
            batch = db;
            try { action(); tr.Commit(); }
            finally { batch = null; }
        }
        catch when (!reloading)
        {
            Reload();
            throw;
        }
    }

    /// <summary>
    /// Load is given a clone because its Lock wipes the current key array. Errors are swallowed so
    /// that the original exception from Batch is the one that propagates.
    /// </summary>
    void Reload()
    {
        if (key == null) return;
        reloading = true;
        try { Load((byte[])key.Clone()); }
        catch (Exception) { }
        finally { reloading = false; }
    }

    /// <summary>
    /// Created is stamped only on the first save; both stamps use local time.
    /// </summary>
    public void SaveItem(VaultItem item)
    {
        var now = DateTime.Now;
        if (item.Created == default) item.Created = now;
        item.Updated = now;
        WriteItem(item);
    }

    /// <summary>
    /// Bumped by every non-state record write, by every delete (even one that matches nothing) and
    /// by Lock, so callers can compare values to detect changes.
    /// </summary>
    public int Changes { get; private set; }

    /// <summary>
    /// Matches password fields whose value equals oldValue exactly and returns the number of items
    /// changed, not fields. For example, one item holding two matching fields counts as 1, and an
    /// unlisted id is ignored.
    /// </summary>
    public int ReplacePassword(IReadOnlyCollection<string> itemIds, string oldValue, string newValue)
    {
        var count = 0;
        var now = DateTime.Now;
        Batch(() =>
        {
            // The snapshot list is needed because SaveItem replaces elements of items while the
            // loop runs.
            foreach (var item in items.Where(i => itemIds.Contains(i.Id)).ToList())
            {
                var fields = item.Fields.Where(f => f.Type == FieldType.Password && f.Value == oldValue).ToList();
                if (fields.Count == 0) continue;
                foreach (var f in fields)
                {
                    // The previous value, change time and history are captured before overwriting,
                    // because Track receives the prior state.
                    var old = new VaultField { Value = f.Value, Changed = f.Changed, History = f.History };
                    f.Value = newValue;
                    f.Track(old, now);
                }
                SaveItem(item);
                count++;
            }
        });
        return count;
    }

    /// <summary>
    /// Only items whose flag actually differs are saved, so the rest keep their Updated time.
    /// </summary>
    public void SetSkipCheck(IReadOnlyCollection<string> itemIds, bool skip)
        => Batch(() =>
        {
            foreach (var item in items.Where(i => itemIds.Contains(i.Id) && i.SkipCheck != skip).ToList())
            {
                item.SkipCheck = skip;
                SaveItem(item);
            }
        });

    /// <summary>
    /// Also drops the id from the recent list in memory; the stored recent record is rewritten only
    /// by the next TouchRecent.
    /// </summary>
    public void DeleteItem(string id)
    {
        DeleteRecord(id);
        items.RemoveAll(i => i.Id == id);
        recent.Remove(id);
    }

    public void MoveItem(VaultItem item, string folderId)
    {
        // Moving to the current folder writes nothing and keeps Updated.
        if (item.FolderId == folderId) return;
        item.FolderId = folderId;
        SaveItem(item);
    }

    /// <summary>
    /// Deep-copies through JSON, then gives the copy a new id and a reset Created so SaveItem
    /// stamps it. The " (копия)" suffix is added only when the copy lands in the same folder.
    /// </summary>
    public VaultItem CopyItem(VaultItem item, string folderId)
    {
        var copy = Clone(item);
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Created = default;
        if (folderId == item.FolderId) copy.Title += " (копия)";
        copy.FolderId = folderId;
        SaveItem(copy);
        return copy;
    }

    public static VaultItem Clone(VaultItem item) =>
        JsonSerializer.Deserialize(JsonSerializer.SerializeToUtf8Bytes(item, JsonCtx.Default.VaultItem),
            JsonCtx.Default.VaultItem)!;

    public void TouchRecent(string itemId)
    {
        // Returns early when the item is already first, which avoids a write; the stored list is a
        // KindState record, so it does not bump Changes.
        if (recent.Count > 0 && recent[0] == itemId) return;
        recent.Remove(itemId);
        recent.Insert(0, itemId);
        if (recent.Count > RecentMax) recent.RemoveRange(RecentMax, recent.Count - RecentMax);
        WriteRecord(RecentId, KindState,
            JsonSerializer.SerializeToUtf8Bytes(recent, JsonCtx.Default.ListString));
    }

    /// <summary>
    /// Ids whose items no longer exist are skipped, so fewer than count items can come back.
    /// </summary>
    public IEnumerable<VaultItem> Recent(int count) =>
        recent.Select(GetItem).Where(i => i != null).Take(count)!;

    /// <summary>
    /// The empty id is the root, which has no folder object.
    /// </summary>
    public VaultFolder? GetFolder(string id) => id == "" ? null : folders.FirstOrDefault(f => f.Id == id);

    public IEnumerable<VaultFolder> SubFolders(string parentId) =>
        folders.Where(f => f.ParentId == parentId).OrderBy(f => f.Name, NameOrder.Instance);

    public IEnumerable<VaultItem> ItemsIn(string folderId) =>
        items.Where(i => i.FolderId == folderId);

    /// <summary>
    /// Walks parent links upward and inserts each folder at the front, so the result runs from root
    /// to target. An unknown id gives an empty list, and the 64-step cap ends the walk if the
    /// parent links form a loop.
    /// </summary>
    public List<VaultFolder> PathTo(string folderId)
    {
        List<VaultFolder> path = [];
        for (var f = GetFolder(folderId); f != null && path.Count < 64; f = GetFolder(f.ParentId))
            path.Insert(0, f);
        return path;
    }

    public string PathText(string folderId) => string.Join(" › ", PathTo(folderId).Select(f => f.Name));

    /// <summary>
    /// Grows the set until a full pass over folders adds nothing, so the order of folders does not
    /// matter. The start id is always included, even if no such folder exists, and for "" the set
    /// covers every folder reachable from the root.
    /// </summary>
    public HashSet<string> Subtree(string folderId)
    {
        HashSet<string> ids = [folderId];
        var grew = true;
        while (grew)
        {
            grew = false;
            foreach (var f in folders)
                if (ids.Contains(f.ParentId) && ids.Add(f.Id)) grew = true;
        }
        return ids;
    }

    /// <summary>
    /// Counts items in the folder and all of its descendants.
    /// </summary>
    public int CountItems(string folderId)
    {
        var ids = Subtree(folderId);
        return items.Count(i => ids.Contains(i.FolderId));
    }

    /// <summary>
    /// Looks only at direct children, both items and folders.
    /// </summary>
    public bool IsEmpty(string folderId)
        => !items.Any(i => i.FolderId == folderId) && !folders.Any(f => f.ParentId == folderId);

    public void SaveFolder(VaultFolder folder)
    {
        folder.Updated = DateTime.Now;
        WriteFolder(folder);
    }

    /// <summary>
    /// Names are compared case-insensitively under the current culture; a new folder is saved only
    /// when no sibling matches.
    /// </summary>
    public VaultFolder EnsureFolder(string parentId, string name)
    {
        var existing = folders.FirstOrDefault(x => x.ParentId == parentId &&
            string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null) return existing;
        existing = new VaultFolder { Name = name, ParentId = parentId };
        SaveFolder(existing);
        return existing;
    }

    /// <summary>
    /// With content, every item in the subtree and every folder record in it are deleted. Without
    /// content, child folders and items move up to the deleted folder's parent. Both cases run in
    /// one batch, so a failure leaves the file and lists unchanged.
    /// </summary>
    public void DeleteFolder(string id, bool withContent)
    {
        var folder = GetFolder(id);
        if (folder == null) return;
        Batch(() =>
        {
            if (withContent)
            {
                var ids = Subtree(id);
                foreach (var item in items.Where(i => ids.Contains(i.FolderId)).ToList()) DeleteItem(item.Id);
                foreach (var fid in ids)
                {
                    DeleteRecord(fid);
                    folders.RemoveAll(f => f.Id == fid);
                }
            }
            else
            {
                foreach (var sub in folders.Where(f => f.ParentId == id).ToList())
                {
                    sub.ParentId = folder.ParentId;
                    SaveFolder(sub);
                }
                foreach (var item in items.Where(i => i.FolderId == id).ToList())
                    MoveItem(item, folder.ParentId);
                DeleteRecord(id);
                folders.RemoveAll(f => f.Id == id);
            }
        });
    }

    public bool MoveFolder(VaultFolder folder, string parentId)
    {
        // A move into the folder itself or any descendant would create a parent cycle, so it is
        // refused; moving to the current parent counts as success.
        if (Subtree(folder.Id).Contains(parentId)) return false;
        if (folder.ParentId == parentId) return true;
        folder.ParentId = parentId;
        SaveFolder(folder);
        return true;
    }

    public bool CopyFolder(VaultFolder folder, string parentId)
    {
        // Same cycle check as MoveFolder; it also keeps the new copy outside the source tree that
        // is being walked.
        if (Subtree(folder.Id).Contains(parentId)) return false;
        Batch(() => CopyFolderCore(folder, parentId,
            folder.ParentId == parentId ? folder.Name + " (копия)" : folder.Name));
        return true;
    }

    /// <summary>
    /// Recursion reads children of the source folder, never of the copy, so the new folders are not
    /// copied again; only the top copy gets the renamed title.
    /// </summary>
    void CopyFolderCore(VaultFolder folder, string parentId, string name)
    {
        var copy = new VaultFolder { Name = name, ParentId = parentId, Icon = folder.Icon, Color = folder.Color };
        SaveFolder(copy);
        foreach (var item in ItemsIn(folder.Id).ToList())
        {
            var clone = Clone(item);
            clone.Id = Guid.NewGuid().ToString("N");
            clone.Created = default;
            clone.FolderId = copy.Id;
            SaveItem(clone);
        }
        foreach (var sub in SubFolders(folder.Id).ToList()) CopyFolderCore(sub, copy.Id, sub.Name);
    }

    /// <summary>
    /// Stored templates include both edited built-ins and custom ones; the list entry is replaced
    /// by id.
    /// </summary>
    public void SaveTemplate(ItemTemplate template)
    {
        template.Updated = DateTime.Now;
        WriteRecord(template.Id, KindTemplate,
            JsonSerializer.SerializeToUtf8Bytes(template, JsonCtx.Default.ItemTemplate));
        templates.RemoveAll(t => t.Id == template.Id);
        templates.Add(template);
    }

    public void DeleteTemplate(string id)
    {
        // Deleting an edited built-in makes Templates fall back to the built-in definition.
        DeleteRecord(id);
        templates.RemoveAll(t => t.Id == id);
    }

    /// <summary>
    /// Encrypts the JSON of all items, templates and folders directly under a key derived from the
    /// given password with fresh KDF parameters; the recent list is not included.
    /// </summary>
    public async Task<byte[]> ExportAsync(string password)
    {
        var payload = new BackupPayload { Items = items.ToList(), Templates = templates.ToList(), Folders = folders.ToList() };
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload, JsonCtx.Default.BackupPayload);
        var kdf = Crypto.NewKdf();
        var key = await Crypto.DeriveKeyAsync(password, kdf);
        try
        {
            var file = new BackupFile
            {
                Created = DateTime.Now,
                Kdf = kdf,
                Data = Convert.ToBase64String(Crypto.Encrypt(key, plain, "backup"))
            };
            return JsonSerializer.SerializeToUtf8Bytes(file, JsonCtx.Default.BackupFile);
        }
        finally { Crypto.Wipe(key); Crypto.Wipe(plain); }
    }

    /// <summary>
    /// Encrypts under the live data key and embeds the vault's current KDF parameters and wrapped
    /// key as Version 3. The file can then be opened either by an unlocked vault with the same data
    /// key (no password) or with the vault password that was current when it was written.
    /// </summary>
    public byte[] AutoBackupData()
    {
        if (key == null) throw new InvalidOperationException("Хранилище заблокировано");
        var payload = new BackupPayload { Items = items.ToList(), Templates = templates.ToList(), Folders = folders.ToList() };
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload, JsonCtx.Default.BackupPayload);
        try
        {
            var file = new BackupFile
            {
                Version = 3,
                Created = DateTime.Now,
                Kdf = JsonSerializer.Deserialize(GetMeta("kdf")!, JsonCtx.Default.KdfParams),
                Wrap = Convert.ToBase64String(GetMeta("wrap_pwd")!),
                Data = Convert.ToBase64String(Crypto.Encrypt(key, plain, "backup"))
            };
            return JsonSerializer.SerializeToUtf8Bytes(file, JsonCtx.Default.BackupFile);
        }
        finally { Crypto.Wipe(plain); }
    }

    /// <summary>
    /// Returns null when decryption fails, or when no password is given and the file has no wrap or
    /// the vault is locked. Malformed files raise InvalidDataException.
    /// </summary>
    public async Task<ImportResult?> ImportAsync(byte[] data, string? password, bool replace = false)
    {
        BackupFile? file;
        try { file = JsonSerializer.Deserialize(data, JsonCtx.Default.BackupFile); }
        catch (JsonException) { file = null; }

        // Files with format "Elbelio" or "PassWallet" are both accepted; an empty Data field is
        // rejected as not a backup.
        if (file == null || !(file.Format is "Elbelio" or "PassWallet") || file.Data == "")
            throw new InvalidDataException("Файл не является резервной копией Elbelio");
        if (file.Version > 3)
            throw new InvalidDataException("Копия сделана более новой версией программы");
        // KDF bounds are checked only when a password will be run through the file's parameters,
        // which limits the cost of a derivation on an arbitrary file.
        if (password != null && !IsSaneKdf(file.Kdf))
            throw new InvalidDataException("Резервная копия повреждена");

        byte[]? bkey = null;
        byte[] plain;
        try
        {
            if (password == null)
            {
                // Without a password, the current data key is used, so this succeeds only if the
                // backup was made from a vault with the same data key.
                if (file.Wrap == null || key == null) return null;
                plain = Crypto.Decrypt(key, Convert.FromBase64String(file.Data), "backup");
            }
            else if (file.Wrap != null)
            {
                // Version 3 style: the password key unwraps the backup's data key, which then
                // decrypts the payload.
                var k = await Crypto.DeriveKeyAsync(password, file.Kdf);
                try { bkey = Crypto.Decrypt(k, Convert.FromBase64String(file.Wrap), "dek"); }
                finally { Crypto.Wipe(k); }
                plain = Crypto.Decrypt(bkey, Convert.FromBase64String(file.Data), "backup");
            }
            else
            {
                // Password-only style: the derived key decrypts the payload directly.
                bkey = await Crypto.DeriveKeyAsync(password, file.Kdf);
                plain = Crypto.Decrypt(bkey, Convert.FromBase64String(file.Data), "backup");
            }
        }
        catch (CryptographicException) { return null; }
        catch (FormatException) { throw new InvalidDataException("Резервная копия повреждена"); }
        finally { Crypto.Wipe(bkey); }

        BackupPayload payload;
        // A JSON null payload becomes an empty one.
        try { payload = Sanitize(JsonSerializer.Deserialize(plain, JsonCtx.Default.BackupPayload) ?? new()); }
        catch (JsonException) { throw new InvalidDataException("Резервная копия повреждена"); }
        finally { Crypto.Wipe(plain); }

        if (replace) return Replace(payload);

        var added = 0;
        var updated = 0;
        var skipped = 0;
        Batch(() =>
        {
            // Templates, folders and items are each written only when the local copy is missing or
            // has an older Updated and no record of another kind uses the id. Only items are
            // counted, for example a local item edited later than the backup's is counted as
            // skipped. Normalize runs afterwards to re-root folders and items whose parents were
            // not imported.
            foreach (var t in payload.Templates)
            {
                var cur = templates.FirstOrDefault(x => x.Id == t.Id);
                if (cur != null && cur.Updated >= t.Updated) continue;
                if (IdTakenByOther(t.Id, KindTemplate)) continue;
                WriteRecord(t.Id, KindTemplate, JsonSerializer.SerializeToUtf8Bytes(t, JsonCtx.Default.ItemTemplate));
                templates.RemoveAll(x => x.Id == t.Id);
                templates.Add(t);
            }
            foreach (var f in payload.Folders)
            {
                var cur = GetFolder(f.Id);
                if (cur != null && cur.Updated >= f.Updated) continue;
                if (IdTakenByOther(f.Id, KindFolder)) continue;
                WriteFolder(f);
            }
            foreach (var item in payload.Items)
            {
                var cur = GetItem(item.Id);
                // && binds tighter than ||, so the item is skipped if the local copy is not older
                // or the id belongs to another kind.
                if (cur != null && cur.Updated >= item.Updated || IdTakenByOther(item.Id, KindItem))
                    skipped++;
                else
                {
                    WriteItem(item);
                    if (cur == null) added++; else updated++;
                }
            }
            Normalize();
        });
        return new(added, updated, skipped);
    }

    /// <summary>
    /// Deletes every loaded item, folder and template record, keeping the recent state record, then
    /// writes the payload. Only the item count is reported as added.
    /// </summary>
    ImportResult Replace(BackupPayload payload)
    {
        Batch(() =>
        {
            foreach (var id in items.Select(i => i.Id).Concat(folders.Select(f => f.Id)).Concat(templates.Select(t => t.Id)).ToList())
                DeleteRecord(id);
            items.Clear();
            folders.Clear();
            templates.Clear();
            foreach (var t in payload.Templates)
            {
                WriteRecord(t.Id, KindTemplate, JsonSerializer.SerializeToUtf8Bytes(t, JsonCtx.Default.ItemTemplate));
                templates.Add(t);
            }
            foreach (var f in payload.Folders) WriteFolder(f);
            foreach (var item in payload.Items) WriteItem(item);
            Normalize();
        });
        return new(payload.Items.Count, 0, 0);
    }

    /// <summary>
    /// True when the id is used in memory by a record of a different kind; Records has one Id key
    /// for all kinds, so writing it would overwrite that record.
    /// </summary>
    bool IdTakenByOther(string id, int kind)
        => !((kind == KindItem || GetItem(id) == null) &&
             (kind == KindFolder || GetFolder(id) == null) &&
             (kind == KindTemplate || !templates.Any(t => t.Id == id)));

    /// <summary>
    /// Drops null entries and those with an empty, reserved or duplicate id, where duplicates are
    /// checked across all three lists, so the first one in template, folder, item order wins.
    /// Non-template entries with a built-in template id are also dropped. Null strings are then
    /// filled with "" so the rest of the class can assume non-null values. For example, if a folder
    /// and an item both use id "x", the item is dropped.
    /// </summary>
    static BackupPayload Sanitize(BackupPayload p)
    {
        HashSet<string> ids = [];
        BackupPayload r = new()
        {
            Templates = (p.Templates ?? []).Where(t => t != null && Taken(t.Id, true)).ToList(),
            Folders = (p.Folders ?? []).Where(f => f != null && Taken(f.Id, false)).ToList(),
            Items = (p.Items ?? []).Where(i => i != null && Taken(i.Id, false)).ToList()
        };
        // Thanks to short-circuiting, the id is added to the set only when the other checks pass.
        bool Taken(string? id, bool template) =>
            !string.IsNullOrEmpty(id) && id != RecentId && (template || !BuiltInTemplates.IsBuiltIn(id)) && ids.Add(id);
        foreach (var t in r.Templates)
        {
            t.Name ??= ""; t.Icon ??= ""; t.Color ??= "";
            t.Fields = (t.Fields ?? []).Where(f => f != null).ToList();
            foreach (var f in t.Fields) f.Label ??= "";
        }
        foreach (var f in r.Folders) { f.Name ??= ""; f.ParentId ??= ""; f.Icon ??= ""; f.Color ??= ""; }
        foreach (var i in r.Items)
        {
            i.TemplateId ??= ""; i.Title ??= ""; i.Icon ??= ""; i.Color ??= ""; i.FolderId ??= ""; i.Group ??= ""; i.Notes ??= "";
            i.Fields = (i.Fields ?? []).Where(f => f != null).ToList();
            foreach (var f in i.Fields)
            {
                f.Label ??= ""; f.Value ??= "";
                // History may stay null; only its null entries are removed.
                f.History = f.History?.Where(h => h != null).ToList();
                foreach (var h in f.History ?? []) h.Value ??= "";
            }
        }
        return r;
    }

    /// <summary>
    /// Bounds on memory, iterations and parallelism for KDF parameters read from a backup file.
    /// </summary>
    static bool IsSaneKdf(KdfParams? k) => k != null &&
        k.MemoryKb is >= 8192 and <= 1048576 &&
        k.Iterations is >= 1 and <= 50 &&
        k.Parallelism is >= 1 and <= 16;

    /// <summary>
    /// Returns null when no vault exists or the password is wrong, which shows up as
    /// CryptographicException.
    /// </summary>
    async Task<byte[]?> TryUnwrapAsync(string password)
    {
        var kdfData = GetMeta("kdf");
        var wrap = GetMeta("wrap_pwd");
        if (kdfData == null || wrap == null) return null;
        var kdf = JsonSerializer.Deserialize(kdfData, JsonCtx.Default.KdfParams);
        var tmp = await Crypto.DeriveKeyAsync(password, kdf!);
        try { return Crypto.Decrypt(tmp, wrap, "dek"); }
        catch (CryptographicException) { return null; }
        finally { Crypto.Wipe(tmp); }
    }

    /// <summary>
    /// Takes ownership of dek. Each record is decrypted with "kind:id" as the third argument,
    /// matching WriteRecord, so a record whose Id or Kind has changed fails to decrypt. Records
    /// that fail to decrypt or parse are skipped silently, and unknown kinds are ignored.
    /// </summary>
    void Load(byte[] dek)
    {
        Lock();
        key = dek;
        using (var db = Open())
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select Id, Kind, Data from Records";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                var kind = reader.GetInt32(1);
                try
                {
                    var plain = Crypto.Decrypt(dek, (byte[])reader[2], $"{kind}:{id}");
                    switch (kind)
                    {
                        case KindItem:
                            items.Add(JsonSerializer.Deserialize(plain, JsonCtx.Default.VaultItem)!);
                            break;
                        case KindTemplate:
                            templates.Add(JsonSerializer.Deserialize(plain, JsonCtx.Default.ItemTemplate)!);
                            break;
                        case KindFolder:
                            folders.Add(JsonSerializer.Deserialize(plain, JsonCtx.Default.VaultFolder)!);
                            break;
                        case KindState:
                            if (id == RecentId)
                                recent = JsonSerializer.Deserialize(plain, JsonCtx.Default.ListString) ?? [];
                            break;
                    }
                    Crypto.Wipe(plain);
                }
                catch (Exception) { }
            }
        }
        // Normalize runs only when a legacy form or an orphan is found, so a normal unlock writes
        // nothing.
        if (items.Any(i => i.Group != "" || OldValidUntil(i) || i.TemplateId == OldEmptyId || i.Fields.Any(OldCvv)) ||
            templates.Any(t => t.Id == OldEmptyId || t.Fields.Any(f => OldCvv(f.Type, f.Label))) ||
            HasOrphans())
            Batch(Normalize);
    }

    /// <summary>
    /// Legacy form: a Pin field labelled CVV or CVC in any case; Normalize turns it into Cvv.
    /// </summary>
    static bool OldCvv(FieldType type, string label) =>
        type == FieldType.Pin &&
        (label.Contains("CVV", StringComparison.OrdinalIgnoreCase) || label.Contains("CVC", StringComparison.OrdinalIgnoreCase));

    static bool OldCvv(VaultField f) => OldCvv(f.Type, f.Label);

    /// <summary>
    /// An orphan is an item or folder whose parent folder id is set but not loaded.
    /// </summary>
    bool HasOrphans()
    {
        var ids = folders.Select(f => f.Id).ToHashSet();
        return items.Any(i => i.FolderId != "" && !ids.Contains(i.FolderId)) ||
               folders.Any(f => f.ParentId != "" && !ids.Contains(f.ParentId));
    }

    /// <summary>
    /// Legacy form: a Date field with this exact label on a "document" item; Normalize turns it
    /// into ValidUntil.
    /// </summary>
    static bool OldValidUntil(VaultItem i) =>
        i.TemplateId == "document" && i.Fields.Any(f => f.Type == FieldType.Date && f.Label == "Действителен до");

    /// <summary>
    /// Migrates the legacy forms, then repairs orphans. Group migration runs before the folder id
    /// set is taken, so folders made by EnsureFolder count as present. Writes go through the open
    /// batch when one exists.
    /// </summary>
    void Normalize()
    {
        foreach (var item in items.Where(i => i.TemplateId == OldEmptyId).ToList())
        {
            item.TemplateId = "note";
            WriteItem(item);
        }
        foreach (var template in templates.Where(t => t.Id == OldEmptyId).ToList())
        {
            DeleteRecord(template.Id);
            templates.Remove(template);
        }
        foreach (var item in items.Where(i => i.Fields.Any(OldCvv)).ToList())
        {
            foreach (var field in item.Fields.Where(OldCvv)) field.Type = FieldType.Cvv;
            WriteItem(item);
        }
        foreach (var template in templates.Where(t => t.Fields.Any(f => OldCvv(f.Type, f.Label))).ToList())
        {
            foreach (var field in template.Fields.Where(f => OldCvv(f.Type, f.Label))) field.Type = FieldType.Cvv;
            WriteRecord(template.Id, KindTemplate, JsonSerializer.SerializeToUtf8Bytes(template, JsonCtx.Default.ItemTemplate));
        }
        foreach (var item in items.Where(OldValidUntil).ToList())
        {
            foreach (var field in item.Fields.Where(f => f.Type == FieldType.Date && f.Label == "Действителен до"))
                field.Type = FieldType.ValidUntil;
            WriteItem(item);
        }
        foreach (var item in items.Where(i => i.Group != "").ToList())
        {
            // Only items with no folder are moved into a root folder named after the trimmed
            // group; the group is cleared either way. Names that differ only by case share one
            // folder.
            if (item.FolderId == "") item.FolderId = EnsureFolder("", item.Group.Trim()).Id;
            item.Group = "";
            WriteItem(item);
        }
        // No folder is removed in the loops below, so this set stays valid; orphans are moved to
        // the root, not deleted.
        var ids = folders.Select(f => f.Id).ToHashSet();
        foreach (var folder in folders.Where(f => f.ParentId != "" && !ids.Contains(f.ParentId)).ToList())
        {
            folder.ParentId = "";
            WriteFolder(folder);
        }
        foreach (var item in items.Where(i => i.FolderId != "" && !ids.Contains(i.FolderId)).ToList())
        {
            item.FolderId = "";
            WriteItem(item);
        }
    }

    /// <summary>
    /// Persists the item, then replaces the in-memory entry with the same id or appends it.
    /// </summary>
    void WriteItem(VaultItem item)
    {
        WriteRecord(item.Id, KindItem, JsonSerializer.SerializeToUtf8Bytes(item, JsonCtx.Default.VaultItem));
        var index = items.FindIndex(i => i.Id == item.Id);
        if (index >= 0) items[index] = item;
        else items.Add(item);
    }

    void WriteFolder(VaultFolder folder)
    {
        WriteRecord(folder.Id, KindFolder, JsonSerializer.SerializeToUtf8Bytes(folder, JsonCtx.Default.VaultFolder));
        var index = folders.FindIndex(f => f.Id == folder.Id);
        if (index >= 0) folders[index] = folder;
        else folders.Add(folder);
    }

    /// <summary>
    /// Throws when locked. The plain buffer is wiped after encryption, so callers must pass a
    /// buffer they do not reuse. Inside a Batch the shared connection is used and left open;
    /// otherwise a connection is opened and disposed.
    /// </summary>
    void WriteRecord(string id, int kind, byte[] plain)
    {
        if (key == null) throw new InvalidOperationException("Хранилище заблокировано");
        if (kind != KindState) Changes++;
        var data = Crypto.Encrypt(key, plain, $"{kind}:{id}");
        Crypto.Wipe(plain);
        var db = batch ?? Open();
        try
        {
            using var cmd = db.CreateCommand();
            // An existing record with the same id is overwritten whatever its kind.
            cmd.CommandText = "insert or replace into Records (Id, Kind, Data) values ($id, $kind, $data)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$kind", kind);
            cmd.Parameters.AddWithValue("$data", data);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            if (db != batch) db.Dispose();
        }
    }

    /// <summary>
    /// Deletes by id regardless of kind.
    /// </summary>
    void DeleteRecord(string id)
    {
        Changes++;
        var db = batch ?? Open();
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "delete from Records where Id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            if (db != batch) db.Dispose();
        }
    }

    SqliteConnection Open()
    {
        // Every call opens a new unpooled connection; secure_delete makes SQLite overwrite deleted
        // content, and the tables are created if missing, so any open works on a fresh file.
        var db = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        db.Open();
        Exec(db, "pragma secure_delete = on");
        Exec(db, "create table if not exists Meta (Key text primary key, Value blob)");
        Exec(db, "create table if not exists Records (Id text primary key, Kind integer not null, Data blob not null)");
        return db;
    }

    static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    byte[]? GetMeta(string name)
    {
        // Checks the file first because Open would create an empty database.
        if (!File.Exists(dbPath)) return null;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select Value from Meta where Key = $k";
        cmd.Parameters.AddWithValue("$k", name);
        // A missing row or a non-blob value gives null.
        return cmd.ExecuteScalar() as byte[];
    }

    /// <summary>
    /// Takes the caller's connection so it can join that caller's transaction.
    /// </summary>
    static void SetMeta(SqliteConnection db, string name, byte[] value)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert or replace into Meta (Key, Value) values ($k, $v)";
        cmd.Parameters.AddWithValue("$k", name);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Numbers are stored as UTF-8 decimal text; a missing or unparseable value reads as 0.
    /// </summary>
    long GetLong(string name)
    {
        var data = GetMeta(name);
        return data != null && long.TryParse(Encoding.UTF8.GetString(data), out var value) ? value : 0L;
    }

    /// <summary>
    /// The cast keeps only the low 32 bits of a larger stored value.
    /// </summary>
    int GetInt(string name) => (int)GetLong(name);

    void SetLong(string name, long value)
    {
        using var db = Open();
        SetMeta(db, name, Encoding.UTF8.GetBytes(value.ToString()));
    }

    void SetInt(string name, int value) => SetLong(name, value);
}
