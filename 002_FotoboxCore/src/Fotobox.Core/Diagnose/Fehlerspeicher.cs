/*
 * Keeps an error log in the SQLite table fehlerspeicher. Report and Resolve only put an operation
 * on a concurrent queue. A single thread-pool worker, or a caller waiting in Flush, drains that
 * queue in transactions of up to 50 operations. Write merges a report into an open row that has
 * the same key, or into an identical unkeyed row seen within 15 minutes. All reading and clearing
 * methods call Flush first, so they see queued reports. The shared state is _pending, _draining,
 * _drainGate and the thread-static _inDrain, and together they keep at most one drain running.
 * When the database fails, messages go to the Rueckfall callback instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Fotobox.Core;

/// <summary>
/// Der Fehlerspeicher. Nimmt Fehlermeldungen entgegen, legt sie im Hintergrund in die lokale
/// Datenbank und fasst gleiche, noch offene Meldungen zusammen.
/// </summary>
public sealed class Fehlerspeicher
{
    /// <summary>So viel Tage bleibt eine Meldung stehen. Länger braucht keiner.</summary>
    public static readonly TimeSpan MaxAlter = TimeSpan.FromDays(180);

    /// <summary>Höchstzahl der Meldungen, die <see cref="Eintraege"/> auf einmal liefert.</summary>
    public const int MaxEintraege = 5000;

    /// <summary>Längster gespeicherter Text einer Meldung.</summary>
    public const int MaxTextLaenge = 300;

    /// <summary>Längstes gespeichertes Detail einer Meldung.</summary>
    public const int MaxDetailLaenge = 4000;

    /// <summary>
    /// Innerhalb dieser Zeit wird dieselbe (noch offene) Meldung zusammengefasst.
    /// </summary>
    public static readonly TimeSpan ZusammenfassenInnerhalb = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Fixed-width format with no zone or fraction, so the SQL text comparisons on zuletzt (&gt;=
    /// $seit, &lt; $grenze) follow chronological order; Parse must use the same format.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// The column order is the contract with Read, which reads by index 0 to 15.
    /// </summary>
    private const string Columns = "id, zeit, zuletzt, bereich, schwere, text, details, feier, veranstaltung, versuche, anzahl, behoben, behoben_zeit, behoben_text, gelesen, schluessel";

    /// <summary>
    /// Set by MachAktuell for the current async flow; Current falls back to Global when it is
    /// unset.
    /// </summary>
    private static readonly AsyncLocal<Fehlerspeicher?> Ambient = new();

    private readonly FotoboxDatabase _database;
    /// <summary>
    /// Operations waiting to be written, in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<Op> _ops = new();
    /// <summary>
    /// Held by whoever drains, either the pool worker in Drain or a waiting Flush, so batches are
    /// never written by two threads at once.
    /// </summary>
    private readonly object _drainGate = new();

    /// <summary>
    /// Count of operations enqueued but not yet written or given to Fallback; Flush waits for it to
    /// reach zero.
    /// </summary>
    private int _pending;
    /// <summary>
    /// 1 while a drain is scheduled or running; Enqueue uses compare-and-swap on it so only one
    /// worker is queued at a time.
    /// </summary>
    private int _draining;
    /// <summary>
    /// Reports written since the last Prune; Apply prunes every 100 reports.
    /// </summary>
    private int _sincePrune;
    /// <summary>
    /// Feier and Veranstaltung snapshot taken once per batch, used by every insert in that batch.
    /// </summary>
    private (string? Feier, string? Veranstaltung) _context;

    /// <summary>
    /// True only on the thread currently draining, so a Flush reached from inside the drain (for
    /// example from a Changed, Kontext or Rueckfall handler) does not wait for work its own thread
    /// holds.
    /// </summary>
    [ThreadStatic]
    private static bool _inDrain;

    /// <summary>
    /// now replaces the clock used for report times and pruning; it defaults to local DateTime.Now.
    /// </summary>
    public Fehlerspeicher(FotoboxDatabase database, Func<DateTime>? now = null)
    {
        _database = database;
        Now = now ?? (() => DateTime.Now);

        // Schema setup and pruning errors of type SqliteException are ignored, so the object is
        // still created; later writes that fail then reach Rueckfall.
        try
        {
            using var connection = database.Open();
            Migrate(connection);
            Prune(connection);
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>Der Speicher des laufenden Ablaufs, sonst der globale.</summary>
    public static Fehlerspeicher? Current => Ambient.Value ?? Global;

    /// <summary>
    /// Used by Current whenever no ambient store is set for the flow.
    /// </summary>
    public static Fehlerspeicher? Global { get; set; }

    /// <summary>Obergrenze. Darüber wird die älteste Meldung gelöscht.</summary>
    public int Grenze { get; init; } = 5000;

    /// <summary>Wann eine Meldung als „jetzt“ gilt.</summary>
    public Func<DateTime> Now { get; set; }

    /// <summary>Feier und Veranstaltung, die einer neuen Meldung mitgegeben werden.</summary>
    public Func<(string? Feier, string? Veranstaltung)>? Kontext { get; set; }

    /// <summary>Wohin eine Fehlermeldung fällt, wenn die Datenbank nicht beschreibbar ist.</summary>
    public Action<string>? Rueckfall { get; set; }

    /// <summary>Der Inhalt des Fehlerspeichers hat sich geändert.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// AsyncLocal values flow into async work started afterwards from this flow, but not back to
    /// the caller of an async method that sets it.
    /// </summary>
    public void MachAktuell()
    {
        Ambient.Value = this;
    }

    /// <summary>Trägt alles nach, was noch im Speicher liegt, und löscht alte Meldungen.</summary>
    public void Aufraeumen()
    {
        // Flushing first means reports still queued are written before old rows are removed;
        // errors here are not caught.
        Flush();
        using var connection = _database.Open();
        Prune(connection);
    }

    // ---------------------------------------------------------------------
    // Melden
    // ---------------------------------------------------------------------

    /// <summary>Meldet einen Fehler. Bei identischer, noch offener Meldung wird sie hochgezählt.</summary>
    public void Report(FehlerMeldung meldung)
    {
        // Returns once the operation is queued, before anything is written; only a failure to
        // enqueue reaches Fallback, and OutOfMemoryException propagates.
        try
        {
            Enqueue(new ReportOp(meldung, Now()));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Fallback(meldung.Text);
        }
    }

    /// <inheritdoc cref="Report(FehlerMeldung)"/>
    public void Report(
        FehlerBereich bereich,
        FehlerSchwere schwere,
        string text,
        string? details = null,
        string? schluessel = null,
        int? versuche = null,
        bool behoben = false)
    {
        // Convenience overload that builds the FehlerMeldung and uses the same queued path.
        Report(new FehlerMeldung(bereich, schwere, text)
        {
            Details = details,
            Schluessel = schluessel,
            Versuche = versuche,
            Behoben = behoben,
        });
    }

    /// <summary>
    /// Hakt eine bekannte Störung ab: Alle offenen Meldungen mit diesem Schlüssel (oder einem
    /// Unterschlüssel „Schlüssel:…“) bleiben stehen und werden als erledigt gezeigt.
    /// </summary>
    public void Resolve(string schluessel, string text, int? versuche = null)
    {
        // Also only queued; the matching rows are updated later by Apply, in order with earlier
        // reports.
        try
        {
            Enqueue(new ResolveOp(schluessel, text, versuche, Now()));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Fallback(text);
        }
    }

    /// <summary>Wartet, bis alle Meldungen geschrieben sind, höchstens <paramref name="timeout"/> (Vorgabe 3 s).</summary>
    public bool Flush(TimeSpan? timeout = null)
    {
        // On the drain thread itself, waiting could never succeed, so this reports the current
        // state at once.
        if (_inDrain)
        {
            return Volatile.Read(in _pending) == 0;
        }

        var start = DateTime.UtcNow;
        // Default wait is 3 s; the deadline is checked only while the gate cannot be taken or the
        // first 20 ms have not passed.
        var grenze = start + (timeout ?? TimeSpan.FromSeconds(3));
        while (Volatile.Read(in _pending) > 0)
        {
            // For the first 20 ms the caller only sleeps and leaves the work to the pool worker;
            // after that it drains itself whenever the gate is free.
            if (DateTime.UtcNow - start > TimeSpan.FromMilliseconds(20) && Monitor.TryEnter(_drainGate))
            {
                try
                {
                    _inDrain = true;
                    // The queue can be empty while _pending is still above zero, when another
                    // thread has taken a batch but has not yet counted it down.
                    if (!_ops.IsEmpty)
                    {
                        DrainAll();
                    }
                }
                finally
                {
                    _inDrain = false;
                    Monitor.Exit(_drainGate);
                }
            }
            else
            {
                if (DateTime.UtcNow > grenze)
                {
                    // Returns false on timeout; queued operations stay in the queue and are still
                    // written later.
                    return false;
                }
                Thread.Sleep(2);
            }
        }
        // Reached only once every enqueued operation has been written or given to Fallback.
        return true;
    }

    // ---------------------------------------------------------------------
    // Lesen
    // ---------------------------------------------------------------------

    /// <summary>Alle Meldungen, neueste zuerst.</summary>
    public IReadOnlyList<FehlerEintrag> Eintraege(FehlerFilter? filter = null)
    {
        // Without a filter: no conditions and at most 500 rows.
        filter ??= new FehlerFilter(null, null, null, false, 500);
        // Waits up to 3 s so recently reported messages are included.
        Flush();

        var conditions = new List<string>();
        var parameters = new List<(string Name, object? Value)>();

        if (filter.Bereich is { } bereich)
        {
            // bereich is stored as the enum name, matching Write.
            conditions.Add("bereich = $bereich");
            parameters.Add(("$bereich", bereich.ToString()));
        }
        if (filter.Seit is { } seit)
        {
            // Compared against zuletzt, so a merged row counts if it was last seen after seit,
            // even if it was first seen earlier.
            conditions.Add("zuletzt >= $seit");
            parameters.Add(("$seit", Format(seit)));
        }
        if (filter.Feier is { } feier)
        {
            conditions.Add("feier = $feier");
            parameters.Add(("$feier", feier));
        }
        if (filter.NurFehler)
        {
            // A fixed enum value, inlined as a number rather than passed as a parameter.
            conditions.Add($"schwere = {(int)FehlerSchwere.Fehler}");
        }

        // Limit is clamped into 1 to 5000: for example 0 becomes 1 and 10000 becomes 5000.
        parameters.Add(("$limit", Math.Clamp(filter.Limit, 1, MaxEintraege)));

        // Conditions are joined with AND; id breaks ties between rows with the same
        // second-resolution zuletzt.
        var sql = $"SELECT {Columns} FROM fehlerspeicher {(conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "")} "
            + "ORDER BY zuletzt DESC, id DESC LIMIT $limit";

        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, sql, parameters.ToArray());
        using var reader = command.ExecuteReader();
        var eintraege = new List<FehlerEintrag>();
        while (reader.Read())
        {
            eintraege.Add(Read(reader));
        }
        return eintraege;
    }

    /// <summary>Wie viele Meldungen insgesamt.</summary>
    public int Anzahl()
    {
        Flush();
        using var connection = _database.Open();
        using var command = FotoboxDatabase.Command(connection, "SELECT COUNT(*) FROM fehlerspeicher", []);
        // SQLite returns COUNT as a 64-bit integer, hence the double cast.
        return (int)(long)command.ExecuteScalar()!;
    }

    /// <summary>Ungelesene Meldungen ab Warnung.</summary>
    public int NeueAnzahl()
    {
        // Waits at most 500 ms and then counts what is in the table, so reports still queued may
        // be missing from the number.
        Flush(TimeSpan.FromMilliseconds(500));
        using var connection = _database.Open();
        // Unread rows with severity Warnung or higher; Write sets gelesen back to 0 when a row is
        // merged again.
        using var command = FotoboxDatabase.Command(connection, $"SELECT COUNT(*) FROM fehlerspeicher WHERE gelesen = 0 AND schwere >= {(int)FehlerSchwere.Warnung}", []);
        return (int)(long)command.ExecuteScalar()!;
    }

    /// <summary>Alle als gelesen markieren.</summary>
    public void AlleGelesen()
    {
        Flush();
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection, "UPDATE fehlerspeicher SET gelesen = 1 WHERE gelesen = 0", []);
        // Raised synchronously on the caller's thread, unlike the Changed raised by the drain.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Alle Meldungen löschen.</summary>
    public void Leeren()
    {
        Flush();
        using var connection = _database.Open();
        FotoboxDatabase.Execute(connection, "DELETE FROM fehlerspeicher", []);
        // Changed is raised even when the table was already empty.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------------
    // Werkzeug: die Kurzfassung einer Ausnahme
    // ---------------------------------------------------------------------

    /// <summary>
    /// Typ, Meldung und die ersten Stapelzeilen einer Ausnahme, dazu bis zu drei innere
    /// Ursachen; gekürzt auf <see cref="MaxDetailLaenge"/>.
    /// </summary>
    public static string Kurzfassung(Exception exception, int maxStackLines = 12)
    {
        var builder = new StringBuilder();
        var tiefe = 0;
        // Walks the outer exception and at most three inner ones (tiefe 0 to 3); a chain of six
        // exceptions shows only the first four.
        for (var innen = exception; innen is not null && tiefe < 4; innen = innen.InnerException, tiefe++)
        {
            if (tiefe > 0)
            {
                builder.AppendLine("--- Ursache:");
            }
            builder.Append(innen.GetType().FullName).Append(": ").AppendLine(innen.Message);

            if (innen.StackTrace is { } stack)
            {
                // Trimming also strips the carriage return of Windows line ends.
                var zeilen = stack.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var zeile in zeilen.Take(maxStackLines))
                {
                    builder.Append("  ").AppendLine(zeile);
                }
                // For example, 20 stack lines with the default 12 print 12 lines and then "… 8
                // weitere Zeilen".
                if (zeilen.Length > maxStackLines)
                {
                    builder.Append("  … ").Append(zeilen.Length - maxStackLines).AppendLine(" weitere Zeilen");
                }
            }
        }
        // TrimEnd drops the final line break before the text is cut to 4000 characters.
        return Cut(builder.ToString().TrimEnd(), MaxDetailLaenge);
    }

    /// <summary>
    /// Display name of an area; any value not listed shows as "Sonstiges".
    /// </summary>
    public static string Label(FehlerBereich bereich) => bereich switch
    {
        FehlerBereich.Drucker => "Drucker",
        FehlerBereich.Kamera => "Kamera",
        FehlerBereich.Speichern => "Speichern",
        FehlerBereich.Teilen => "Teilen & WLAN",
        FehlerBereich.Absturz => "Absturz & Neustart",
        FehlerBereich.Update => "Update",
        FehlerBereich.Lizenz => "Lizenz",
        _ => "Sonstiges",
    };

    /// <summary>
    /// Any severity other than Warnung or Fehler shows as "Hinweis".
    /// </summary>
    public static string Label(FehlerSchwere schwere) => schwere switch
    {
        FehlerSchwere.Warnung => "Warnung",
        FehlerSchwere.Fehler => "Fehler",
        _ => "Hinweis",
    };

    // ---------------------------------------------------------------------
    // Schreiben
    // ---------------------------------------------------------------------

    private void Enqueue(Op op)
    {
        // Counted before enqueueing, so Flush cannot see zero while the operation is already in
        // the queue.
        Interlocked.Increment(ref _pending);
        _ops.Enqueue(op);

        // Only the caller that flips _draining from 0 to 1 schedules a worker; the others rely on
        // the running drain to pick up their operation.
        if (Interlocked.CompareExchange(ref _draining, 1, 0) == 0)
        {
            // UnsafeQueueUserWorkItem does not carry the execution context, so the worker does not
            // see the caller's AsyncLocal values.
            ThreadPool.UnsafeQueueUserWorkItem(_ => Drain(), null);
        }
    }

    private void Drain()
    {
        // Blocks while a Flush caller is draining, then finds the queue already empty or drains
        // what is left.
        lock (_drainGate)
        {
            _inDrain = true;
            try
            {
                DrainAll();
            }
            finally
            {
                _inDrain = false;
            }
        }
    }

    /// <summary>
    /// Writes batches until the queue is empty, then releases _draining; the loop condition takes
    /// the flag back if operations arrived during the release, because those enqueuers saw the flag
    /// still set and scheduled no worker.
    /// </summary>
    private void DrainAll()
    {
        do
        {
            var written = false;
            try
            {
                // One connection serves every batch of this pass; if opening it fails, the outer
                // catch handles the failure.
                using var connection = _database.Open();
                while (!_ops.IsEmpty)
                {
                    var batch = new List<Op>();
                    // At most 50 operations per transaction.
                    while (batch.Count < 50 && _ops.TryDequeue(out var next))
                    {
                        batch.Add(next);
                    }

                    var inTransaction = false;
                    try
                    {
                        try
                        {
                            // Kontext is called once per batch; if it throws, SafeContext yields
                            // no Feier and no Veranstaltung.
                            _context = SafeContext();
                            // IMMEDIATE takes the write lock at the start of the transaction
                            // rather than at the first write.
                            FotoboxDatabase.Execute(connection, "BEGIN IMMEDIATE", []);
                            inTransaction = true;
                            foreach (var op in batch)
                            {
                                try
                                {
                                    // A failing operation goes to Fallback on its own while the
                                    // rest of the batch continues and is committed.
                                    Apply(connection, op);
                                    // Marks that Changed should be raised after this pass.
                                    written = true;
                                }
                                catch (Exception exception) when (exception is SqliteException or InvalidOperationException or IOException)
                                {
                                    Fallback(Describe(op));
                                }
                            }
                            FotoboxDatabase.Execute(connection, "COMMIT", []);
                            inTransaction = false;
                        }
                        catch (Exception exception) when (exception is SqliteException or InvalidOperationException or IOException)
                        {
                            // Rollback only when BEGIN succeeded; then every operation of the
                            // batch goes to Fallback.
                            if (inTransaction)
                            {
                                TryRollback(connection);
                            }
                            foreach (var failed in batch)
                            {
                                Fallback(Describe(failed));
                            }
                        }
                    }
                    finally
                    {
                        // Counted down on success and failure alike, so Flush is not left waiting
                        // for a batch that was dropped.
                        Interlocked.Add(ref _pending, -batch.Count);
                    }
                }
            }
            catch (Exception exception) when (exception is SqliteException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // When the connection itself fails, everything still queued is handed to Fallback
                // and counted down; the current batch was already counted in the inner finally.
                while (_ops.TryDequeue(out var lost))
                {
                    Fallback(Describe(lost));
                    Interlocked.Decrement(ref _pending);
                }
            }
            finally
            {
                // Released before Changed runs, so a report from a handler can schedule a new
                // worker or be caught by the loop condition.
                Volatile.Write(ref _draining, 0);
            }

            if (written)
            {
                try
                {
                    // Runs while this thread still holds the gate and has _inDrain set; exceptions
                    // from handlers are ignored.
                    Changed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                }
            }
        }
        while (!_ops.IsEmpty && Interlocked.CompareExchange(ref _draining, 1, 0) == 0);
    }

    /// <summary>
    /// A failed ROLLBACK, for example when no transaction is active any more, is ignored.
    /// </summary>
    private static void TryRollback(SqliteConnection connection)
    {
        try
        {
            FotoboxDatabase.Execute(connection, "ROLLBACK", []);
        }
        catch (SqliteException)
        {
        }
    }

    private void Apply(SqliteConnection connection, Op op)
    {
        switch (op)
        {
            case ReportOp report:
                Write(connection, report);
                // Pruning runs inside the current transaction after every 100th written report.
                if (++_sincePrune >= 100)
                {
                    _sincePrune = 0;
                    Prune(connection);
                }
                break;

            case ResolveOp resolve:
                // Closes open rows whose key equals schluessel or starts with schluessel followed
                // by ':'. For example, Resolve("drucker") closes "drucker" and "drucker:papier"
                // but not "druckerX". A null versuche keeps the stored count.
                FotoboxDatabase.Execute(connection, """
                    UPDATE fehlerspeicher SET behoben = 1, behoben_zeit = $zeit, behoben_text = $text,
                        versuche = COALESCE($versuche, versuche)
                    WHERE behoben = 0 AND (schluessel = $schluessel OR substr(schluessel, 1, length($schluessel) + 1) = $schluessel || ':')
                    """,
                    [
                        ("$zeit", Format(resolve.Zeit)),
                        ("$text", Cut(resolve.Text, MaxTextLaenge)),
                        ("$versuche", resolve.Versuche),
                        ("$schluessel", resolve.Schluessel),
                    ]);
                break;
        }
    }

    private void Write(SqliteConnection connection, ReportOp op)
    {
        var meldung = op.Meldung;
        // The text is trimmed and then cut to 300 characters; it is also the text used for
        // merging.
        var text = Cut(meldung.Text.Trim(), MaxTextLaenge);
        // Empty details are stored as null.
        var details = meldung.Details is { Length: > 0 } roh ? Cut(roh, MaxDetailLaenge) : null;
        var zeit = Format(op.Zeit);

        // A keyed report updates the newest open row with that key, whatever its age, area or
        // text.
        if (meldung.Schluessel is { } schluessel)
        {
            using var command = FotoboxDatabase.Command(connection,
                "SELECT id, details FROM fehlerspeicher WHERE schluessel = $key AND behoben = 0 ORDER BY id DESC LIMIT 1",
                [("$key", schluessel)]);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                var id = reader.GetInt64(0);
                var bisher = reader.IsDBNull(1) ? null : reader.GetString(1);
                // The reader must be closed before the UPDATE runs on the same connection.
                reader.Close();

                // Prepends a new history entry: at 14:03:07 with text "Papier leer", it becomes
                // "14:03:07  Papier leer" plus the indented details, followed by the earlier
                // details. The cut to 4000 drops the oldest history first.
                var neu = $"{op.Zeit:HH:mm:ss}  {text}" + (details == null ? "" : Environment.NewLine + Indent(details));
                var verlauf = Cut(bisher == null ? neu : neu + Environment.NewLine + bisher, MaxDetailLaenge);

                // Severity and text follow the latest report, and a report with Behoben set closes
                // the row. gelesen is reset only when the new severity is higher than the stored
                // one, because SET expressions read the row's old values.
                FotoboxDatabase.Execute(connection, """
                    UPDATE fehlerspeicher SET zuletzt = $zeit, schwere = $schwere, text = $text, details = $details,
                        versuche = COALESCE($versuche, versuche), anzahl = anzahl + 1,
                        behoben = $behoben, behoben_zeit = CASE WHEN $behoben = 1 THEN $zeit ELSE NULL END,
                        behoben_text = CASE WHEN $behoben = 1 THEN $text ELSE NULL END,
                        gelesen = CASE WHEN $schwere > schwere THEN 0 ELSE gelesen END
                    WHERE id = $id
                    """,
                    [
                        ("$zeit", zeit),
                        ("$schwere", (int)meldung.Schwere),
                        ("$text", text),
                        ("$details", verlauf),
                        ("$versuche", meldung.Versuche),
                        ("$behoben", meldung.Behoben ? 1 : 0),
                        ("$id", id),
                    ]);
                return;
            }
        }
        else
        {
            // An unkeyed report merges only with an open, unkeyed row of the same area, severity
            // and text last seen within 15 minutes. For example, a report at 10:20 matches a row
            // with zuletzt 10:06 but not 10:04.
            using var command = FotoboxDatabase.Command(connection, """
                SELECT id FROM fehlerspeicher
                WHERE schluessel IS NULL AND behoben = 0 AND bereich = $bereich AND schwere = $schwere AND text = $text AND zuletzt >= $seit
                ORDER BY id DESC LIMIT 1
                """,
                [
                    ("$bereich", meldung.Bereich.ToString()),
                    ("$schwere", (int)meldung.Schwere),
                    ("$text", text),
                    ("$seit", Format(op.Zeit - ZusammenfassenInnerhalb)),
                ]);
            // Reports with Behoben set are never merged on this path and skip the query.
            if (!meldung.Behoben && command.ExecuteScalar() is long id)
            {
                // Stored details are replaced only when the new report has some, and the row
                // becomes unread again.
                FotoboxDatabase.Execute(connection, """
                    UPDATE fehlerspeicher SET zuletzt = $zeit, anzahl = anzahl + 1, details = COALESCE($details, details), gelesen = 0,
                        versuche = COALESCE($versuche, versuche)
                    WHERE id = $id
                    """,
                    [
                        ("$zeit", zeit),
                        ("$details", details),
                        ("$versuche", meldung.Versuche),
                        ("$id", id),
                    ]);
                return;
            }
        }

        // Reached when nothing matched, including a keyed report with no open row for its key.
        var veranstaltung = _context.Veranstaltung;
        // Veranstaltung is cut to 120 characters. A null or negative versuche is stored as 0, and
        // a report with Behoben set is stored as already closed with its own time and text.
        FotoboxDatabase.Execute(connection, """
            INSERT INTO fehlerspeicher (zeit, zuletzt, bereich, schwere, text, details, feier, veranstaltung, versuche, anzahl,
                behoben, behoben_zeit, behoben_text, gelesen, schluessel)
            VALUES ($zeit, $zeit, $bereich, $schwere, $text, $details, $feier, $veranstaltung, $versuche, 1,
                $behoben, $behoben_zeit, $behoben_text, 0, $schluessel)
            """,
            [
                ("$zeit", zeit),
                ("$bereich", meldung.Bereich.ToString()),
                ("$schwere", (int)meldung.Schwere),
                ("$text", text),
                ("$details", details),
                ("$feier", _context.Feier),
                ("$veranstaltung", veranstaltung != null ? Cut(veranstaltung, 120) : null),
                ("$versuche", Math.Max(0, meldung.Versuche.GetValueOrDefault())),
                ("$behoben", meldung.Behoben ? 1 : 0),
                ("$behoben_zeit", meldung.Behoben ? zeit : null),
                ("$behoben_text", meldung.Behoben ? text : null),
                ("$schluessel", meldung.Schluessel),
            ]);
    }

    /// <summary>
    /// Creates a minimal table and then adds each missing column, so an older table is upgraded in
    /// place; running it again changes nothing.
    /// </summary>
    private static void Migrate(SqliteConnection connection)
    {
        FotoboxDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS fehlerspeicher (
                id    INTEGER PRIMARY KEY AUTOINCREMENT,
                zeit  TEXT    NOT NULL,
                text  TEXT    NOT NULL
            );
            """, []);

        var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = FotoboxDatabase.Command(connection, "PRAGMA table_info(fehlerspeicher)", []))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                vorhanden.Add(reader.GetString(1));
            }
        }

        (string Name, string Typ)[] spalten =
        [
            ("zuletzt", "TEXT NOT NULL DEFAULT ''"),
            ("bereich", "TEXT NOT NULL DEFAULT 'Sonstiges'"),
            ("schwere", "INTEGER NOT NULL DEFAULT 2"),
            ("details", "TEXT"),
            ("feier", "TEXT"),
            ("veranstaltung", "TEXT"),
            ("versuche", "INTEGER NOT NULL DEFAULT 0"),
            ("anzahl", "INTEGER NOT NULL DEFAULT 1"),
            ("behoben", "INTEGER NOT NULL DEFAULT 0"),
            ("behoben_zeit", "TEXT"),
            ("behoben_text", "TEXT"),
            ("gelesen", "INTEGER NOT NULL DEFAULT 0"),
            ("schluessel", "TEXT"),
        ];
        foreach (var (name, typ) in spalten)
        {
            if (!vorhanden.Contains(name))
            {
                // Column names and types come only from the fixed list above.
                FotoboxDatabase.Execute(connection, "ALTER TABLE fehlerspeicher ADD COLUMN " + name + " " + typ, []);
            }
        }

        // Rows that existed before zuletzt was added carry its '' default and take zeit instead,
        // so sorting and pruning work on them.
        FotoboxDatabase.Execute(connection, """
            UPDATE fehlerspeicher SET zuletzt = zeit WHERE zuletzt = '';
            CREATE INDEX IF NOT EXISTS fehlerspeicher_zuletzt ON fehlerspeicher (zuletzt);
            CREATE INDEX IF NOT EXISTS fehlerspeicher_schluessel ON fehlerspeicher (schluessel);
            """, []);
    }

    /// <summary>
    /// First removes rows last seen more than 180 days ago, then keeps only the Grenze highest ids.
    /// With Grenze 5000 and 5003 rows, the three earliest-created rows go, even if they were merged
    /// recently.
    /// </summary>
    private void Prune(SqliteConnection connection)
    {
        FotoboxDatabase.Execute(connection, """
            DELETE FROM fehlerspeicher WHERE zuletzt < $grenze;
            DELETE FROM fehlerspeicher WHERE id NOT IN (SELECT id FROM fehlerspeicher ORDER BY id DESC LIMIT $max);
            """,
            [
                ("$grenze", Format(Now() - MaxAlter)),
                ("$max", Grenze),
            ]);
    }

    /// <summary>
    /// Reads by the index order of Columns. Times that do not parse become DateTime.MinValue,
    /// unknown area names become Sonstiges, and severity is clamped to 0 through 2.
    /// </summary>
    private static FehlerEintrag Read(SqliteDataReader r)
    {
        string? Text(int i) => r.IsDBNull(i) ? null : r.GetString(i);

        var id = r.GetInt64(0);
        var zeit = Parse(r.GetString(1));
        var zuletzt = Parse(r.GetString(2));
        var bereich = Enum.TryParse<FehlerBereich>(r.GetString(3), out var b) ? b : FehlerBereich.Sonstiges;
        var schwere = (FehlerSchwere)(int)Math.Clamp(r.GetInt64(4), 0L, 2L);
        var text = r.GetString(5);
        var details = Text(6);
        var feier = Text(7);
        var veranstaltung = Text(8);
        var versuche = (int)r.GetInt64(9);
        var anzahl = (int)r.GetInt64(10);
        var behoben = r.GetInt64(11) != 0;
        var behobenZeitText = Text(12);
        DateTime? behobenZeit = behobenZeitText == null ? null : Parse(behobenZeitText);

        return new FehlerEintrag(id, zeit, zuletzt, bereich, schwere, text, details, feier, veranstaltung,
            versuche, anzahl, behoben, behobenZeit, Text(13), r.GetInt64(14) != 0, Text(15));
    }

    /// <summary>
    /// A missing or throwing Kontext gives (null, null) rather than stopping the batch.
    /// </summary>
    private (string? Feier, string? Veranstaltung) SafeContext()
    {
        try
        {
            return Kontext?.Invoke() ?? (null, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Adds a fixed prefix; exceptions from the callback are ignored so the drain keeps going.
    /// </summary>
    private void Fallback(string text)
    {
        try
        {
            Rueckfall?.Invoke("Fehlerspeicher nicht beschreibbar: " + text);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// One line per lost operation for Fallback, built from the report's labels and text or from
    /// the resolve key and text.
    /// </summary>
    private static string Describe(Op op) => op switch
    {
        ReportOp report => $"[{Label(report.Meldung.Bereich)} · {Label(report.Meldung.Schwere)}] {report.Meldung.Text}",
        ResolveOp resolve => "[behoben: " + resolve.Schluessel + "] " + resolve.Text,
        _ => op.ToString() ?? "",
    };

    private static string Indent(string text)
    {
        // Each line gets four spaces of indent, and a trailing carriage return is removed.
        return string.Join(Environment.NewLine, text.Split('\n').Select(l => "    " + l.TrimEnd('\r')));
    }

    private static string Cut(string text, int max)
    {
        // The result is exactly max characters including the ellipsis: a 305-character text with
        // max 300 becomes 299 characters plus "…".
        return text.Length > max ? text.Substring(0, max - 1) + "…" : text;
    }

    private static string Format(DateTime time)
    {
        // Invariant culture keeps the stored format independent of the machine's locale.
        return time.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    private static DateTime Parse(string text)
    {
        // Text not in TimeFormat yields DateTime.MinValue instead of throwing.
        return DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time
            : DateTime.MinValue;
    }

    /// <summary>
    /// Queue entries: ReportOp carries a message and its report time, and ResolveOp carries a key,
    /// closing text, optional attempt count and time.
    /// </summary>
    private abstract record Op;

    private sealed record ReportOp(FehlerMeldung Meldung, DateTime Zeit) : Op;

    private sealed record ResolveOp(string Schluessel, string Text, int? Versuche, DateTime Zeit) : Op;
}
