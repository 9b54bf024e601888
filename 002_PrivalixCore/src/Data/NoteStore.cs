/*
 * Keeps notes in SQLite through the shared PrivalixDatabase: reads go through database.Read, note
 * changes through database.Write, and edit-lock heartbeats through database.WriteBookkeeping, each
 * handing a SqliteConnection to a lambda. Query turns a NoteQuery and its parsed search text into
 * a list of AND-ed SQL conditions plus named parameters, joins the NoteSearch FTS5 table only when
 * there is search text, and then adds previews, snippets and tag names to each row. Create,
 * CreateWithId, Save, SaveAsConflictCopy and SetTags each call Reindex, which rebuilds a note's
 * folded search row and records its FTS rowid in NoteSearchRow so ClearSearchRow can remove it
 * later. Save checks the Version column as an optimistic lock, snapshots the prior title and body
 * into NoteRevisions, and trims that history to MaxRevisionsPerNote. Edit locks in EditLocks are
 * advisory: AcquireOrRefreshLock takes or refreshes a lock, and GetActiveLock reports a fresh lock
 * held by another session.
 */
using System.Text;
using Privalix.Core.Markdown;
using Privalix.Core.Model;
using Privalix.Core.Search;
using Privalix.Core.Text;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Data;

/// <summary>
/// Notes: CRUD, the FTS5 index, filtered/sorted queries, the trash, versioning
/// (optimistic locking + a linear local-revision history) and edit locks.
/// </summary>
public sealed class NoteStore
{
    /// <summary>Minimum gap between two auto-snapshots of the same note's prior content.</summary>
    public static readonly TimeSpan RevisionCoalesceWindow = TimeSpan.FromMinutes(10);

    /// <summary>Revisions kept per note — enough history, bounded file size.</summary>
    public const int MaxRevisionsPerNote = 30;

    /// <summary>A lock is stolen after this much silence (instance crash).</summary>
    public static readonly TimeSpan LockStaleAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Used by every public member. The lambdas passed to Read, Write and WriteBookkeeping receive
    /// the connection, and the private static helpers take that same connection as a parameter.
    /// </summary>
    private readonly PrivalixDatabase database;

    public NoteStore(PrivalixDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// Returns null when no row has this id; otherwise the note comes back with its tag ids filled
    /// in.
    /// </summary>
    public Note? Get(string id) => database.Read(connection => Load(connection, id));

    /// <summary>
    /// Get, Save and SetTags share this loader on the caller's connection, so Save's version check
    /// and its later UPDATE run through the same database.Write callback. It runs two queries: the
    /// note row, then its NoteTags rows.
    /// </summary>
    private static Note? Load(SqliteConnection connection, string id)
    {
        Note note;
        using (SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            SELECT Id, NotebookId, Title, Body, IsPinned, IsArchived, DeletedAt, Color,
                   Version, CreatedAt, UpdatedAt, UpdatedBy
            FROM Notes WHERE Id = $id;
            """))
        {
            SqliteHelpers.With(command, "$id", id);
            using SqliteDataReader reader = command.ExecuteReader();
            // A missing note returns here, before the tag query runs.
            if (!reader.Read())
            {
                return null;
            }

            // The reader ordinals must match the SELECT column order. Flags are stored as
            // integers, so any non-zero value reads as true. A NULL DeletedAt means the note is
            // not in the trash.
            note = new Note
            {
                Id = reader.GetString(0),
                NotebookId = SqliteHelpers.GetStringOrNull(reader, 1),
                Title = reader.GetString(2),
                Body = reader.GetString(3),
                IsPinned = reader.GetInt32(4) != 0,
                IsArchived = reader.GetInt32(5) != 0,
                DeletedAt = SqliteHelpers.GetDateOrNull(reader, 6),
                Color = SqliteHelpers.GetStringOrNull(reader, 7),
                Version = reader.GetInt32(8),
                CreatedAt = SqliteHelpers.GetDate(reader, 9),
                UpdatedAt = SqliteHelpers.GetDate(reader, 10),
                UpdatedBy = reader.GetString(11),
            };
        }

        using SqliteCommand tags = SqliteHelpers.Cmd(connection, "SELECT TagId FROM NoteTags WHERE NoteId = $id;");
        SqliteHelpers.With(tags, "$id", id);
        using SqliteDataReader tagReader = tags.ExecuteReader();
        // Tag ids are added in whatever order SQLite returns them, because the query has no ORDER
        // BY.
        while (tagReader.Read())
        {
            note.TagIds.Add(tagReader.GetString(0));
        }

        return note;
    }

    /// <summary>
    /// Each filter below appends one condition to `where` and its values to `parameters`. The
    /// conditions are joined with AND, so every extra filter narrows the result. The final SQL is
    /// built only after all filters are collected.
    /// </summary>
    public IReadOnlyList<NoteSummary> Query(NoteQuery query) => database.Read(connection =>
    {
        // Only four parts of the parse are used here: TagFilters, NotebookFilter, Fts5Expression
        // and HighlightTerms.
        ParsedQuery parsed = SearchQueryParser.Parse(query.SearchText);

        // The scope condition always comes first. Any scope other than Active, Archived or Trash
        // yields "1 = 1", so the WHERE clause is never empty even if no other filter is added.
        List<string> where = new();
        // Parameter names must be unique within one command. The tag and notebook filters below
        // build their names from parameters.Count at the moment they are added. For example, with
        // $tagId already present (Count 1), the first #tag becomes $tagf1 and the second becomes
        // $tagf2.
        List<(string Name, object? Value)> parameters = new();

        where.Add(query.Scope switch
        {
            NoteScope.Active => "n.DeletedAt IS NULL AND n.IsArchived = 0",
            NoteScope.Archived => "n.DeletedAt IS NULL AND n.IsArchived = 1",
            NoteScope.Trash => "n.DeletedAt IS NOT NULL",
            _ => "1 = 1",
        });

        // Pinned-only narrows the result within the chosen scope; it does not replace the scope.
        if (query.OnlyPinned)
        {
            where.Add("n.IsPinned = 1");
        }

        if (!string.IsNullOrEmpty(query.NotebookId))
        {
            if (query.IncludeChildNotebooks)
            {
                // The selected notebook is appended after its descendants. For notebook A with
                // children B and C this gives IN ($nb0,$nb1,$nb2), with A bound last. One
                // placeholder per id keeps every value parameterised.
                List<string> ids = NotebookStore.DescendantIds(connection, query.NotebookId)
                    .Append(query.NotebookId)
                    .ToList();
                List<string> placeholders = new();
                for (int i = 0; i < ids.Count; i++)
                {
                    placeholders.Add($"$nb{i}");
                    parameters.Add(($"$nb{i}", ids[i]));
                }

                where.Add("n.NotebookId IN (" + string.Join(",", placeholders) + ")");
            }
            else
            {
                where.Add("n.NotebookId = $notebookId");
                // Without IncludeChildNotebooks only notes filed directly in this notebook match.
                parameters.Add(("$notebookId", query.NotebookId));
            }
        }

        // EXISTS rather than a JOIN, so a note carrying several tags still produces exactly one
        // row.
        if (!string.IsNullOrEmpty(query.TagId))
        {
            where.Add("EXISTS (SELECT 1 FROM NoteTags nt WHERE nt.NoteId = n.Id AND nt.TagId = $tagId)");
            parameters.Add(("$tagId", query.TagId));
        }

        // `#tag` filters on the tag's folded name directly rather than through
        // the FTS index.
        foreach (string tag in parsed.TagFilters)
        {
            // Each #tag adds its own EXISTS clause and the clauses are AND-ed, so a note must
            // carry every listed tag. The value is compared by plain equality with Tags.NameFold.
            string parameter = $"$tagf{parameters.Count}";
            where.Add(
                $"EXISTS (SELECT 1 FROM NoteTags nt JOIN Tags t ON t.Id = nt.TagId " +
                $"WHERE nt.NoteId = n.Id AND t.NameFold = {parameter})");
            parameters.Add((parameter, tag));
        }

        // A `@notebook` filter matches either a notebook's own name or any of
        // its ancestors' names — searching "@Okul" should find notes filed two
        // levels down "@Okul/Yapı-I/…" too, without the caller having to know
        // which level the match came from.
        if (parsed.NotebookFilter is not null)
        {
            // These are notebooks whose folded name starts with the filter, plus all of their
            // descendants.
            List<string> matches = MatchingNotebookIds(connection, parsed.NotebookFilter);
            // If no notebook matches, "1 = 0" makes the query return nothing instead of silently
            // dropping the filter.
            if (matches.Count == 0)
            {
                where.Add("1 = 0");
            }
            else
            {
                List<string> placeholders = new();
                foreach (string id in matches)
                {
                    // Naming by parameters.Count keeps these names distinct from every $nb, $tagf
                    // or $tagId name added earlier.
                    string parameter = $"$nbf{parameters.Count}";
                    placeholders.Add(parameter);
                    parameters.Add((parameter, id));
                }

                where.Add("n.NotebookId IN (" + string.Join(",", placeholders) + ")");
            }
        }

        // An empty FTS5 expression means no join, no MATCH parameter, and no relevance ordering.
        bool hasSearchText = parsed.Fts5Expression.Length > 0;
        // The inner join does two jobs: it keeps only notes whose search row matches, and it makes
        // bm25(NoteSearch, …) available for the Relevance sort.
        string ftsJoin = hasSearchText
            ? "JOIN NoteSearch s ON s.NoteId = n.Id AND NoteSearch MATCH $match"
            : string.Empty;

        if (hasSearchText)
        {
            // $match is bound only when the join that references it is part of the SQL.
            parameters.Add(("$match", parsed.Fts5Expression));
        }

        // Pinned notes always float to the top.
        string orderBy = query.Sort switch
        {
            NoteSort.UpdatedAsc => "n.IsPinned DESC, n.UpdatedAt ASC",
            NoteSort.CreatedDesc => "n.IsPinned DESC, n.CreatedAt DESC",
            NoteSort.CreatedAsc => "n.IsPinned DESC, n.CreatedAt ASC",
            NoteSort.TitleAsc => "n.IsPinned DESC, n.Title COLLATE NOCASE ASC",
            NoteSort.TitleDesc => "n.IsPinned DESC, n.Title COLLATE NOCASE DESC",
            NoteSort.Relevance when hasSearchText =>
                "n.IsPinned DESC, bm25(NoteSearch, 0.0, 10.0, 1.0, 4.0, 2.0) ASC",
            _ => "n.IsPinned DESC, n.UpdatedAt DESC",
        };

        // The body is fetched so both the preview and the search snippet can
        // be built from it.
        string sql =
            $"""
            SELECT n.Id, n.NotebookId, n.Title, n.Body, n.IsPinned, n.IsArchived, n.DeletedAt,
                   n.Color, n.CreatedAt, n.UpdatedAt,
                   (SELECT COUNT(*) FROM Attachments a WHERE a.NoteId = n.Id)
            FROM Notes n
            {ftsJoin}
            WHERE {string.Join(" AND ", where)}
            ORDER BY {orderBy}
            LIMIT $limit;
            """;

        // Every sort puts pinned notes first. Relevance applies only with search text; without it,
        // the default arm sorts by UpdatedAt DESC. In FTS5 a lower bm25 score means a better
        // match, which is why relevance sorts ASC.
        using var command = SqliteHelpers.Cmd(connection, sql);
        foreach ((string name, object? value) in parameters)
        {
            // Bound in the order they were collected; $limit is bound separately just below.
            SqliteHelpers.With(command, name, value!);
        }

        // Caps the number of rows after filtering and sorting.
        SqliteHelpers.With(command, "$limit", query.Limit);

        var results = new List<NoteSummary>();
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // The body is read once. The preview comes from ToPreviewText and is then
                // collapsed. The snippet instead uses the title, " — ", and ToPlainText of the
                // body, so a match in the title can also be highlighted.
                string body = reader.GetString(3);
                string plainBody = MarkdownText.ToPreviewText(body);
                results.Add(new NoteSummary
                {
                    Id = reader.GetString(0),
                    NotebookId = SqliteHelpers.GetStringOrNull(reader, 1),
                    Title = reader.GetString(2),
                    Preview = SnippetBuilder.Collapse(plainBody),
                    IsPinned = reader.GetInt32(4) != 0,
                    IsArchived = reader.GetInt32(5) != 0,
                    IsDeleted = !reader.IsDBNull(6),
                    Color = SqliteHelpers.GetStringOrNull(reader, 7),
                    CreatedAt = SqliteHelpers.GetDate(reader, 8),
                    UpdatedAt = SqliteHelpers.GetDate(reader, 9),
                    AttachmentCount = reader.GetInt32(10),
                    // Only built when there are terms to highlight.
                    Snippet = parsed.HighlightTerms.Count > 0
                        ? SnippetBuilder.Build(reader.GetString(2) + " — " + MarkdownText.ToPlainText(body),
                            parsed.HighlightTerms, 160)
                        : null,
                });
            }
        }

        // Tag names for all result rows come from a single call. A note with no tags gets an empty
        // list, so TagNames is never null on a returned row.
        Dictionary<string, List<string>> tagsByNote =
            TagStore.NamesForNotes(connection, results.Select(r => r.Id));
        foreach (NoteSummary row in results)
        {
            row.TagNames = tagsByNote.TryGetValue(row.Id, out List<string>? tags) ? tags : new List<string>();
        }

        // Second pass — truncate (after snippet is generated so the snippet
        // reflects the real full-text match position, not the clipped preview).
        foreach (NoteSummary row in results)
        {
            // A 300-character preview becomes its first 240 characters plus "…" (241 in all). A
            // preview of exactly 240 characters is left unchanged.
            if (row.Preview.Length > 240)
            {
                row.Preview = row.Preview[..240] + "…";
            }
        }

        return results;
    });

    /// <summary>
    /// Ids of notebooks whose folded name starts with
    /// <paramref name="foldedPrefix"/>, plus all of their descendants.
    /// All notebooks are loaded rather than filtered in SQL, because the
    /// folding is done in code (<see cref="TurkishText.Fold"/>).
    /// </summary>
    private static List<string> MatchingNotebookIds(SqliteConnection connection, string foldedPrefix)
    {
        // Each notebook name is folded in code and compared ordinally with StartsWith, so the
        // prefix passed in must already be folded the same way. An empty prefix matches every
        // notebook.
        var roots = new List<string>();
        using (SqliteCommand command = SqliteHelpers.Cmd(connection, "SELECT Id, Name FROM Notebooks;"))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                if (TurkishText.Fold(reader.GetString(1)).StartsWith(foldedPrefix, StringComparison.Ordinal))
                {
                    roots.Add(reader.GetString(0));
                }
            }
        }

        // Roots come first, then every descendant of each root.
        var ids = new List<string>(roots);
        foreach (string root in roots)
        {
            ids.AddRange(NotebookStore.DescendantIds(connection, root));
        }

        // A notebook that matched by its own name and is also a descendant of another match would
        // appear twice; Distinct removes the duplicate.
        return ids.Distinct().ToList();
    }

    /// <summary>
    /// Counts only active pinned notes: not trashed and not archived, the same predicate as
    /// NoteScope.Active plus IsPinned.
    /// </summary>
    public int CountPinned() => database.Read(connection =>
        (int)SqliteHelpers.ExecuteCount(connection,
            "SELECT COUNT(*) FROM Notes WHERE DeletedAt IS NULL AND IsArchived = 0 AND IsPinned = 1"));

    /// <summary>
    /// Uses the same predicates as Query's scope switch. Any other scope counts every row,
    /// including trashed and archived notes.
    /// </summary>
    public int CountIn(NoteScope scope) => database.Read(connection => (int)SqliteHelpers.ExecuteCount(connection, scope switch
    {
        NoteScope.Active => "SELECT COUNT(*) FROM Notes WHERE DeletedAt IS NULL AND IsArchived = 0",
        NoteScope.Archived => "SELECT COUNT(*) FROM Notes WHERE DeletedAt IS NULL AND IsArchived = 1",
        NoteScope.Trash => "SELECT COUNT(*) FROM Notes WHERE DeletedAt IS NOT NULL",
        _ => "SELECT COUNT(*) FROM Notes",
    }));

    /// <summary>
    /// Ids of every note in <paramref name="scope"/>, newest-updated first.
    /// </summary>
    public IReadOnlyList<string> AllNoteIds(NoteScope scope = NoteScope.All) => database.Read(connection =>
    {
        // Any scope other than the three named ones adds no WHERE clause, so all notes are
        // returned.
        string where = scope switch
        {
            NoteScope.Active => "WHERE DeletedAt IS NULL AND IsArchived = 0",
            NoteScope.Archived => "WHERE DeletedAt IS NULL AND IsArchived = 1",
            NoteScope.Trash => "WHERE DeletedAt IS NOT NULL",
            _ => string.Empty,
        };
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "SELECT Id FROM Notes " + where + " ORDER BY UpdatedAt DESC;");
        using SqliteDataReader reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }

        return ids;
    });

    /// <summary>
    /// The Id, CreatedAt, UpdatedAt and UpdatedBy bound below are whatever the new Note object
    /// holds, since they are not set here. The row always starts at Version 1, unpinned,
    /// unarchived, not trashed and with no colour.
    /// </summary>
    public Note Create(string? notebookId = null, string title = "", string body = "") => database.Write(connection =>
    {
        var note = new Note { NotebookId = notebookId, Title = title, Body = body };

        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO Notes (Id, NotebookId, Title, Body, IsPinned, IsArchived, DeletedAt,
                   Color, Version, CreatedAt, UpdatedAt, UpdatedBy)
            VALUES ($id, $notebook, $title, $body, 0, 0, NULL, NULL, 1, $created, $updated, $by);
            """);
        SqliteHelpers.With(command, "$id", note.Id)
            .With("$notebook", note.NotebookId)
            .With("$title", note.Title)
            .With("$body", note.Body)
            .With("$created", SqliteHelpers.Iso(note.CreatedAt))
            .With("$updated", SqliteHelpers.Iso(note.UpdatedAt))
            .With("$by", note.UpdatedBy);
        command.ExecuteNonQuery();

        // Reindex reads the stored row, so it must run after the INSERT. The new note is
        // searchable as soon as Create returns.
        Reindex(connection, note.Id);
        return note;
    });

    /// <summary>
    /// Inserts a note with a specific id and timestamps, so it keeps the
    /// identity and history it had elsewhere. An existing id is left untouched.
    /// </summary>
    public Note CreateWithId(string id, string title, string body,
        DateTimeOffset createdAt, DateTimeOffset updatedAt,
        string? updatedBy = null, bool isPinned = false, bool isArchived = false, string? notebookId = null)
        => database.Write(connection =>
    {
        // UpdatedBy falls back to this machine's name when none is given. DeletedAt and Color are
        // always stored as NULL, and Version as 1.
        var note = new Note
        {
            Id = id,
            NotebookId = notebookId,
            Title = title,
            Body = body,
            IsPinned = isPinned,
            IsArchived = isArchived,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            UpdatedBy = updatedBy ?? Environment.MachineName,
        };

        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO Notes (Id, NotebookId, Title, Body, IsPinned, IsArchived, DeletedAt,
                   Color, Version, CreatedAt, UpdatedAt, UpdatedBy)
            VALUES ($id, $notebook, $title, $body, $pinned, $archived, NULL, NULL, 1, $created, $updated, $by)
            ON CONFLICT(Id) DO NOTHING;
            """);
        SqliteHelpers.With(command, "$id", note.Id)
            .With("$notebook", note.NotebookId)
            .With("$title", note.Title)
            .With("$body", note.Body)
            .With("$pinned", isPinned ? 1 : 0)
            .With("$archived", isArchived ? 1 : 0)
            .With("$created", SqliteHelpers.Iso(note.CreatedAt))
            .With("$updated", SqliteHelpers.Iso(note.UpdatedAt))
            .With("$by", note.UpdatedBy);
        // If the id already exists, ON CONFLICT DO NOTHING leaves the stored row as it is. The
        // returned Note still reflects the arguments rather than the stored row, while Reindex
        // rebuilds the search row from the stored one.
        command.ExecuteNonQuery();

        Reindex(connection, note.Id);
        return note;
    });

    /// <summary>
    /// Writes a note given the version the caller last saw. If the stored
    /// version differs, nothing is written and a Conflict outcome is returned
    /// with the stored note. When the title or body changed, the previous
    /// content is snapshotted to the revision history, subject to the
    /// 10-minute coalescing window.
    /// </summary>
    public SaveResult Save(Note note) => database.Write(connection =>
    {
        // Reading the current row inside the same database.Write callback as the UPDATE means the
        // version check and the write go through one callback.
        Note? current = Load(connection, note.Id);
        if (current is null)
        {
            // No row with this id: nothing is written.
            return new SaveResult(SaveOutcome.NotFound, null, null);
        }

        if (current.Version != note.Version)
        {
            // The third element carries the stored note. The caller's object keeps the version it
            // sent.
            return new SaveResult(SaveOutcome.Conflict, null, current);
        }

        // Only a title or body change creates a revision; flag, colour, notebook or tag-only saves
        // do not. The snapshot holds the content as it was before this save.
        if (current.Title != note.Title || current.Body != note.Body)
        {
            SnapshotRevision(connection, current);
        }

        // The caller's note is mutated in place. If the stored version is 4 and the caller sent 4,
        // the row and note.Version both become 5, and any other editor still holding 4 will get
        // Conflict.
        note.Version = current.Version + 1;
        note.UpdatedAt = DateTimeOffset.UtcNow;
        note.UpdatedBy = Environment.MachineName;

        using (SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            UPDATE Notes SET NotebookId = $notebook, Title = $title, Body = $body,
                 IsPinned = $pinned, IsArchived = $archived, DeletedAt = $deleted,
                 Color = $color, Version = $version, UpdatedAt = $updated, UpdatedBy = $by
            WHERE Id = $id AND Version = $expected;
            """))
        {
            // The WHERE clause repeats the version check against current.Version, the value read
            // just above.
            SqliteHelpers.With(command, "$notebook", note.NotebookId)
                .With("$title", note.Title)
                .With("$body", note.Body)
                .With("$pinned", note.IsPinned ? 1 : 0)
                .With("$archived", note.IsArchived ? 1 : 0)
                .With("$deleted", note.DeletedAt is { } deletedAt ? SqliteHelpers.Iso(deletedAt) : null)
                .With("$color", note.Color)
                .With("$version", note.Version)
                .With("$updated", SqliteHelpers.Iso(note.UpdatedAt))
                .With("$by", note.UpdatedBy)
                .With("$id", note.Id)
                .With("$expected", current.Version);

            // Zero rows affected means another write slipped in between the
            // Load above and this UPDATE — treat exactly like a version mismatch.
            if (command.ExecuteNonQuery() == 0)
            {
                // The fresh stored note is reloaded so the caller sees what won.
                return new SaveResult(SaveOutcome.Conflict, null, Load(connection, note.Id));
            }
        }

        // Tags are replaced from note.TagIds before Reindex, because Reindex rebuilds the search
        // row from the stored row and tag names. Trimming runs after any snapshot, so history
        // stays at most MaxRevisionsPerNote rows.
        ApplyTags(connection, note);
        Reindex(connection, note.Id);
        TrimRevisions(connection, note.Id);
        return new SaveResult(SaveOutcome.Saved, note.Clone(), null);
    });

    /// <summary>
    /// Creates a brand new note carrying <paramref name="note"/>'s content but
    /// with a fresh identity, a "(çakışan kopya – &lt;machine&gt;)" suffix on the
    /// title and its version reset, unpinned and not archived.
    /// </summary>
    public Note SaveAsConflictCopy(Note note) => database.Write(connection =>
    {
        // The copy keeps the body, NotebookId, Color and tag ids. Guid "N" format gives 32 hex
        // digits without hyphens. Pinned, archived and DeletedAt are reset in the SQL below,
        // whatever the source note held.
        Note copy = note.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Version = 1;
        copy.CreatedAt = DateTimeOffset.UtcNow;
        copy.UpdatedAt = DateTimeOffset.UtcNow;
        copy.UpdatedBy = Environment.MachineName;
        copy.Title = note.Title + " (çakışan kopya – " + Environment.MachineName + ")";

        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO Notes (Id, NotebookId, Title, Body, IsPinned, IsArchived, DeletedAt,
                   Color, Version, CreatedAt, UpdatedAt, UpdatedBy)
            VALUES ($id, $notebook, $title, $body, 0, 0, NULL, $color, 1, $created, $updated, $by);
            """);
        SqliteHelpers.With(command, "$id", copy.Id)
            .With("$notebook", copy.NotebookId)
            .With("$title", copy.Title)
            .With("$body", copy.Body)
            .With("$color", copy.Color)
            .With("$created", SqliteHelpers.Iso(copy.CreatedAt))
            .With("$updated", SqliteHelpers.Iso(copy.UpdatedAt))
            .With("$by", copy.UpdatedBy);
        command.ExecuteNonQuery();

        // The copy gets its own NoteTags rows from the cloned tag ids, then its own search row.
        ApplyTags(connection, copy);
        Reindex(connection, copy.Id);
        return copy;
    });

    /// <summary>
    /// SetPinned and SetArchived pass fixed column names into SetFlag, which interpolates the
    /// column into the SQL text.
    /// </summary>
    public void SetPinned(string id, bool pinned) => SetFlag(id, "IsPinned", pinned);

    public void SetArchived(string id, bool archived) => SetFlag(id, "IsArchived", archived);

    /// <summary>
    /// Every flag change bumps Version, so an editor still holding the previous version gets
    /// Conflict from Save. There is no Reindex because the search text does not change.
    /// </summary>
    private void SetFlag(string id, string column, bool value) => database.Write(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            $"UPDATE Notes SET {column} = $value, Version = Version + 1, UpdatedAt = $updated, UpdatedBy = $by WHERE Id = $id;");
        SqliteHelpers.With(command, "$value", value ? 1 : 0)
            .With("$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$by", Environment.MachineName)
            .With("$id", id);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// A null notebookId stores NULL, leaving the note in no notebook. Version is bumped like every
    /// other write.
    /// </summary>
    public void MoveToNotebook(string id, string? notebookId) => database.Write(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "UPDATE Notes SET NotebookId = $notebook, Version = Version + 1, UpdatedAt = $updated WHERE Id = $id;");
        SqliteHelpers.With(command, "$notebook", notebookId)
            .With("$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$id", id);
        command.ExecuteNonQuery();
    });

    /// <summary>Sets or clears a note's color (null for none).</summary>
    public void SetColor(string id, string? color) => database.Write(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "UPDATE Notes SET Color = $color, Version = Version + 1, UpdatedAt = $updated WHERE Id = $id;");
        // Version is bumped here too, so a stale editor cannot save over the new colour without a
        // conflict.
        SqliteHelpers.With(command, "$color", color)
            .With("$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$id", id);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// DeletedAt and UpdatedAt get the same timestamp. Pinning is cleared, so a restored note comes
    /// back unpinned. The search row is kept, which lets Trash-scope searches still find the note.
    /// </summary>
    public void MoveToTrash(string id) => database.Write(connection =>
    {
        using (SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            UPDATE Notes SET DeletedAt = $deleted, IsPinned = 0, Version = Version + 1, UpdatedAt = $deleted
            WHERE Id = $id;
            """))
        {
            SqliteHelpers.With(command, "$deleted", SqliteHelpers.Iso(DateTimeOffset.UtcNow));
            SqliteHelpers.With(command, "$id", id);
            command.ExecuteNonQuery();
        }

        // A trashed note is no longer edited — release any held lock now.
        using SqliteCommand release = SqliteHelpers.Cmd(connection, "DELETE FROM EditLocks WHERE NoteId = $id;");
        SqliteHelpers.With(release, "$id", id);
        release.ExecuteNonQuery();
    });

    public void RestoreFromTrash(string id) => database.Write(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "UPDATE Notes SET DeletedAt = NULL, Version = Version + 1, UpdatedAt = $updated WHERE Id = $id;");
        // Only DeletedAt is cleared; the pin removed by MoveToTrash stays off.
        SqliteHelpers.With(command, "$updated", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$id", id);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// Removes notes permanently, leaving a sync tombstone for synchronised
    /// ones and clearing their search rows. Returns the SHA-256 of every
    /// attachment blob that is now referenced by nothing, so the caller can
    /// delete the corresponding files.
    /// </summary>
    public IReadOnlyList<string> DeleteForever(IReadOnlyList<string> ids) => database.Write(connection =>
    {
        // Attachment hashes are collected before each note row is deleted. They become return
        // values only if no Attachments row still uses them once every id has been processed.
        var orphanedShas = new List<string>();

        // An id with no matching note produces no hashes, no tombstone and no deleted row; only
        // its search cleanup still runs.
        foreach (string id in ids)
        {
            using (SqliteCommand command = SqliteHelpers.Cmd(connection,
                "SELECT Sha256 FROM Attachments WHERE NoteId = $id;"))
            {
                SqliteHelpers.With(command, "$id", id);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    orphanedShas.Add(reader.GetString(0));
                }
            }

            // A note about to vanish for good becomes a tombstone so partners
            // propagate the delete on their next pull. Notes that were never
            // synchronised (no SyncState row) simply disappear without one.
            using (SqliteCommand tombstone = SqliteHelpers.Cmd(connection,
                """
                INSERT INTO SyncTombstones (NoteId, RemoteVersion, Title, DeletedAt)
                SELECT s.NoteId, s.RemoteVersion, n.Title, $at
                FROM SyncState s JOIN Notes n ON n.Id = s.NoteId
                WHERE s.NoteId = $id
                ON CONFLICT(NoteId) DO UPDATE SET RemoteVersion = excluded.RemoteVersion;
                """))
            {
                // The INSERT … SELECT inserts nothing without a SyncState row. On a repeated
                // tombstone, only RemoteVersion is updated; the earlier Title and DeletedAt are
                // kept.
                SqliteHelpers.With(tombstone, "$id", id)
                    .With("$at", SqliteHelpers.Iso(DateTimeOffset.UtcNow));
                tombstone.ExecuteNonQuery();
            }

            using SqliteCommand delete = SqliteHelpers.Cmd(connection, "DELETE FROM Notes WHERE Id = $id;");
            SqliteHelpers.With(delete, "$id", id);
            delete.ExecuteNonQuery();

            // Removes both the FTS row and its NoteSearchRow mapping for the deleted note.
            ClearSearchRow(connection, id);
        }

        var stillUsed = new HashSet<string>();
        // Each distinct hash is checked once. A NULL scalar is treated as a count of zero.
        foreach (string sha in orphanedShas.Distinct())
        {
            using SqliteCommand command = SqliteHelpers.Cmd(connection, "SELECT COUNT(*) FROM Attachments WHERE Sha256 = $sha;");
            SqliteHelpers.With(command, "$sha", sha);
            if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) > 0)
            {
                stillUsed.Add(sha);
            }
        }

        // Suppose two deleted notes both used hash X and a surviving note also uses X: X is still
        // counted and is not returned. A hash Y used only by deleted notes is returned once.
        return orphanedShas.Distinct().Where(sha => !stillUsed.Contains(sha)).ToList();
    });

    /// <summary>
    /// Trash ids are read in one Read call, then deleted in a separate Write.
    /// </summary>
    public IReadOnlyList<string> EmptyTrash() => DeleteForever(AllNoteIds(NoteScope.Trash));

    /// <summary>Purges trash entries deleted more than <paramref name="days"/> days ago.</summary>
    public IReadOnlyList<string> PurgeTrashOlderThan(int days)
    {
        // The cutoff is computed once before the scan. With days = 30, a note trashed 31 days ago
        // is purged and one trashed 29 days ago is kept. A negative value moves the cutoff into
        // the future, so every trashed note qualifies.
        DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddDays(-days);
        List<string> expired = database.Read(connection =>
        {
            using SqliteCommand command = SqliteHelpers.Cmd(connection,
                "SELECT Id, DeletedAt FROM Notes WHERE DeletedAt IS NOT NULL;");
            using SqliteDataReader reader = command.ExecuteReader();

            var ids = new List<string>();
            while (reader.Read())
            {
                // DeletedAt is parsed and compared in code here, not compared as text in SQL.
                DateTimeOffset deletedAt = SqliteHelpers.GetDate(reader, 1);
                if (deletedAt < cutoff)
                {
                    ids.Add(reader.GetString(0));
                }
            }

            return ids;
        });

        // With nothing expired, no write is started and an empty array is returned.
        return expired.Count == 0 ? Array.Empty<string>() : DeleteForever(expired);
    }

    /// <summary>
    /// Replaces a note's tags with the given names (creating missing tags)
    /// and marks the note's sync state as changed.
    /// </summary>
    public void SetTags(string noteId, IReadOnlyList<string> tagNames) => database.Write(connection =>
    {
        // An unknown note id returns silently: no tags are created and nothing is bumped.
        Note? note = Load(connection, noteId);
        if (note is null)
        {
            return;
        }

        // Blank or whitespace-only names are dropped. Each remaining name is resolved or created
        // through TagStore.GetOrCreate. Names that resolve to the same id collapse into one, so
        // ["a", " ", "a"] yields a single tag.
        note.TagIds = tagNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => TagStore.GetOrCreate(connection, name).Id)
            .Distinct()
            .ToList();

        // The stored tag links are replaced first, so Reindex picks up the new tag names.
        ApplyTags(connection, note);
        Reindex(connection, noteId);

        // The tags are part of the note, so its version moves like on every other write: an editor
        // still holding the earlier version meets Save's conflict instead of writing its old tags back.
        using (SqliteCommand bump = SqliteHelpers.Cmd(connection, "UPDATE Notes SET Version = Version + 1 WHERE Id = $id;"))
        {
            SqliteHelpers.With(bump, "$id", noteId);
            bump.ExecuteNonQuery();
        }

        // LocalVersion -1 marks the change as not yet pushed.
        using SqliteCommand sync = SqliteHelpers.Cmd(connection,
            "UPDATE SyncState SET LocalVersion = -1 WHERE NoteId = $id;");
        SqliteHelpers.With(sync, "$id", noteId);
        sync.ExecuteNonQuery();
    });

    /// <summary>
    /// This is a full replacement: every existing link is deleted, then each distinct id is
    /// inserted. An empty TagIds list leaves the note with no tags, and INSERT OR IGNORE skips a
    /// link that already exists.
    /// </summary>
    private static void ApplyTags(SqliteConnection connection, Note note)
    {
        using (SqliteCommand clear = SqliteHelpers.Cmd(connection, "DELETE FROM NoteTags WHERE NoteId = $id;"))
        {
            SqliteHelpers.With(clear, "$id", note.Id);
            clear.ExecuteNonQuery();
        }

        foreach (string tagId in note.TagIds.Distinct())
        {
            using SqliteCommand insert = SqliteHelpers.Cmd(connection,
                "INSERT OR IGNORE INTO NoteTags (NoteId, TagId) VALUES ($note, $tag);");
            SqliteHelpers.With(insert, "$note", note.Id).With("$tag", tagId);
            insert.ExecuteNonQuery();
        }
    }

    // ---- Versioning (linear local history) --------------------------------

    private static void SnapshotRevision(SqliteConnection connection, Note previous)
    {
        // Only the newest revision's SavedAt matters. If it is less than RevisionCoalesceWindow
        // old, no snapshot is taken. Say the last snapshot was 4 minutes ago: a burst of saves
        // then keeps only the content from before the burst began.
        using (SqliteCommand latest = SqliteHelpers.Cmd(connection,
            "SELECT SavedAt FROM NoteRevisions WHERE NoteId = $id ORDER BY SavedAt DESC LIMIT 1;"))
        {
            SqliteHelpers.With(latest, "$id", previous.Id);
            // If there is no earlier revision or its timestamp does not parse, the method falls
            // through and inserts a snapshot.
            if (latest.ExecuteScalar() is string lastSaved &&
                DateTimeOffset.TryParse(lastSaved, out DateTimeOffset lastSavedAt) &&
                DateTimeOffset.UtcNow - lastSavedAt < RevisionCoalesceWindow)
            {
                return;
            }
        }

        using SqliteCommand insert = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO NoteRevisions (NoteId, Title, Body, SavedAt, SavedBy)
            VALUES ($note, $title, $body, $saved, $by);
            """);
        // SavedAt is the time of the snapshot, but SavedBy is the author of the previous content
        // (previous.UpdatedBy), not this machine.
        SqliteHelpers.With(insert, "$note", previous.Id)
            .With("$title", previous.Title)
            .With("$body", previous.Body)
            .With("$saved", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$by", previous.UpdatedBy);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps the newest MaxRevisionsPerNote rows by SavedAt and deletes the rest; with 31
    /// revisions, the oldest one goes. The limit is written into the SQL text rather than bound as
    /// a parameter.
    /// </summary>
    private static void TrimRevisions(SqliteConnection connection, string noteId)
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            $"""
            DELETE FROM NoteRevisions WHERE NoteId = $id AND Id NOT IN (
                SELECT Id FROM NoteRevisions WHERE NoteId = $id ORDER BY SavedAt DESC LIMIT {MaxRevisionsPerNote}
            );
            """);
        SqliteHelpers.With(command, "$id", noteId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Newest first; returns an empty list for a note with no history.
    /// </summary>
    public IReadOnlyList<NoteRevision> GetRevisions(string noteId) => database.Read(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            SELECT Id, NoteId, Title, Body, SavedAt, SavedBy FROM NoteRevisions
            WHERE NoteId = $id ORDER BY SavedAt DESC;
            """);
        SqliteHelpers.With(command, "$id", noteId);
        using SqliteDataReader reader = command.ExecuteReader();

        var revisions = new List<NoteRevision>();
        while (reader.Read())
        {
            revisions.Add(new NoteRevision
            {
                Id = reader.GetInt64(0),
                NoteId = reader.GetString(1),
                Title = reader.GetString(2),
                Body = reader.GetString(3),
                SavedAt = SqliteHelpers.GetDate(reader, 4),
                SavedBy = reader.GetString(5),
            });
        }

        return revisions;
    });

    // ---- FTS5 maintenance --------------------------------------------------

    /// <summary>
    /// Rebuilds the search text for one note from its current title, body,
    /// tags and attachments, folding Turkish text for matching.
    /// </summary>
    internal static void Reindex(SqliteConnection connection, string noteId)
    {
        // Clearing first means a note never has two search rows. If the note no longer exists, the
        // method returns after clearing, so a missing note also ends up with no search row.
        ClearSearchRow(connection, noteId);

        string title;
        string body;

        using (SqliteCommand command = SqliteHelpers.Cmd(connection, "SELECT Title, Body FROM Notes WHERE Id = $id;"))
        {
            SqliteHelpers.With(command, "$id", noteId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return;
            }

            title = reader.GetString(0);
            body = reader.GetString(1);
        }

        // Tag names are joined with single spaces into one text column.
        string tags = string.Join(' ', TagStore.NamesForNote(connection, noteId));

        string attachmentText;
        var attach = new StringBuilder();
        using (SqliteCommand command = SqliteHelpers.Cmd(connection, "SELECT FileName, TextContent FROM Attachments WHERE NoteId = $id;"))
        {
            SqliteHelpers.With(command, "$id", noteId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The file name is always indexed; the extracted text only when it is not NULL.
                attach.Append(reader.GetString(0)).Append(' ');
                if (!reader.IsDBNull(1))
                {
                    attach.Append(reader.GetString(1)).Append(' ');
                }
            }
        }

        attachmentText = attach.ToString();

        using (SqliteCommand ins = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO NoteSearch (NoteId, Title, Body, Tags, Attach)
            VALUES ($id, $title, $body, $tags, $attach);
            """))
        {
            // Every indexed column is folded with TurkishText.Fold, and the body is reduced to
            // plain text first so markdown syntax is not indexed. NoteId is stored unfolded so it
            // can be matched exactly.
            SqliteHelpers.With(ins, "$id", noteId)
                .With("$title", TurkishText.Fold(title))
                .With("$body", TurkishText.Fold(MarkdownText.ToPlainText(body)))
                .With("$tags", TurkishText.Fold(tags))
                .With("$attach", TurkishText.Fold(attachmentText));
            ins.ExecuteNonQuery();
        }

        using SqliteCommand remember = SqliteHelpers.Cmd(connection,
            "INSERT OR REPLACE INTO NoteSearchRow (NoteId, SearchRowid) VALUES ($id, last_insert_rowid());");
        // last_insert_rowid() is the FTS rowid just created on this connection, so this statement
        // must directly follow the NoteSearch insert. It records where ClearSearchRow will find
        // the row.
        SqliteHelpers.With(remember, "$id", noteId);
        remember.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes by the remembered rowid first, and requires NoteId to match as well. If that removes
    /// nothing, it falls back to deleting by NoteId. The mapping row is then removed in every case.
    /// </summary>
    private static void ClearSearchRow(SqliteConnection connection, string noteId)
    {
        long? rowid = null;

        using (SqliteCommand lookup = SqliteHelpers.Cmd(connection, "SELECT SearchRowid FROM NoteSearchRow WHERE NoteId = $id;"))
        {
            SqliteHelpers.With(lookup, "$id", noteId);
            // SQLite integers come back as long; any other result leaves rowid null and goes
            // straight to the NoteId purge.
            if (lookup.ExecuteScalar() is long found)
            {
                rowid = found;
            }
        }

        int removed = 0;
        if (rowid is not null)
        {
            using SqliteCommand delete = SqliteHelpers.Cmd(connection, "DELETE FROM NoteSearch WHERE rowid = $rowid AND NoteId = $id;");
            SqliteHelpers.With(delete, "$rowid", rowid).With("$id", noteId);
            removed = delete.ExecuteNonQuery();
        }

        // The remembered rowid may have gone stale (e.g. after a rebuild);
        // make absolutely sure nothing tied to this note survives.
        if (removed == 0)
        {
            using SqliteCommand purge = SqliteHelpers.Cmd(connection, "DELETE FROM NoteSearch WHERE NoteId = $id;");
            SqliteHelpers.With(purge, "$id", noteId);
            purge.ExecuteNonQuery();
        }

        using SqliteCommand forget = SqliteHelpers.Cmd(connection, "DELETE FROM NoteSearchRow WHERE NoteId = $id;");
        SqliteHelpers.With(forget, "$id", noteId);
        forget.ExecuteNonQuery();
    }

    /// <summary>Rebuilds the entire search index from scratch. Safe to run any time.</summary>
    public int RebuildSearchIndex() => database.Write(connection =>
    {
        // Both statements run in one command, emptying the search table and the rowid map before
        // any note is reindexed.
        using (SqliteCommand reset = SqliteHelpers.Cmd(connection, "DELETE FROM NoteSearch; DELETE FROM NoteSearchRow;"))
        {
            reset.ExecuteNonQuery();
        }

        var ids = new List<string>();
        using (SqliteCommand command = SqliteHelpers.Cmd(connection, "SELECT Id FROM Notes;"))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                ids.Add(reader.GetString(0));
            }
        }

        foreach (string id in ids)
        {
            Reindex(connection, id);
        }

        // Returns how many notes were reindexed, counting trashed and archived notes too, since
        // all rows are read.
        return ids.Count;
    });

    // ---- Edit locks (warning only) -----------------------------------------

    /// <summary>
    /// The lock on <paramref name="noteId"/> held by ANOTHER session, or null
    /// if the note is free, the lock is stale, or it is ours.
    /// </summary>
    public EditLockInfo? GetActiveLock(string noteId, string mySessionId) => database.Read(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "SELECT NoteId, MachineName, SessionId, HeartbeatAt FROM EditLocks WHERE NoteId = $id;");
        SqliteHelpers.With(command, "$id", noteId);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var found = new EditLockInfo
        {
            NoteId = reader.GetString(0),
            MachineName = reader.GetString(1),
            SessionId = reader.GetString(2),
            HeartbeatAt = SqliteHelpers.GetDate(reader, 3),
        };

        if (found.SessionId == mySessionId)
        {
            return null;
        }

        // The limit is inclusive: a heartbeat exactly LockStaleAfter old still counts as active.
        // One 90 seconds old is returned; one 3 minutes old is treated as free.
        return DateTimeOffset.UtcNow - found.HeartbeatAt <= LockStaleAfter ? found : null;
    });

    /// <summary>Takes the lock or refreshes our heartbeat. Stale locks are overwritten.</summary>
    public void AcquireOrRefreshLock(string noteId, string sessionId) => database.WriteBookkeeping(connection =>
    {
        // Atomic take-or-refresh in one statement: a read-then-write would race
        // and could silently steal a lock held by another session.
        // ON CONFLICT DO UPDATE ... WHERE only overwrites when the holder is us
        // (heartbeat refresh) or the existing lock is stale.
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            """
            INSERT INTO EditLocks (NoteId, MachineName, SessionId, HeartbeatAt)
            VALUES ($note, $machine, $session, $beat)
            ON CONFLICT(NoteId) DO UPDATE SET
                MachineName = excluded.MachineName,
                SessionId   = excluded.SessionId,
                HeartbeatAt = excluded.HeartbeatAt
            WHERE EditLocks.SessionId = excluded.SessionId
               OR julianday(excluded.HeartbeatAt) - julianday(EditLocks.HeartbeatAt) > $staleDays;
            """);
        // julianday differences are in days, so $staleDays is 2 minutes as a day fraction: 2/1440
        // ≈ 0.00139. A heartbeat 3 minutes old gives about 0.00208, which is larger, so the lock
        // is taken over.
        SqliteHelpers.With(command, "$note", noteId)
            .With("$machine", Environment.MachineName)
            .With("$session", sessionId)
            .With("$beat", SqliteHelpers.Iso(DateTimeOffset.UtcNow))
            .With("$staleDays", LockStaleAfter.TotalDays);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// Only deletes when this session holds the lock; another session's lock on the same note is
    /// left in place.
    /// </summary>
    public void ReleaseLock(string noteId, string sessionId) => database.WriteBookkeeping(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection,
            "DELETE FROM EditLocks WHERE NoteId = $note AND SessionId = $session;");
        SqliteHelpers.With(command, "$note", noteId).With("$session", sessionId);
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// Removes every lock this session holds, on every note, in one statement.
    /// </summary>
    public void ReleaseAllLocksForSession(string sessionId) => database.WriteBookkeeping(connection =>
    {
        using SqliteCommand command = SqliteHelpers.Cmd(connection, "DELETE FROM EditLocks WHERE SessionId = $session;");
        SqliteHelpers.With(command, "$session", sessionId);
        command.ExecuteNonQuery();
    });
}
