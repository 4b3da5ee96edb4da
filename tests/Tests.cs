/*
 * Runs xUnit tests of DataBase and OleDB. xUnit builds one SqlServerStandIn before the first
 * DataBaseTests test and disposes it after the last. That fixture starts a python3 process on the
 * port from DataBase.sqlConStr, then creates and fills the staff and log tables and three
 * procedures. The tests query them through a new DataBase per call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SqlServerStandIn : IDisposable
{
    private Process server;

    public SqlServerStandIn()
    {
        // Takes the text after the first comma of the data source, so sqlConStr must give it as
        // host,port; without a comma this index throws.
        string port = new SqlConnectionStringBuilder(DataBase.sqlConStr).DataSource.Split(',')[1];
        server = Process.Start(new ProcessStartInfo("python3", "sqlserver.py " + Path.GetTempFileName() + " " + port)
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // Blocks until the script prints a line, so the tables below are created only after that.
        server.StandardOutput.ReadLine();
        DataBaseTests.Run(db => db.ExecuteSql("CREATE TABLE staff (name TEXT, dept TEXT, age INT)"));
        DataBaseTests.Run(db => db.ExecuteSql("CREATE TABLE log (entry TEXT)"));
        DataBaseTests.Run(db => db.ExecuteSql("INSERT INTO staff VALUES ('Li', 'ICU', 41), ('Wang', 'ER', 29), ('Zhao', 'ICU', 35)"));
        // The procedures share one query but name their two parameters differently; the tests pair
        // byN1 with GetTJKJ, byST with GetJNRB5 and bySTime with GetNHFXQD.
        foreach (string procedure in new[] {
            "byN1 @N1 varchar(20), @Y1 varchar(10) AS SELECT name FROM staff WHERE dept = @N1 AND age > @Y1",
            "byST @ST varchar(20), @ET varchar(20) AS SELECT name FROM staff WHERE dept = @ST AND age > @ET",
            "bySTime @STime varchar(20), @ETime varchar(20) AS SELECT name FROM staff WHERE dept = @STime AND age > @ETime" })
            DataBaseTests.Run(db => db.ExecuteSql("CREATE PROCEDURE " + procedure + " ORDER BY name"));
    }

    public void Dispose()
    {
        server.Kill();
    }
}

public class DataBaseTests : IClassFixture<SqlServerStandIn>
{
    /// <summary>
    /// Opens a new DataBase for each call and disposes it when the call returns or throws, so tests
    /// share no connection.
    /// </summary>
    internal static T Run<T>(Func<DataBase, T> call)
    {
        using (DataBase db = new DataBase())
            return call(db);
    }

    internal static void Run(Action<DataBase> call)
    {
        Run(db => { call(db); return 0; });
    }

    private static string[] Names(DataTable table)
    {
        return Array.ConvertAll(table.Select(), row => row["name"].ToString());
    }

    [Fact]
    public void GetDataTableGivesTheRowsAndColumns()
    {
        DataTable table = Run(db => db.getDataTable("SELECT name, age FROM staff WHERE dept = 'ICU' ORDER BY name"));
        Assert.Equal(new[] { "name", "age" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // The test expects age as the string "41", not as an int.
        Assert.Equal("41", table.Rows[0]["age"]);
        Assert.Equal(new[] { "Li", "Zhao" }, Names(table));
    }

    [Fact]
    public void GetdsGivesATableForEachResultSet()
    {
        // The second statement returns no rows, yet the set must still hold a second, empty table.
        DataSet ds = Run(db => db.Getds("SELECT name FROM staff; SELECT 'x' AS name WHERE 0"));
        Assert.Equal(new[] { 3, 0 }, new[] { ds.Tables[0].Rows.Count, ds.Tables[1].Rows.Count });
    }

    [Fact]
    public void GetSingleValueGivesTheLastRowEmptyOrNull()
    {
        // Ages are Wang 29, Zhao 35, Li 41, so ORDER BY age ends with Li: the expected value is
        // the last row's. No rows or NULL give an empty string, and a failing query gives null.
        Assert.Equal("Li", Run(db => db.GetSingleValue("SELECT name FROM staff ORDER BY age")));
        Assert.Equal("", Run(db => db.GetSingleValue("SELECT name FROM staff WHERE dept = 'none'")));
        Assert.Equal("", Run(db => db.GetSingleValue("SELECT NULL")));
        Assert.Null(Run(db => db.GetSingleValue("SELECT name FROM missing")));
    }

    [Fact]
    public void ExecuteSqlTellsWhetherRowsWereAffected()
    {
        // Only Wang is in ER, so one row matches and the call returns true.
        Assert.True(Run(db => db.ExecuteSql("UPDATE staff SET age = age WHERE dept = 'ER'")));
        Assert.False(Run(db => db.ExecuteSql("UPDATE staff SET age = age WHERE dept = 'none'")));
    }

    [Fact]
    public void ExcuteSqlCommitsOrRollsBack()
    {
        Run(db => db.excuteSql("INSERT INTO log VALUES ('kept')"));
        // The insert ahead of the failing statement must be undone, and excuteSql must return
        // without throwing, or Run would fail the test.
        Run(db => db.excuteSql("INSERT INTO log VALUES ('undone'); INSERT INTO missing VALUES (1)"));
        Assert.Equal(new[] { "kept" }, Names(Run(db => db.getDataTable("SELECT entry AS name FROM log"))));
    }

    [Fact]
    public void StoredProceduresBindTheirTwoValues()
    {
        Assert.Throws<SqlException>(() => Run(db => db.GetTJKJ("missing", "ICU", "30")));
        using (DataBase db = new DataBase())
        {
            Assert.Equal(new[] { "Li", "Zhao" }, Names(db.GetTJKJ("byN1", "ICU", "30")));
            Assert.Equal(new[] { "Wang" }, Names(db.GetTJKJ("byN1", "ER", "20")));
            // Ordered by name the last row is Zhao; this check and the later ones show the same
            // DataBase still works after procedure calls.
            Assert.Equal("Zhao", db.GetSingleValue("SELECT name FROM staff ORDER BY name"));
            Assert.Equal(new[] { "Li" }, Names(db.GetJNRB5("byST", "ICU", "40")));
            Assert.Equal(3, db.Getds("SELECT name FROM staff").Tables[0].Rows.Count);
            Assert.Equal(new[] { "Wang" }, Names(db.GetNHFXQD("bySTime", "ER", "20")));
            Assert.Equal(3, db.getDataTable("SELECT name FROM staff").Rows.Count);
        }
    }
}

public class OleDBTests
{
    [Fact]
    public void GetDataTableReadsTheSheetRowsThatTheSelectNames()
    {
        OleDB sheet = new OleDB(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff.xls"));
        Assert.ThrowsAny<Exception>(() => sheet.getDataTable("SELECT * FROM [Sheet9$]"));
        DataTable table = sheet.getDataTable("SELECT Name, Age FROM [Sheet1$] WHERE Dept = 'ICU'");
        Assert.Equal("Name", table.Columns[0].ColumnName);
        // Values come back as text, so Zhao's age reads "35".
        Assert.Equal(new object[] { "Zhao", "35" }, table.Rows[1].ItemArray);
        Assert.Equal(2, table.Rows.Count);
    }
}
