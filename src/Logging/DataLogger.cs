using Microsoft.Data.Sqlite;
using UpsMonitor.PowerLink.Models;
using UpsMonitor.PowerLink.Protocol;

namespace UpsMonitor.Logging;

/// <summary>
/// Writes metrics, events and self-test runs to one SQLite file and reads them back by time range.
/// Times are stored as DateTime.Ticks of the local time the caller passes, so numeric order is
/// time order. One connection is shared under a lock, because events are also logged from
/// background threads.
/// </summary>
public sealed class DataLogger : IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly object _sync = new();

    static DataLogger()
    {
        // bundle_sqlite3 uses the system libsqlite3 (Mono maps "sqlite3" to libsqlite3.so.0)
        SQLitePCL.Batteries_V2.Init();
    }

    public DataLogger(string dbPath)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Without pooling, Dispose really closes the file.
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        _conn.Open();
        Execute(@"
CREATE TABLE IF NOT EXISTS metrics (
    ts INTEGER NOT NULL, input_v REAL, output_v REAL, freq REAL, temp REAL, batt_v REAL, load_pct INTEGER);
CREATE INDEX IF NOT EXISTS ix_metrics_ts ON metrics(ts);
CREATE TABLE IF NOT EXISTS events (
    ts INTEGER NOT NULL, category TEXT NOT NULL, message TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_events_ts ON events(ts);
CREATE TABLE IF NOT EXISTS selftest_runs (
    start_ts INTEGER NOT NULL, end_ts INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS ix_selftest_runs_start ON selftest_runs(start_ts);");
    }

    public void LogEvent(string category, string message, DateTime time) =>
        Execute("INSERT INTO events (ts, category, message) VALUES ($ts, $c, $m)",
            ("$ts", time.Ticks), ("$c", category), ("$m", message));

    public void LogMetric(UpsStatus status, DateTime time) =>
        Execute("INSERT INTO metrics (ts, input_v, output_v, freq, temp, batt_v, load_pct) VALUES ($ts, $i, $o, $f, $t, $b, $l)",
            ("$ts", time.Ticks), ("$i", status.InputVoltage), ("$o", status.OutputVoltage), ("$f", status.InputFrequency),
            ("$t", status.Temperature), ("$b", status.BatteryVoltage), ("$l", status.OutputCurrentPercent));

    public void LogSelfTestRun(DateTime start, DateTime end) =>
        Execute("INSERT INTO selftest_runs (start_ts, end_ts) VALUES ($s, $e)", ("$s", start.Ticks), ("$e", end.Ticks));

    /// <summary>Events with from ≤ time ≤ to, newest first, at most max of them (the newest).</summary>
    public List<EventRecord> QueryEvents(DateTime from, DateTime to, int max) =>
        Query("SELECT ts, category, message FROM events WHERE ts BETWEEN $from AND $to ORDER BY ts DESC, rowid DESC LIMIT $max",
            r => new EventRecord(ToTime(r.GetInt64(0)), r.GetString(1), r.GetString(2)),
            ("$from", from.Ticks), ("$to", to.Ticks), ("$max", max));

    /// <summary>Metrics with from ≤ time ≤ to, oldest first.</summary>
    public List<MetricRecord> QueryMetrics(DateTime from, DateTime to) =>
        Query("SELECT ts, input_v, output_v, freq, temp, batt_v, load_pct FROM metrics WHERE ts BETWEEN $from AND $to ORDER BY ts, rowid",
            r => new MetricRecord(ToTime(r.GetInt64(0)), Real(r, 1), Real(r, 2), Real(r, 3), Real(r, 4), Real(r, 5),
                r.IsDBNull(6) ? null : r.GetInt32(6)),
            ("$from", from.Ticks), ("$to", to.Ticks));

    /// <summary>Runs that started between from and to, oldest first.</summary>
    public List<SelfTestRun> QuerySelfTestRuns(DateTime from, DateTime to) =>
        Query("SELECT start_ts, end_ts FROM selftest_runs WHERE start_ts BETWEEN $from AND $to ORDER BY start_ts, rowid",
            r => new SelfTestRun(ToTime(r.GetInt64(0)), ToTime(r.GetInt64(1))),
            ("$from", from.Ticks), ("$to", to.Ticks));

    public void Dispose()
    {
        lock (_sync) _conn.Dispose();
    }

    private static DateTime ToTime(long ticks) => new(ticks, DateTimeKind.Local);

    private static double? Real(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    private SqliteCommand NewCommand(string sql, (string Name, object? Value)[] args)
    {
        SqliteCommand cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Execute(string sql, params (string Name, object? Value)[] args)
    {
        lock (_sync)
        {
            using SqliteCommand cmd = NewCommand(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] args)
    {
        lock (_sync)
        {
            using SqliteCommand cmd = NewCommand(sql, args);
            using SqliteDataReader r = cmd.ExecuteReader();
            List<T> list = new();
            while (r.Read())
                list.Add(read(r));
            return list;
        }
    }
}
