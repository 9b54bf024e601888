/*
 * Stores tags in SQLite and reads them back, with reads run through the database's Read and writes
 * through its Write. A tag name is cleaned by trimming and dropping leading '#' characters, then
 * looked up by its TurkishText.Fold value, so GetOrCreate and Rename agree on when two names are
 * the same tag. The internal static methods take an open connection, so other stores can call them
 * inside their own work, and they return tag names grouped per note.
 */
using Privalix.Core.Model;
using Privalix.Core.Text;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Data;

/// <summary>Etiket ve geçtiği silinmemiş not sayısı.</summary>
public sealed record TagWithCount(Tag Tag, int NoteCount);

public sealed class TagStore
{
    private readonly PrivalixDatabase _db;

    public TagStore(PrivalixDatabase database) => _db = database;

    /// <summary>Etiketler + geçtiği silinmemiş not sayısı, ada göre.</summary>
    public IReadOnlyList<TagWithCount> GetAllWithCounts() => _db.Read(conn =>
    {
        // The deleted-note filter sits in the join condition, not in WHERE, so a tag whose notes
        // are all deleted, or that has none, still appears with a count of 0.
        using var command = conn.Cmd(@"SELECT t.Id, t.Name, t.Color, COUNT(n.Id)
FROM Tags t
LEFT JOIN NoteTags nt ON nt.TagId = t.Id
LEFT JOIN Notes n ON n.Id = nt.NoteId AND n.DeletedAt IS NULL
GROUP BY t.Id, t.Name, t.Color
ORDER BY t.Name COLLATE NOCASE;");
        using var reader = command.ExecuteReader();
        var list = new List<TagWithCount>();
        while (reader.Read())
        {
            list.Add(new TagWithCount(new Tag
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Color = reader.GetStringOrNull(2)
            }, reader.GetInt32(3)));
        }
        return list;
    });

    /// <summary>Varsa döndürür, yoksa oluşturur.</summary>
    public Tag GetOrCreate(string name) => _db.Write(conn => GetOrCreate(conn, name));

    internal static Tag GetOrCreate(SqliteConnection connection, string name)
    {
        // TrimStart drops every leading '#': "  ##Work " becomes "Work".
        var clean = name.Trim().TrimStart('#');
        if (clean.Length == 0)
        {
            throw new ArgumentException("Etiket adı boş olamaz.", nameof(name));
        }

        var fold = TurkishText.Fold(clean);
        using (var existing = connection.Cmd("SELECT Id, Name, Color FROM Tags WHERE NameFold = $fold;").With("$fold", fold))
        using (var reader = existing.ExecuteReader())
        {
            // An existing row is returned as stored, so its original spelling wins over the
            // spelling just passed in.
            if (reader.Read())
            {
                return new Tag { Id = reader.GetString(0), Name = reader.GetString(1), Color = reader.GetStringOrNull(2) };
            }
        }

        // The new row takes the Id the fresh Tag object carries, and the same object is returned.
        var tag = new Tag { Name = clean };
        using var insert = connection.Cmd(
            "INSERT INTO Tags (Id, Name, NameFold, Color) VALUES ($id, $name, $fold, NULL);")
            .With("$id", tag.Id).With("$name", tag.Name).With("$fold", fold);
        insert.ExecuteNonQuery();
        return tag;
    }

    public void Rename(string id, string newName) => _db.Write(conn =>
    {
        // Cleaned as GetOrCreate cleans a name, so the stored fold is the one its lookup asks for.
        var clean = newName.Trim().TrimStart('#');
        if (clean.Length == 0)
        {
            throw new ArgumentException("Etiket adı boş olamaz.", nameof(newName));
        }

        // Another tag already under this name would break the unique fold, so the rename is refused.
        var fold = TurkishText.Fold(clean);
        // The own Id is excluded, so renaming a tag to a name that folds to its current fold is
        // allowed.
        using (var taken = conn.Cmd("SELECT COUNT(*) FROM Tags WHERE NameFold = $fold AND Id <> $id;")
            .With("$fold", fold).With("$id", id))
        {
            if (Convert.ToInt64(taken.ExecuteScalar()) > 0)
            {
                throw new InvalidOperationException($"\"#{clean}\" adında bir etiket zaten var.");
            }
        }

        // An unknown id updates no row and raises no error.
        using (var command = conn.Cmd("UPDATE Tags SET Name = $name, NameFold = $fold WHERE Id = $id;")
            .With("$name", clean).With("$fold", fold).With("$id", id))
        {
            command.ExecuteNonQuery();
        }

        // Bu etiketi taşıyan notlar LocalVersion = -1 ile işaretlenir.
        using var touch = conn.Cmd("UPDATE SyncState SET LocalVersion = -1\nWHERE NoteId IN (SELECT NoteId FROM NoteTags WHERE TagId = $id);").With("$id", id);
        touch.ExecuteNonQuery();
    });

    public void SetColor(string id, string? color) => _db.Write(conn =>
    {
        // A null color is stored as SQL NULL through With.
        using var command = conn.Cmd("UPDATE Tags SET Color = $color WHERE Id = $id;")
            .With("$color", color).With("$id", id);
        command.ExecuteNonQuery();
    });

    public void Delete(string id) => _db.Write(conn =>
    {
        using var command = conn.Cmd("DELETE FROM Tags WHERE Id = $id;").With("$id", id);
        command.ExecuteNonQuery();
    });

    /// <summary>Hiçbir nota bağlı kalmamış etiketleri siler; silinen satır sayısını döndürür.</summary>
    public int RemoveOrphans() => _db.Write(conn =>
    {
        // Any NoteTags link keeps a tag, including links from deleted notes, since this query does
        // not look at Notes.
        using var command = conn.Cmd("DELETE FROM Tags WHERE Id NOT IN (SELECT DISTINCT TagId FROM NoteTags);");
        return command.ExecuteNonQuery();
    });

    internal static Dictionary<string, List<string>> NamesForNotes(SqliteConnection connection, IEnumerable<string> noteIds)
    {
        var dict = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Duplicate ids are removed first; chunks of 500 keep each statement at 500 bound
        // parameters at most, e.g. 1200 ids run as 500, 500 and 200.
        foreach (var chunk in noteIds.Distinct().ToList().Chunk(500))
        {
            // Names restart at $n0 for each chunk, since every chunk builds its own command.
            var pnames = chunk.Select((_, i) => $"$n{i}").ToList();
            using var command = connection.Cmd(
                $@"SELECT nt.NoteId, t.Name FROM Tags t
JOIN NoteTags nt ON nt.TagId = t.Id
WHERE nt.NoteId IN ({string.Join(", ", pnames)})
ORDER BY nt.NoteId, t.Name COLLATE NOCASE;");
            for (var i = 0; i < chunk.Length; i++)
            {
                command.With(pnames[i], chunk[i]);
            }
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var noteId = reader.GetString(0);
                // Notes with no tags get no key at all, so callers must treat a missing key as an
                // empty list.
                if (!dict.TryGetValue(noteId, out var list))
                {
                    dict[noteId] = list = new List<string>();
                }
                list.Add(reader.GetString(1));
            }
        }
        return dict;
    }

    internal static List<string> NamesForNote(SqliteConnection connection, string noteId)
    {
        // Returns an empty list when the note has no tags, ordered by name without case as in
        // NamesForNotes.
        using var command = connection.Cmd(
            @"SELECT t.Name FROM Tags t
JOIN NoteTags nt ON nt.TagId = t.Id
WHERE nt.NoteId = $noteId
ORDER BY t.Name COLLATE NOCASE;").With("$noteId", noteId);
        using var reader = command.ExecuteReader();
        var list = new List<string>();
        while (reader.Read())
        {
            list.Add(reader.GetString(0));
        }
        return list;
    }
}
