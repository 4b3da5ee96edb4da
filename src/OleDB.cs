/*
 * Reads an Excel workbook through the Jet OLE DB provider. The constructor builds the connection
 * string from a file path, and getDataTable opens the connection, fills a new DataSet and closes
 * it in a finally block.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Data.OleDb;

public class OleDB
{
    public string sqlConStr;

    private OleDbConnection OleDbcon;
    private OleDbCommand OleDbCom;
    private DataSet Ds;
    private OleDbDataAdapter OleDbDa;

    public OleDB(string path)
    {
        // HDR=YES treats the first sheet row as column names.
        sqlConStr = "provider=Microsoft.Jet.OLEDB.4.0;data source="+path+" ;Extended Properties='Excel 8.0;HDR=YES;IMEX=1';";
        //Create Connection
        OleDbcon = new OleDbConnection();
        //Create Command
        OleDbCom = new OleDbCommand();
        //Create DataSet
        Ds = new DataSet();
        //Create DataAdapter
        OleDbDa = new OleDbDataAdapter();
    }
    public DataTable getDataTable(String sql)
    {
        OleDbcon.ConnectionString = sqlConStr;
        // Opened outside the try, so a failed Open leaves nothing to close.
        OleDbcon.Open();

        OleDbCom.CommandText = sql;
        OleDbCom.Connection = OleDbcon;
        OleDbDa.SelectCommand = OleDbCom;

        Ds = null;
        Ds = new DataSet();
        try
        {
            OleDbDa.Fill(Ds);
        }
        finally
        {
            OleDbcon.Close();
        }
        return Ds.Tables[0];
        
    }

   
}
