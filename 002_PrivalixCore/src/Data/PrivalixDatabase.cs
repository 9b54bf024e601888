using Privalix.Core.Security;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Data;

/// <summary>
/// SQLite (SQLCipher şifreli) veritabanı bağlantısı ve göç yönetimi.
/// Bağlantı uygulama boyunca tek tutulur; tüm erişim kilitlenerek sıralanır.
/// </summary>
public sealed class PrivalixDatabase : IDisposable
{
    /// <summary>Veritabanı şeması sürümü (PRAGMA user_version).</summary>
    public const int SchemaVersion = 3;
    /// <summary>
    /// Applied as one script whenever the stored user_version is below SchemaVersion. Every
    /// statement uses IF NOT EXISTS or INSERT OR IGNORE, so on a database at version 1 or 2 it adds
    /// only the missing tables and seed rows and leaves existing tables, including their columns,
    /// unchanged.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS Meta (
            Key   TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Notebooks (
            Id        TEXT PRIMARY KEY,
            ParentId  TEXT NULL REFERENCES Notebooks(Id) ON DELETE CASCADE,
            Name      TEXT NOT NULL,
            SortOrder INTEGER NOT NULL DEFAULT 0,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_Notebooks_Parent ON Notebooks(ParentId);

        CREATE TABLE IF NOT EXISTS Notes (
            Id         TEXT PRIMARY KEY,
            NotebookId TEXT NULL REFERENCES Notebooks(Id) ON DELETE SET NULL,
            Title      TEXT NOT NULL DEFAULT '',
            Body       TEXT NOT NULL DEFAULT '',
            IsPinned   INTEGER NOT NULL DEFAULT 0,
            IsArchived INTEGER NOT NULL DEFAULT 0,
            DeletedAt  TEXT NULL,
            Color      TEXT NULL,
            Version    INTEGER NOT NULL DEFAULT 1,
            CreatedAt  TEXT NOT NULL,
            UpdatedAt  TEXT NOT NULL,
            UpdatedBy  TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS IX_Notes_Notebook ON Notes(NotebookId);
        CREATE INDEX IF NOT EXISTS IX_Notes_Updated  ON Notes(UpdatedAt DESC);
        CREATE INDEX IF NOT EXISTS IX_Notes_Deleted  ON Notes(DeletedAt);

        CREATE TABLE IF NOT EXISTS Tags (
            Id       TEXT PRIMARY KEY,
            Name     TEXT NOT NULL,
            NameFold TEXT NOT NULL UNIQUE,
            Color    TEXT NULL
        );

        CREATE TABLE IF NOT EXISTS NoteTags (
            NoteId TEXT NOT NULL REFERENCES Notes(Id) ON DELETE CASCADE,
            TagId  TEXT NOT NULL REFERENCES Tags(Id)  ON DELETE CASCADE,
            PRIMARY KEY (NoteId, TagId)
        );
        CREATE INDEX IF NOT EXISTS IX_NoteTags_Tag ON NoteTags(TagId);

        CREATE TABLE IF NOT EXISTS Attachments (
            Id          TEXT PRIMARY KEY,
            NoteId      TEXT NOT NULL REFERENCES Notes(Id) ON DELETE CASCADE,
            FileName    TEXT NOT NULL,
            MimeType    TEXT NOT NULL DEFAULT 'application/octet-stream',
            SizeBytes   INTEGER NOT NULL DEFAULT 0,
            Sha256      TEXT NOT NULL,
            TextContent TEXT NULL,
            CreatedAt   TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_Attachments_Note ON Attachments(NoteId);
        CREATE INDEX IF NOT EXISTS IX_Attachments_Sha  ON Attachments(Sha256);

        CREATE TABLE IF NOT EXISTS NoteRevisions (
            Id      INTEGER PRIMARY KEY AUTOINCREMENT,
            NoteId  TEXT NOT NULL REFERENCES Notes(Id) ON DELETE CASCADE,
            Title   TEXT NOT NULL,
            Body    TEXT NOT NULL,
            SavedAt TEXT NOT NULL,
            SavedBy TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS IX_Revisions_Note ON NoteRevisions(NoteId, SavedAt DESC);

        CREATE TABLE IF NOT EXISTS EditLocks (
            NoteId      TEXT PRIMARY KEY REFERENCES Notes(Id) ON DELETE CASCADE,
            MachineName TEXT NOT NULL,
            SessionId   TEXT NOT NULL,
            HeartbeatAt TEXT NOT NULL
        );

        CREATE VIRTUAL TABLE IF NOT EXISTS NoteSearch USING fts5(
            NoteId UNINDEXED,
            Title,
            Body,
            Tags,
            Attach,
            tokenize = "unicode61 remove_diacritics 2"
        );

        -- Şema 2: mobil eşzamanlama durumu.
        -- Her not için "en son hangi yerel sürümü, sunucudaki hangi sürüm olarak
        -- gönderdik" bilgisi. İkisi de tutuyorsa not eşzamanlıdır.
        CREATE TABLE IF NOT EXISTS SyncState (
            NoteId        TEXT PRIMARY KEY REFERENCES Notes(Id) ON DELETE CASCADE,
            LocalVersion  INTEGER NOT NULL,
            RemoteVersion INTEGER NOT NULL,
            SyncedAt      TEXT NOT NULL
        );

        -- Şema 3: kalıcı silinen notların sunucuya bildirilmesi.
        -- "Kalıcı sil" Notes satırını (ve ona bağlı SyncState'i) siliyor; bu tablo olmadan
        -- silme hiçbir cihaza ulaşmıyor, not diğerlerinde sonsuza dek yaşıyordu. Satır,
        -- sunucuya silme kaydı gönderilince kaldırılır.
        CREATE TABLE IF NOT EXISTS SyncTombstones (
            NoteId        TEXT PRIMARY KEY,
            RemoteVersion INTEGER NOT NULL,
            Title         TEXT NOT NULL DEFAULT '',
            DeletedAt     TEXT NOT NULL
        );

        -- Şema 3: sunucuya yüklendiği bilinen ek içerikleri (her turda tek tek sormamak için).
        CREATE TABLE IF NOT EXISTS SyncBlobs (
            Sha256     TEXT PRIMARY KEY,
            UploadedAt TEXT NOT NULL
        );

        INSERT OR IGNORE INTO Meta(Key, Value) VALUES ('changeTick', '0');
        INSERT OR IGNORE INTO Meta(Key, Value) VALUES ('sync.sequence', '0');
        """;

    /// <summary>
    /// Supplies DatabaseKeyHex, which keys every new connection, including the backup target.
    /// </summary>
    private readonly VaultKeys _keys;
    /// <summary>
    /// Guards _connection and _disposed. Every public method that touches the connection takes this
    /// lock, and because Monitor locks are reentrant, Write(Action) can call Write&lt;T&gt; while
    /// already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null before Open, after Dispose, and after a lost connection has been dropped; Connection()
    /// recreates it only in the last case.
    /// </summary>
    private SqliteConnection? _connection;
    private bool _disposed;
    /// <summary>
    /// Separates "never opened", where Connection() throws, from "dropped after a failure", where
    /// Connection() reconnects.
    /// </summary>
    private bool _wasOpened;

    public PrivalixDatabase(PrivalixPaths paths, VaultKeys keys)
    {
        Paths = paths;
        _keys = keys;
    }

    public PrivalixPaths Paths { get; }

    /// <summary>
    /// Runs once per process before any instance is used, and initializes the SQLitePCL native
    /// provider that Microsoft.Data.Sqlite needs before it can open a connection.
    /// </summary>
    static PrivalixDatabase()
    {
        SQLitePCL.Batteries_V2.Init();
    }

    public void Open()
    {
        lock (_gate)
        {
            // A second Open does nothing while connected. After a dropped connection, Open runs
            // the full setup again, which the idempotent statements below tolerate.
            if (_connection is not null)
            {
                return;
            }

            Paths.EnsureFolders();
            _connection = CreateConnection();
            _wasOpened = true;
            // Migration runs before the helper statements so that the Notes table, which the
            // IX_Notes_List index refers to, already exists.
            ApplyMigrations(_connection);
            // Şema sürümünden bağımsız yardımcı dizin ve tablolar; "IF NOT EXISTS" ile her açılışta güvenle çalışır.
            Execute(_connection, "CREATE INDEX IF NOT EXISTS IX_Notes_List ON Notes(DeletedAt, IsArchived, IsPinned DESC, UpdatedAt DESC);");
            Execute(_connection, "CREATE TABLE IF NOT EXISTS NoteSearchRow (NoteId TEXT PRIMARY KEY, SearchRowid INTEGER NOT NULL);");
            Execute(_connection, "CREATE TABLE IF NOT EXISTS SyncSealedWriters (Name TEXT PRIMARY KEY);");
            Execute(_connection, "CREATE TABLE IF NOT EXISTS SyncSealed (NoteId TEXT PRIMARY KEY);");
            Execute(_connection, "CREATE TABLE IF NOT EXISTS SyncBlobAddress (Sha256 TEXT PRIMARY KEY, Address TEXT NOT NULL);");
        }
    }

    private SqliteConnection CreateConnection()
    {
        // Pooling is off, so disposing the connection releases the file instead of returning the
        // connection to a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Paths.DatabaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        Execute(connection, $"PRAGMA key = \"x'{_keys.DatabaseKeyHex}'\";");
        // SQLCipher: doğru anahtar verilmiş mi hemen doğrula; yanlışsa burada patlasın,
        // ama bağlantı kapatılarak, yoksa dosya açık ve kilitli kalır.
        try
        {
            Execute(connection, "SELECT count(*) FROM sqlite_master;");
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        // TRUNCATE journaling keeps the rollback journal file and truncates it after each commit
        // instead of deleting it.
        Execute(connection, "PRAGMA journal_mode = TRUNCATE;");
        // A negative cache_size is measured in KiB, so this allows roughly 16 MB of page cache.
        Execute(connection, "PRAGMA cache_size = -16000;");
        Execute(connection, "PRAGMA temp_store = MEMORY;");
        Execute(connection, "PRAGMA synchronous = FULL;");
        // When another process holds a lock, the connection waits up to 15 seconds before
        // SQLITE_BUSY is raised.
        Execute(connection, "PRAGMA busy_timeout = 15000;");
        // SQLite turns foreign keys off by default on each connection. Without this line the ON
        // DELETE CASCADE and SET NULL rules in the schema, which notebook deletion relies on,
        // would not run.
        Execute(connection, "PRAGMA foreign_keys = ON;");
        return connection;
    }

    /// <summary>
    /// Runs a statement outside any explicit transaction and discards its result; any rows it
    /// returns, as the key check does, are ignored.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Bağlantının bozulduğunu gösteren hatalar: SQLITE_IOERR (10) ve SQLITE_CANTOPEN (14).
    /// </summary>
    private static bool IsConnectionLost(SqliteException ex)
    {
        var code = ex.SqliteErrorCode;
        return code is 10 or 14;
    }

    private SqliteConnection Connection()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The disposed check comes first, so a disposed instance never reconnects. After
        // DropConnection on an opened database, _connection is null and _wasOpened is true, so a
        // fresh connection is built and stored; before Open, the call throws instead.
        return _connection ??= !_wasOpened ? throw new InvalidOperationException("Veritabanı açık değil.") : CreateConnection();
    }

    private void DropConnection()
    {
        // Clearing the field even when Dispose fails makes the next Connection() call build a new
        // connection.
        try { _connection?.Dispose(); } catch { /* bozuk bağlantı kapatılamayabilir; önemli değil */ }
        _connection = null;
    }

    /// <summary>Bağlantıyı okuma amacıyla kilitleyerek iş mantığına sunar.</summary>
    public T Read<T>(Func<SqliteConnection, T> action)
    {
        lock (_gate)
        {
            try
            {
                // A lost connection makes the same action run a second time on a freshly created
                // connection; if that also fails, the exception propagates. The action therefore
                // has to tolerate running twice.
                return action(Connection());
            }
            catch (SqliteException ex) when (IsConnectionLost(ex))
            {
                DropConnection();
                return action(Connection());
            }
        }
    }

    /// <summary>
    /// Yazmayı bir kez çalıştırır. Bağlantı bozulduysa bağlantı bırakılır ve hata üst katmana iletilir;
    /// yazma tekrarlanmaz.
    /// </summary>
    private T WriteOnce<T>(Func<SqliteConnection, T> body)
    {
        try
        {
            return body(Connection());
        }
        catch (SqliteException ex) when (IsConnectionLost(ex))
        {
            // Dropping the broken connection means the next Read or Write reconnects instead of
            // reusing it.
            DropConnection();
            throw;
        }
    }

    /// <summary>Değişikliği bir işlem içinde yazar ve değişiklik sayacını artırır.</summary>
    public T Write<T>(Func<SqliteConnection, T> action)
    {
        lock (_gate)
        {
            return WriteOnce(connection =>
            {
                // If the action or the tick update throws, the transaction is disposed without
                // Commit and SQLite rolls back both, so the counter advances only when the change
                // itself commits.
                using var transaction = connection.BeginTransaction();
                var result = action(connection);
                // Bumping the tick after the action and inside the same transaction means a
                // changed ReadChangeTick value always corresponds to a committed write.
                BumpChangeTick(connection, transaction);
                transaction.Commit();
                return result;
            });
        }
    }

    /// <summary>
    /// Adapter for lambdas that return nothing; the placeholder 0 is discarded.
    /// </summary>
    public void Write(Action<SqliteConnection> action)
    {
        Write(connection =>
        {
            action(connection);
            return 0;
        });
    }

    /// <summary>Değişiklik sayacını artırmadan, bir işlem içinde yazar (iç kayıt tutma için).</summary>
    public T WriteBookkeeping<T>(Func<SqliteConnection, T> action)
    {
        lock (_gate)
        {
            return WriteOnce(connection =>
            {
                // Same transaction handling as Write but without BumpChangeTick, so these writes
                // leave ReadChangeTick unchanged.
                using var transaction = connection.BeginTransaction();
                var result = action(connection);
                transaction.Commit();
                return result;
            });
        }
    }

    public void WriteBookkeeping(Action<SqliteConnection> action)
    {
        WriteBookkeeping(connection =>
        {
            action(connection);
            return 0;
        });
    }

    private static void BumpChangeTick(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // If the row is missing, the upsert inserts '1'. Otherwise the text value is converted to
        // an integer, incremented and stored back as text, so '41' becomes '42'.
        command.CommandText = @"INSERT INTO Meta(Key, Value) VALUES ('changeTick', '1')
ON CONFLICT(Key) DO UPDATE SET Value = CAST(CAST(Value AS INTEGER) + 1 AS TEXT);";
        command.ExecuteNonQuery();
    }

    /// <summary>Her yazmada artan değişiklik sayacının güncel değeri.</summary>
    public long ReadChangeTick()
    {
        return Read(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM Meta WHERE Key = 'changeTick';";
            // The value is stored as TEXT, so ExecuteScalar yields a string; a missing row or an
            // unparsable value reads as 0.
            return long.TryParse(command.ExecuteScalar() as string, out var tick) ? tick : 0L;
        });
    }

    /// <summary>Veritabanının aynı anahtarla şifreli bir kopyasını verilen yola yazar.</summary>
    public void BackupTo(string destinationPath)
    {
        lock (_gate)
        {
            // Holding the lock for the whole copy keeps writes from interleaving with the backup,
            // and Connection() reconnects first if the connection was dropped.
            var source = Connection();
            var folder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Deleting an existing file makes the backup start from an empty target instead of
            // keying and overwriting an older file.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = destinationPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };

            using var destination = new SqliteConnection(builder.ToString());
            destination.Open();
            // Keying the empty destination before the copy makes the copy encrypted with the same
            // key as the source.
            Execute(destination, $"PRAGMA key = \"x'{_keys.DatabaseKeyHex}'\";");
            try
            {
                // Uses SQLite's online backup API to copy every page of the source database into
                // the destination.
                source.BackupDatabase(destination);
            }
            catch (SqliteException ex) when (IsConnectionLost(ex))
            {
                DropConnection();
                throw;
            }
        }
    }

    /// <summary>Arama dizinini iyileştirir ve veritabanı dosyasını sıkıştırır.</summary>
    public void Compact()
    {
        lock (_gate)
        {
            // Returns silently when no connection exists, which is the case before Open, after
            // Dispose, or after a connection was dropped.
            if (_connection is null)
            {
                return;
            }

            // The special 'optimize' insert tells FTS5 to merge the NoteSearch index segments, and
            // VACUUM then rebuilds the file to release free pages. VACUUM cannot run inside a
            // transaction; no write transaction is open here, because the Write methods commit
            // before releasing the lock.
            Execute(_connection, "INSERT INTO NoteSearch(NoteSearch) VALUES('optimize');");
            Execute(_connection, "VACUUM;");
        }
    }

    private static void ApplyMigrations(SqliteConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA user_version;";
            // A new file reads 0, so the script runs. A database already at or above SchemaVersion
            // is left as it is.
            if (Convert.ToInt32(command.ExecuteScalar() ?? 0) >= SchemaVersion)
            {
                return;
            }
        }

        // The schema script and the version stamp commit together. If any statement fails, the
        // rollback keeps the old user_version and the next Open tries again.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = SchemaSql;
            command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"PRAGMA user_version = {SchemaVersion};";
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing; once _disposed is set, Read and Write throw
            // ObjectDisposedException through Connection().
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
    }
}
