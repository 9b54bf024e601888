/*
 * Opens or creates a notebook vault from a folder's key file and encrypted database, and exposes
 * the stores built over that database. Create writes a new key file and refuses if one already
 * exists. Open loads the key file, runs a PIN or recovery-code unlock and maps each failure to a
 * status. Both then build the vault, whose constructor opens the database and wires the note,
 * notebook, tag, attachment and backup stores. Key changes alter the loaded key file and save it
 * back. Path helpers convert between notebook ids and "A / B / C" strings for export and import.
 */
using System.IO;
using Privalix.Core.Attachments;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Export;
using Privalix.Core.Model;
using Privalix.Core.Security;

namespace Privalix.Core.Vault;

/// <summary>
/// Bir defter (kasa): klasör + anahtar dosyası + şifreli veritabanı.
/// Bu sınıf uygulamanın tamamına servis veren kapıdır.
/// </summary>
public sealed class PrivalixVault : IDisposable
{
    /// <summary>Bu oturumu tanımlayan kimlik; not kilitlerini bırakmak için.</summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The database is opened before any store is built, and the stores share it. An exception here
    /// propagates: Open reports it as Corrupt, while Create does not catch it.
    /// </summary>
    private PrivalixVault(PrivalixPaths paths, KeyFile keyFile, VaultKeys keys)
    {
        Paths = paths;
        KeyFile = keyFile;
        Keys = keys;
        Database = new PrivalixDatabase(paths, keys);
        Database.Open();
        Notes = new NoteStore(Database);
        Notebooks = new NotebookStore(Database);
        Tags = new TagStore(Database);
        Attachments = new AttachmentStore(Database, keys);
        Backups = new BackupService(Database);
    }

    public PrivalixPaths Paths { get; }
    public KeyFile KeyFile { get; }
    public VaultKeys Keys { get; }
    public PrivalixDatabase Database { get; }

    public NoteStore Notes { get; }
    public NotebookStore Notebooks { get; }
    public TagStore Tags { get; }
    public AttachmentStore Attachments { get; }
    public BackupService Backups { get; }

    // --- Kasa oluşturma / açma --------------------------------------------

    /// <summary>Yeni bir kasa kurar. Kurtarma kodu <paramref name="recoveryCode"/> çıkış parametresinde döner.</summary>
    public static VaultOpenResult Create(
        PrivalixPaths paths,
        string pin,
        out string recoveryCode,
        Argon2Params? kdf = null)
    {
        // A null master key makes the overload below create a fresh key and seed the starter note.
        return Create(paths, pin, out recoveryCode, null, kdf);
    }

    /// <summary>
    /// Mevcut bir ana anahtarla yeni bir kasa kurar (örn. çift kasa yapısı: kişisel/iş).
    /// Aynı <paramref name="existingMasterKey"/> paylaşılır; her kasa kendi PIN'iyle açılır.
    /// </summary>
    public static VaultOpenResult Create(
        PrivalixPaths paths,
        string pin,
        out string recoveryCode,
        byte[]? existingMasterKey,
        Argon2Params? kdf = null)
    {
        // The out parameter must be assigned before the early return, so callers get an empty code
        // when the folder already has a vault.
        recoveryCode = "";
        paths.EnsureFolders();
        // An existing key file is never overwritten. The Corrupt status carries a message pointing
        // the user to open the vault instead.
        if (File.Exists(paths.KeyFile))
            return new VaultOpenResult(VaultOpenStatus.Corrupt, null,
                "Bu klasörde zaten bir defter var. Yeni kasa kurmak yerine mevcut kasayı açın.");

        NewVaultResult created = VaultKeyManager.Create(pin, existingMasterKey, kdf);
        // The key file is written before the database is created. If the constructor throws
        // afterwards, the file stays and a later Create takes the early return above.
        created.KeyFile.Save(paths.KeyFile);

        recoveryCode = created.RecoveryCodeForDisplay;
        var vault = new PrivalixVault(paths, created.KeyFile, created.Keys);
        // A vault that shares an existing master key gets no starter content.
        if (existingMasterKey == null) // yeni bir ilk kasaysa başlangıç içeriği koy
            vault.SeedStarterContent();
        return new VaultOpenResult(VaultOpenStatus.Opened, vault, null);
    }

    public static VaultOpenResult OpenWithPin(PrivalixPaths paths, string pin)
        => Open(paths, kf => VaultKeyManager.UnlockWithPin(kf, pin));

    public static VaultOpenResult OpenWithRecoveryCode(PrivalixPaths paths, string recoveryCode)
        => Open(paths, kf => VaultKeyManager.UnlockWithRecoveryCode(kf, recoveryCode));

    private static VaultOpenResult Open(PrivalixPaths paths, Func<KeyFile, UnlockResult> unlock)
    {
        // A missing key file is the only case reported as NoVault.
        if (!File.Exists(paths.KeyFile))
            return new VaultOpenResult(VaultOpenStatus.NoVault, null, "Bu klasörde defter bulunamadı.");
        KeyFile keyFile;
        // Any exception from loading, such as an I/O or format error, becomes Corrupt with the
        // exception message appended.
        try { keyFile = KeyFile.Load(paths.KeyFile); }
        catch (Exception ex)
        {
            return new VaultOpenResult(VaultOpenStatus.Corrupt, null, "Anahtar dosyası okunamadı: " + ex.Message);
        }

        UnlockResult result = unlock(keyFile);
        // A failed unlock and a success without keys both map to WrongPin with no message, for the
        // PIN and recovery-code paths alike.
        if (!result.Success || result.Keys == null)
            return new VaultOpenResult(VaultOpenStatus.WrongPin, null, null);

        // Errors opening the database after a successful unlock are reported as Corrupt rather
        // than WrongPin.
        try
        {
            var vault = new PrivalixVault(paths, keyFile, result.Keys);
            return new VaultOpenResult(VaultOpenStatus.Opened, vault, null);
        }
        catch (Exception ex)
        {
            return new VaultOpenResult(VaultOpenStatus.Corrupt, null, "Veritabanı açılamadı: " + ex.Message);
        }
    }

    // --- Anahtar yönetimi ---------------------------------------------------

    public void ChangePin(string newPin)
    {
        // The loaded key file is changed first, using the unlocked keys. Only the save that
        // follows makes the new PIN take effect on disk.
        VaultKeyManager.ChangePin(KeyFile, Keys, newPin);
        KeyFile.Save(Paths.KeyFile);
    }

    public string RegenerateRecoveryCode()
    {
        // The new code is returned to the caller only after the updated key file has been saved.
        string code = VaultKeyManager.RegenerateRecoveryCode(KeyFile, Keys);
        KeyFile.Save(Paths.KeyFile);
        return code;
    }

    // --- Not defteri yolu ---------------------------------------------------

    /// <summary>Not defterinin yolu ("A / B / C" biçiminde kök-&gt;yaprak).</summary>
    public string NotebookPath(string? notebookId)
    {
        // Null or empty ids, meaning a note outside any notebook, yield an empty path.
        if (string.IsNullOrEmpty(notebookId)) return "";
        // All notebooks are loaded once and keyed by Id, so each step up the tree is a dictionary
        // lookup.
        Dictionary<string, Notebook> all = Notebooks.GetAll().ToDictionary(n => n.Id);
        var parts = new List<string>();
        string? cur = notebookId;
        // The guard caps the walk at 32 steps, so a ParentId cycle cannot loop forever. In deeper
        // chains the parts nearest the root are dropped. An unknown parent id ends the walk early.
        // Example: 2024 (parent İş, whose parent is Genel, a root) gives ["2024"], then
        // ["İş","2024"], then ["Genel","İş","2024"], then stops on a null parent, returning "Genel
        // / İş / 2024".
        int guard = 0;
        while (cur != null && all.TryGetValue(cur, out Notebook? nb) && guard++ < 32)
        {
            parts.Insert(0, nb.Name);
            cur = nb.ParentId;
        }
        return string.Join(" / ", parts);
    }

    /// <summary>Defter yolunu (gerekirse oluşturarak) çözer ve son defterin kimliğini döndürür.</summary>
    public string? EnsureNotebookPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Parts are split on '/', trimmed, and empty parts dropped, so "İş / 2024" and
        // "/İş//2024/" both give ["İş","2024"].
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A path made only of slashes and spaces, such as "/ /", has no parts.
        if (parts.Length == 0) return null;
        List<Notebook> all = Notebooks.GetAll().ToList();
        string? parentId = null;
        foreach (string part in parts)
        {
            // Each level matches on the current parent id and the exact, case-sensitive name. If
            // siblings share a name, the first one listed wins.
            Notebook? match = all.FirstOrDefault(
                n => n.ParentId == parentId && string.Equals(n.Name, part, StringComparison.Ordinal));
            if (match == null)
            {
                // A missing level is created under the previous one. The path is therefore always
                // fully resolved, and parents are created before their children.
                match = Notebooks.Create(part, parentId);
                all.Add(match);
            }
            parentId = match.Id;
        }
        // This is the id of the deepest notebook, i.e. the last part.
        return parentId;
    }

    // --- Dışa aktarma için işaretli not setleri ----------------------------

    public IReadOnlyList<NoteExportItem> BuildExportItems(IReadOnlyList<string> noteIds)
    {
        var items = new List<NoteExportItem>(noteIds.Count);
        // Tag ids are resolved to names from one map built up front. Unknown ids map to "" and are
        // filtered out below.
        Dictionary<string, string> tagNames = Tags.GetAllWithCounts()
            .ToDictionary(t => t.Tag.Id, t => t.Tag.Name);
        foreach (string id in noteIds)
        {
            Note? note = Notes.Get(id);
            // Ids with no stored note are skipped, so the list can be shorter than noteIds.
            if (note == null) continue;
            items.Add(new NoteExportItem
            {
                Note = note,
                NotebookPath = NotebookPath(note.NotebookId),
                TagNames = note.TagIds.Select(t => tagNames.GetValueOrDefault(t, "")).Where(n => n.Length > 0).ToList(),
                Attachments = Attachments.GetForNote(id)
            });
        }
        return items;
    }

    // --- İstatistikler ------------------------------------------------------

    public VaultStatistics GetStatistics()
    {
        // Attachment rows are counted in SQL, and the result is cast to int for the record.
        int attachmentCount = (int)Database.Read(c => SqliteHelpers.ExecuteCount(c, "SELECT COUNT(*) FROM Attachments"));
        // Reports 0 bytes when the database file does not exist.
        long dbBytes = File.Exists(Paths.DatabaseFile) ? new FileInfo(Paths.DatabaseFile).Length : 0L;
        return new VaultStatistics(
            ActiveNotes: Notes.CountIn(NoteScope.Active),
            ArchivedNotes: Notes.CountIn(NoteScope.Archived),
            TrashedNotes: Notes.CountIn(NoteScope.Trash),
            Notebooks: Notebooks.GetAll().Count,
            Tags: Tags.GetAllWithCounts().Count,
            Attachments: attachmentCount,
            DatabaseBytes: dbBytes,
            AttachmentBytes: Attachments.TotalBlobBytes(),
            LastBackupAt: Backups.LastBackupAt());
    }

    public sealed record VaultStatistics(
        int ActiveNotes,
        int ArchivedNotes,
        int TrashedNotes,
        int Notebooks,
        int Tags,
        int Attachments,
        long DatabaseBytes,
        long AttachmentBytes,
        DateTimeOffset? LastBackupAt);

    // --- Başlangıç içeriği --------------------------------------------------

    /// <summary>İlk açılışta gelen, silinebilir örnek not.</summary>
    private void SeedStarterContent()
    {
        // Seeding runs in order: root notebook, note in it, body, save, then tags, which SetTags
        // takes by name.
        Notebook defter = Notebooks.Create("Genel");
        Note not = Notes.Create(defter.Id, "Privalix'e hoş geldin");
        not.Body = StarterNote;
        Notes.Save(not);
        Notes.SetTags(not.Id, new[] { "başlangıç" });
    }

    private const string StarterNote = """
        Bu not silinebilir. Aşağıda uygulamanın nasıl çalıştığı özetleniyor.

        ## Arama
        Üstteki arama kutusuna herhangi bir kelime yaz — başlıklar, not içerikleri,
        etiketler ve **eklenmiş PDF/Word/Excel dosyalarının içi** birlikte taranır.
        Türkçe harfler önemsizdir: `sirket` yazınca "Şirket" de bulunur.

        Gelişmiş arama:

        | Yazım | Anlamı |
        |---|---|
        | `fatura ödeme` | iki kelimeyi de içeren notlar |
        | `"gümrük beyannamesi"` | birebir bu ifade |
        | `fatura -taslak` | "fatura" geçen ama "taslak" geçmeyen |
        | `etiket:acil` | belirli etiket |
        | `defter:İş` | belirli not defteri |

        ## Biçimlendirme
        Notlar Markdown ile yazılır; araç çubuğundaki düğmeler veya kısayollar yeter.

        - **kalın**, *eğik*, ~~üstü çizili~~, `kod`
        - [ ] yapılacak madde
        - [x] tamamlanmış madde

        > Alıntı bloğu böyle görünür.

        ## Belge ekleme
        Düzenleyiciye dosya sürükle-bırak yapabilir, panodan görsel yapıştırabilir
        veya araç çubuğundaki ataç düğmesini kullanabilirsin.

        ## Kısayollar
        | Tuş | İşlev |
        |---|---|
        | `Ctrl+N` | Yeni not |
        | `Ctrl+F` | Aramaya git |
        | `Ctrl+S` | Kaydet |
        | `Ctrl+P` | Önizleme aç/kapa |
        | `Ctrl+L` | Ekranı kilitle |
        | `Ctrl+E` | PDF olarak dışa aktar |
        | `Ctrl+D` | Bugünün tarihini ekle |
        """;

    /// <summary>
    /// Locks are released while the database is still open, and the database closes before the keys
    /// are wiped. A failure releasing locks is swallowed so that closing and wiping still run.
    /// </summary>
    public void Dispose()
    {
        // Bu oturumun tuttuğu not kilitleri bırakılsın.
        try { Notes.ReleaseAllLocksForSession(SessionId); } catch { /* kapanışta best-effort */ }
        Database.Dispose();
        Attachments.Wipe();
        Keys.Wipe();
    }
}
