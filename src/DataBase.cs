/*
 * Runs SQL Server queries, statements and stored procedures through one connection, command, data
 * adapter and DataSet that each instance creates once and reuses for every call. Each public
 * method points the shared command at the connection and sets its text and type. It then opens the
 * connection only if it is closed, executes, and closes it again in a finally block. Because the
 * command is shared, settings made by one call stay on it for the next call unless that call
 * overwrites them. Examples are stored-procedure parameters and the 500-second timeout. Dispose
 * releases all four objects.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

public class DataBase : IDisposable
{
    private SqlConnection Sqlcon;
    private SqlCommand SqlCom;
    private DataSet Ds;
    private SqlDataAdapter SqlDa;

    /// <summary>
    /// Read once when the type is first used; if the appSettings key sqlcon is missing, ToString is
    /// called on null and the type fails to initialize.
    /// </summary>
    public static readonly string sqlConStr = System.Configuration.ConfigurationManager.AppSettings["sqlcon"].ToString();
       
    public DataBase()
	{
		//Create Connection
		Sqlcon = new System.Data.SqlClient.SqlConnection();
		//Create Command
		SqlCom = new System.Data.SqlClient.SqlCommand();
		//Create DataSet
		Ds = new System.Data.DataSet();
		//Create DataAdapter
		SqlDa = new System.Data.SqlClient.SqlDataAdapter();
	}
	
	/// <summary>
	/// Assigns the connection string only while the connection is closed, because it cannot be
	/// changed on an open connection. Any exception from opening is caught here, so a failed open
	/// shows up later when the command runs.
	/// </summary>
	private void ConOpen()
	{
		try
		{
			if (Sqlcon.State == ConnectionState.Closed)
			{
				Sqlcon.ConnectionString = sqlConStr;
				Sqlcon.Open();
			}
		}
		catch
		{
		}
	}
    /// <summary>
    /// Closes only an open connection; exceptions are discarded, so a finally block that calls this
    /// cannot replace the error that is already propagating.
    /// </summary>
    private void ConClose()
    {
        try
        {
            if (Sqlcon.State == ConnectionState.Open)
            {
                Sqlcon.Close();
            }
        }
        catch
        {
        }
    }

	public DataTable getDataTable(String sql)
	{
        try
        {
            ConOpen();
            SqlCom.CommandText = sql;
            SqlCom.CommandType = CommandType.Text;
            SqlCom.Connection = Sqlcon;
            SqlDa.SelectCommand = SqlCom;

            // A fresh DataSet is used because Fill adds rows to tables already in the set, which
            // would mix this result with earlier calls.
            Ds = null;
            Ds = new DataSet();
            SqlDa.Fill(Ds);
            // If the statement returns no result set, Fill adds no table and this index throws.
            return Ds.Tables[0];
        }
        finally
        {
            ConClose();
        }
	}

    public string GetSingleValue(string sql)
    {
        try
        {
            SqlCom.CommandText = sql;
            SqlCom.CommandType = CommandType.Text;
            SqlCom.Connection = Sqlcon;

            ConOpen();
            SqlDataReader SqlDr = SqlCom.ExecuteReader();
            string strResult = "";
            // Every row is read and only the last row's first column is kept: for rows 5, 7, 9 the
            // result is "9". With no rows the initial value is returned, and a database NULL
            // becomes an empty string through DBNull.ToString.
            while (SqlDr.Read())
            {
                strResult = SqlDr[0].ToString();
            }
            return strResult;
        }
        catch
        {
            // Any failure, including a SQL error, is reported as null rather than thrown, so
            // callers can tell it apart from a query that found no rows.
            return null;
        }
        finally
        {
            ConClose();
        }
    }

    /// <summary>
    /// 返回 ds
    /// </summary>
    public DataSet Getds(string sql)
    {
        try
        {
            ConOpen();
            SqlCom.CommandText = sql;
            SqlCom.CommandType = CommandType.Text;
            SqlCom.Connection = Sqlcon;
            SqlDa.SelectCommand = SqlCom;

            Ds = null;
            Ds = new DataSet();
            SqlDa.Fill(Ds);
            return Ds;
        }
        finally
        {
            ConClose();
        }
    }

    /// <summary>
    ///执行Sql语句并返回是否有受影响的行
    /// </summary>
    public bool ExecuteSql(string sql)
    {
        try
        {
            ConOpen();
            SqlCom.Connection = Sqlcon;
            SqlCom.CommandText = sql;
            SqlCom.CommandType = CommandType.Text;
            // An update matching nothing returns false, and so does a statement for which
            // ExecuteNonQuery reports -1 instead of a row count.
            if (SqlCom.ExecuteNonQuery() > 0)
            { return true; }
            return false;
        }
        finally
        { ConClose(); }
    }

    ///<summary>
    ///在事务中执行Sql语句
    ///</summary>
    public void excuteSql(string sql)
    {
        ConOpen();
        // BeginTransaction needs the open connection from ConOpen, and the command must be tied to
        // this transaction before it executes.
        SqlTransaction tran = Sqlcon.BeginTransaction();// 事务开启
        SqlCom.Connection = Sqlcon;
        SqlCom.CommandText = sql;
        SqlCom.CommandType = CommandType.Text;
        SqlCom.Transaction = tran;
        try
        {
            SqlCom.ExecuteNonQuery();
            tran.Commit();// 事务提交
        }
        catch
        {
            // The exception is caught after the rollback and not rethrown, so callers get no
            // signal that the statement failed.
            tran.Rollback();// 事务回滚
        }
        finally
        { 
            ConClose(); 
        }
        
    }

    #region 存储过程

    /// <summary>
    /// 调用存储过程带两个参数取得统计科室数据
    /// </summary>
    public DataTable GetTJKJ(string storename, string Y, string M)
    {
        try
        {
            SqlCom.CommandType = CommandType.StoredProcedure;
            SqlCom.CommandText = storename;
            // Cleared first because the command is shared and earlier calls may have left their
            // parameters on it.
            SqlCom.Parameters.Clear();
            // Measured in seconds; it stays set for later calls on this instance.
            SqlCom.CommandTimeout = 500;
            SqlCom.Parameters.Add("@N1", SqlDbType.VarChar, 20);
            SqlCom.Parameters.Add("@Y1", SqlDbType.VarChar, 10);
            // Y is sent as @N1 and M as @Y1.
            SqlCom.Parameters["@N1"].Value = Y;
            SqlCom.Parameters["@Y1"].Value = M;
            SqlCom.Connection = Sqlcon;
            ConOpen();

            SqlDa.SelectCommand = SqlCom;
            Ds = new DataSet();
            SqlDa.Fill(Ds);
            return Ds.Tables[0];
        }
        finally
        {
            ConClose();
        }
    }

    /// <summary>
    /// 调用存储过程带两个参数取得TB_BC_JNRBCF表统计数据
    /// </summary>
    public DataTable GetJNRB5(string storename, string St, string Et)
    {
        try
        {
            SqlCom.CommandType = CommandType.StoredProcedure;
            SqlCom.CommandText = storename;
            SqlCom.Parameters.Clear();
            SqlCom.CommandTimeout = 500;
            SqlCom.Parameters.Add("@ST", SqlDbType.VarChar, 20);
            SqlCom.Parameters.Add("@ET", SqlDbType.VarChar, 20);
            // St is sent as @ST and Et as @ET, both declared as 20-character VarChar.
            SqlCom.Parameters["@ST"].Value = St;
            SqlCom.Parameters["@ET"].Value = Et;
            SqlCom.Connection = Sqlcon;

            ConOpen();
            SqlCom.ExecuteNonQuery();
            SqlDa.SelectCommand = SqlCom;
            Ds = new DataSet();
            SqlDa.Fill(Ds);
            return Ds.Tables[0];
        }
        finally
        {
            ConClose();
        }
    }
    /// <summary>
    ///调用存储过程带两个参数取得科室发病前后两天诊断数据 
    /// </summary>
    public DataTable GetNHFXQD(string storename, string STime, string ETime)
    {
        try
        {
            SqlCom.CommandType = CommandType.StoredProcedure;
            SqlCom.CommandText = storename;
            SqlCom.Parameters.Clear();
            SqlCom.CommandTimeout = 500;
            SqlCom.Parameters.Add("@STime", SqlDbType.VarChar,20);
            SqlCom.Parameters.Add("@ETime", SqlDbType.VarChar,20);
            // STime and ETime are sent under the parameter names of the same spelling.
            SqlCom.Parameters["@STime"].Value = STime;
            SqlCom.Parameters["@ETime"].Value = ETime;
            SqlCom.Connection = Sqlcon;

            ConOpen();
            SqlCom.ExecuteNonQuery();
            SqlDa.SelectCommand = SqlCom;
            Ds = new DataSet();
            SqlDa.Fill(Ds);
            return Ds.Tables[0];
        }
        finally
        {
            ConClose();
        }
    }
    #endregion

    /// <summary>
    /// Disposes the command, adapter, connection and DataSet; the instance cannot run queries
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        SqlCom.Dispose();
        SqlDa.Dispose();
        Sqlcon.Dispose();
        Ds.Dispose(); 
    }
}
