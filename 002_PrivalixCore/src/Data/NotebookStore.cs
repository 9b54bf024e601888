/*
 * Reads and changes the notebook tree in the Notebooks table, running every operation through the
 * shared database's Read or Write lambdas so each change runs in one transaction and advances the
 * change counter. Notebooks form a tree through ParentId. Move refuses a new parent inside the
 * moved branch. Rename, Move and Delete walk the branch with a recursive query and set
 * LocalVersion to -1 on its notes' SyncState rows so those notes are sent again. Delete detaches
 * the branch's notes before removing the notebook, and leaves the subnotebooks to the ParentId
 * cascade.
 */
using Privalix.Core.Model;
using Privalix.Core.Security;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Data;

/// <summary>
/// Defterler.
/// </summary>
public sealed class NotebookStore(PrivalixDatabase database)
{
    /// <summary>
    /// Returns a flat list ordered by SortOrder, then case-insensitively by name, so ties in
    /// SortOrder fall back to alphabetical order; callers rebuild the hierarchy from ParentId.
    /// </summary>
    public IReadOnlyList<Notebook> GetAll()
    {
        return database.Read(connection =>
        {
            using var command = connection.Cmd(
                "SELECT Id, ParentId, Name, SortOrder, CreatedAt, UpdatedAt FROM Notebooks ORDER BY SortOrder, Name COLLATE NOCASE;");
            using var reader = command.ExecuteReader();
            var list = new List<Notebook>();
            while (reader.Read())
            {
                list.Add(new Notebook
                {
                    Id = reader.GetString(0),
                    ParentId = reader.GetStringOrNull(1),
                    Name = reader.GetString(2),
                    SortOrder = reader.GetInt32(3),
                    CreatedAt = SqliteHelpers.GetDate(reader, 4),
                    UpdatedAt = SqliteHelpers.GetDate(reader, 5)
                });
            }

            return list;
        });
    }

    /// <summary>
    /// Id, SortOrder and both timestamps come from the new Notebook object as constructed; only
    /// Name and ParentId are set here. The name is trimmed, and a blank name such as "   " is
    /// stored as the default name, the same fallback Rename uses.
    /// </summary>
    public Notebook Create(string name, string? parentId = null)
    {
        return database.Write(connection =>
        {
            var notebook = new Notebook
            {
                Name = name.Trim(),
                ParentId = parentId
            };
            if (notebook.Name.Length == 0)
            {
                notebook.Name = "Yeni defter";
            }

            using var command = connection.Cmd(
                @"INSERT INTO Notebooks (Id, ParentId, Name, SortOrder, CreatedAt, UpdatedAt)
VALUES ($id, $parent, $name, $sort, $created, $updated);");
            command.With("$id", notebook.Id)
                .With("$parent", notebook.ParentId)
                .With("$name", notebook.Name)
                .With("$sort", notebook.SortOrder)
                .With("$created", SqliteHelpers.Iso(notebook.CreatedAt))
                .With("$updated", SqliteHelpers.Iso(notebook.UpdatedAt));
            command.ExecuteNonQuery();
            return notebook;
        });
    }

    /// <summary>
    /// Only the name and UpdatedAt change. An unknown id updates no row, and its resync pass finds
    /// no notes. The resync flag covers the whole branch: the notebook plus every descendant.
    /// </summary>
    public void Rename(string id, string newName)
    {
        database.Write(connection =>
        {
            using (var command = connection.Cmd("UPDATE Notebooks SET Name = $name, UpdatedAt = $updated WHERE Id = $id;"))
            {
                // An empty name falls back to Create's default, so stored names are never empty.
                _ = command.With("$name", newName.Trim() is { Length: > 0 } name ? name : "Yeni defter")
                    .With("$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
                    .With("$id", id);
                _ = command.ExecuteNonQuery();
                // Defter adı değişince bu defter ve alt defterlerindeki notlar yeniden gönderilmek üzere işaretlenir.
                MarkNotesForResync(connection, DescendantIds(connection, id).Append(id));
            }
        });
    }

    /// <summary>
    /// The cycle check runs inside the same write transaction and before the update, so it sees the
    /// tree as it stands at that moment. Passing null makes the notebook top-level and skips the
    /// check.
    /// </summary>
    public void Move(string id, string? newParentId)
    {
        database.Write(connection =>
        {
            if (newParentId != null && WouldCreateCycle(connection, id, newParentId))
            {
                throw new InvalidOperationException("Bir defter kendi alt defterinin altına taşınamaz.");
            }

            using (var command = connection.Cmd("UPDATE Notebooks SET ParentId = $parent, UpdatedAt = $updated WHERE Id = $id;"))
            {
                _ = command.With("$parent", newParentId)
                    .With("$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
                    .With("$id", id);
                _ = command.ExecuteNonQuery();
                // Taşınan daldaki notlar da yeniden gönderilmek üzere işaretlenir.
                MarkNotesForResync(connection, DescendantIds(connection, id).Append(id));
            }
        });
    }

    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        database.Write(connection =>
        {
            // Each id gets its position in the list as SortOrder; for example, [B, A, C] yields
            // B=0, A=1, C=2. Notebooks not in the list keep their old SortOrder, and unknown ids
            // update nothing.
            for (var i = 0; i < orderedIds.Count; i++)
            {
                using var command = connection.Cmd("UPDATE Notebooks SET SortOrder = $sort WHERE Id = $id;");
                command.With("$sort", i)
                    .With("$id", orderedIds[i]);
                command.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// Defteri ve içindeki tüm alt defterleri siler; içindeki notlar "defterde değil" olur.
    /// </summary>
    public void Delete(string id)
    {
        database.Write(connection =>
        {
            // The branch is collected before anything is deleted, because once the root row is
            // gone the recursive query can no longer reach the descendants.
            var ids = DescendantIds(connection, id).Append(id).ToList();
            // Marking must come before the unlinking loop below, because MarkNotesForResync finds
            // notes through their NotebookId, which that loop sets to NULL.
            MarkNotesForResync(connection, ids);
            foreach (var notebookId in ids)
            {
                using (var command = connection.Cmd("UPDATE Notes SET NotebookId = NULL WHERE NotebookId = $id;"))
                {
                    _ = command.With("$id", notebookId);
                    _ = command.ExecuteNonQuery();
                }
            }

            // Only the root row is deleted explicitly. Its descendants are removed by the ON
            // DELETE CASCADE on ParentId, which works only while foreign_keys is on for the
            // connection.
            using (var command = connection.Cmd("DELETE FROM Notebooks WHERE Id = $id;"))
            {
                _ = command.With("$id", id);
                _ = command.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// Verilen defterlerdeki notları yeniden gönderilmek üzere işaretler (<c>SyncState.LocalVersion = -1</c>).
    /// </summary>
    private static void MarkNotesForResync(SqliteConnection connection, IEnumerable<string> notebookIds)
    {
        // Only notes that already have a SyncState row are affected, because the UPDATE adds no
        // rows. One statement runs per notebook id.
        foreach (var notebookId in notebookIds)
        {
            using var command = connection.Cmd(
                @"UPDATE SyncState SET LocalVersion = -1
WHERE NoteId IN (SELECT Id FROM Notes WHERE NotebookId = $id);");
            _ = command.With("$id", notebookId);
            _ = command.ExecuteNonQuery();
        }
    }

    /// <summary>Bir defterin tüm alt defterlerinin kimlikleri.</summary>
    internal static List<string> DescendantIds(SqliteConnection connection, string rootId)
    {
        // The anchor selects the direct children of rootId, and each recursion step adds the next
        // generation, so the root itself is excluded and callers append it. For A→B→C the result
        // for A is B and C. UNION ALL keeps repeats, so the query only ends on an acyclic tree,
        // which Move's cycle check preserves.
        using var command = connection.Cmd(
            @"WITH RECURSIVE tree(Id) AS (
    SELECT Id FROM Notebooks WHERE ParentId = $root
    UNION ALL
    SELECT n.Id FROM Notebooks n JOIN tree t ON n.ParentId = t.Id
)
SELECT Id FROM tree;");
        _ = command.With("$root", rootId);
        using var reader = command.ExecuteReader();
        var list = new List<string>();
        while (reader.Read())
        {
            list.Add(reader.GetString(0));
        }

        return list;
    }

    /// <summary>
    /// Moving a notebook under itself or under any of its descendants creates a cycle. With A→B→C,
    /// moving A under C finds C among A's descendants and returns true.
    /// </summary>
    private static bool WouldCreateCycle(SqliteConnection connection, string id, string candidateParentId)
    {
        return id == candidateParentId || DescendantIds(connection, id).Contains(candidateParentId);
    }
}
