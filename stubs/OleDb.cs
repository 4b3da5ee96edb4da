// Stand-in for System.Data.OleDb with the Jet 4.0 provider, which Mono lacks: the sheet that a
// SELECT names as [Name$] is read through the ExcelDataReader package, the first row as column
// names (HDR=YES) and values as text (IMEX=1); the column list and WHERE condition are applied.
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        public string ConnectionString { get; set; }
        internal string File;

        public void Open()
        {
            if (File != null) throw new InvalidOperationException("The connection is already open.");
            File = Regex.Match(ConnectionString, "data source=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        }

        public void Close() { File = null; }
    }

    public class OleDbCommand
    {
        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet ds)
        {
            Match query = Regex.Match(SelectCommand.CommandText, @"select\s+(.+?)\s+from\s+\[(.+)\$\](?:\s+where\s+(.+))?",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DataTable sheet = new DataTable("Table");
            // Works only on a connection whose Open was called, since only Open sets File; the
            // real Fill opens a closed connection itself and closes it again afterwards.
            using (Stream stream = System.IO.File.OpenRead(SelectCommand.Connection.File))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (!string.Equals(reader.Name, query.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    if (!reader.NextResult()) throw new ArgumentException("No sheet " + query.Groups[2].Value);
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? (object)DBNull.Value : reader.GetValue(i).ToString();
                    if (sheet.Columns.Count == 0)
                        foreach (object name in row) sheet.Columns.Add(name.ToString());
                    else
                        sheet.Rows.Add(row);
                }
            }
            string columns = query.Groups[1].Value.Trim();
            DataView view = new DataView(sheet, query.Groups[3].Value, null, DataViewRowState.CurrentRows);
            ds.Tables.Add(columns == "*" ? view.ToTable() : view.ToTable(false, Array.ConvertAll(columns.Split(','), c => c.Trim().Trim('[', ']'))));
            return ds.Tables[0].Rows.Count;
        }
    }
}
