/*
 * Runs one query and prints each row tab-separated: one argument is SQL for DataBase, otherwise
 * the first argument names a spreadsheet file and the second the query.
 */
using System;
using System.Data;

public static class Program
{
    public static void Main(string[] args)
    {
        DataTable table;
        if (args.Length == 1)
        {
            using (DataBase db = new DataBase())
                table = db.getDataTable(args[0]);
        }
        else
        {
            table = new OleDB(args[0]).getDataTable(args[1]);
        }
        foreach (DataRow row in table.Rows)
            Console.WriteLine(string.Join("\t", row.ItemArray));
    }
}
