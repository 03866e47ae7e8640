/*
 * Wraps SQL Server access for the service. Connect resolves a named connection string from
 * configuration and decodes its password. Text queries (ejecutarQuery) or stored procedures
 * (ejecutarProcedimiento) then run on one shared connection and fill one shared DataSet, which the
 * getters and the reflection mappers read afterwards. Callers set the query text with
 * setCustomQuery, or procedure parameters with addParametersProc, before executing. Without
 * beginTran each execution opens, closes and disposes its own connection; after beginTran the
 * connection stays open and every execution joins the transaction until commitTran or rollback.
 * SQL errors are appended to a text file and rethrown as FaultException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.IO;
using System.Resources;
using System.Data.OleDb;
using System.ServiceModel;

namespace wcfCalvidorAutoFactura.Clases
{
    /// <summary>
    /// Este componente tiene como objetivo contener los métodos necesarios para poder extraer la información de las consultas que se realicen
    /// y dependiendo de la estructura que se necesite. Este componente es básico en el proyecto ya que a través de él se podrá establecer la 
    /// conexión a la base de datos.
    /// </summary>
    public class Conexiones
    {
        /// <summary>
        /// Name of the configuration connection string entry that Connect reads; setConnection
        /// replaces it.
        /// </summary>
        private string strName = "Conexion";
        /// <summary>
        /// Connect replaces this with a new instance each time it runs.
        /// </summary>
        private SqlConnection sqlConn = new SqlConnection();
        /// <summary>
        /// Result buffer shared by both execution methods. Connect replaces it and each execution
        /// clears it, so results must be read before the next call.
        /// </summary>
        private DataSet ds = new DataSet();
        /*cadenas de conexión **/
        
        public string DataBase = "";
        /// <summary>
        /// Server, User and DataBase are filled from the parsed connection string in Connect; Pass
        /// holds the decoded password.
        /// </summary>
        public string Server = "";
        public string User = "";
        public string Pass = "";
        
        /// <summary>
        /// Text that ejecutarQuery runs; it stays set across calls until setCustomQuery changes it.
        /// </summary>
        private string sqlQuery = "";
        // variables para los parametros de una consulta
        public List<SqlParameter> sqlp = new List<SqlParameter>();
        // variables para los parametros que usa un procedimiento almacenado
        private List<SqlParameter> sqlParameters = new List<SqlParameter>();

        private SqlDataAdapter adapter;
        /// <summary>
        /// Non-null only between beginTran and commitTran or rollback. Whether it is set decides if
        /// executions keep the connection open.
        /// </summary>
        private SqlTransaction transaccion;

        /// <summary>
        /// _resultado picks the path: "insert", "update" and "delete" run ExecuteNonQuery and leave
        /// ds empty. Any other value, including the default "select", fills ds, under the table
        /// name _aliasConsulta when one is given. sqlp is attached only when _parametros is true.
        /// </summary>
        public void ejecutarQuery(string _resultado = "select" , string _aliasConsulta = null , bool _parametros = false)
        {
            try
            {
                // Outside a transaction the previous call disposed the connection, so Connect
                // builds a fresh one before it is opened. Inside a transaction the open connection
                // is reused.
                if (sqlConn.State != ConnectionState.Open)
                {
                    Connect();
                    sqlConn.Open();
                }

                adapter = new SqlDataAdapter(sqlQuery, sqlConn);
                // A timeout of 0 makes the command wait without limit.
                adapter.SelectCommand.CommandTimeout = 0;
                // SqlClient requires a command on a connection with a pending transaction to be
                // enlisted in it, or execution throws.
                if (transaccion != null)
                    adapter.SelectCommand.Transaction = transaccion;

                // Clear removes the rows of every table in ds but keeps the tables themselves, so
                // a later Fill under the same name reuses the existing table.
                ds.Clear();

                switch (_resultado)
                {
                    // Inserts go through the adapter's SelectCommand as a non-query.
                    case "insert":
                        adapter.SelectCommand.CommandType = CommandType.Text;
                        adapter.SelectCommand.Parameters.Clear();
                        if(_parametros)
                            adapter.SelectCommand.Parameters.AddRange(sqlp.ToArray());
                        adapter.SelectCommand.ExecuteNonQuery();
                        break;
                    case "update":
                        // Update and delete each build a separate SqlCommand with the same text on
                        // the same connection.
                        adapter.UpdateCommand = new SqlCommand(sqlQuery, sqlConn);
                        adapter.UpdateCommand.CommandType = CommandType.Text;
                        adapter.UpdateCommand.Parameters.Clear();
                        if(_parametros)
                            adapter.UpdateCommand.Parameters.AddRange(sqlp.ToArray());
                        adapter.UpdateCommand.ExecuteNonQuery();
                        break;
                    case "delete":
                        adapter.DeleteCommand = new SqlCommand(sqlQuery, sqlConn);
                        adapter.DeleteCommand.CommandType = CommandType.Text;
                        adapter.DeleteCommand.Parameters.Clear();
                        if(_parametros)
                            adapter.DeleteCommand.Parameters.AddRange(sqlp.ToArray());
                        adapter.DeleteCommand.ExecuteNonQuery();
                        break;
                    default:
                        {
                            adapter.SelectCommand.CommandType = CommandType.Text;
                            adapter.SelectCommand.Parameters.Clear();
                            if(_parametros)
                                adapter.SelectCommand.Parameters.AddRange(sqlp.ToArray());
                            // With an alias, rows go to a table of that name; without one, Fill
                            // uses its default table name "Table".
                            if (_aliasConsulta != null) adapter.Fill(ds, _aliasConsulta);
                            else adapter.Fill(ds);
                            break;
                        }
                }

                // Inside a transaction the adapter and connection are kept alive for later calls
                // and for commitTran or rollback.
                if (transaccion == null)
                {
                    adapter.Dispose();
                    sqlConn.Close();
                }


            }
            catch (SqlException E)
            {
                // A SQL error rolls back the whole pending transaction before the message is
                // logged and rethrown to the WCF client as FaultException.
                if (transaccion != null)
                    transaccion.Rollback();
                Log(E.Message);
                throw new FaultException(E.Message);
            }            
            finally
            {
                // Runs for success and for any exception; outside a transaction the connection is
                // always disposed here.
                if (transaccion == null)
                    sqlConn.Dispose();
            }
        }

        /// <summary>
        /// Appends the message to LogErroresConex.txt in the application base directory, creating
        /// the file if it is missing. Each entry gets a 14-digit local timestamp and is followed by
        /// a blank line.
        /// </summary>
        public void Log(string logMessage)
        {
            StreamWriter w;
            string dir = AppDomain.CurrentDomain.BaseDirectory + "\\LogErroresConex" + ".txt";
            w = new StreamWriter(dir, true);
            w.WriteLine("Fecha " + DateTime.Now.ToString("yyyyMMddHHmmss") + ": " + logMessage);
            w.WriteLine(Environment.NewLine);
            w.Flush();
            w.Close();
        }


        /// <summary>
        /// Switches to another configuration entry and rebuilds the connection at once. A name
        /// missing from configuration makes Connect throw NullReferenceException.
        /// </summary>
        public void setConnection(string _connectionStringName)
        {
            strName = _connectionStringName;
            Connect();
        }

        /// <summary>
        /// Builds a new, closed connection from the named entry. The stored password is passed
        /// through pwdCalvidor.Decodificar, and the resulting contrasenna replaces it in the final
        /// connection string.
        /// </summary>
        private void Connect()
        {
            sqlConn = new SqlConnection();
            string connectionString = ConfigurationManager.ConnectionStrings[strName].ConnectionString;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.ConnectionString = connectionString;

            DataBase = builder.InitialCatalog;
            Server = builder.DataSource;
            User = builder.UserID;

            CalvidorUtilities.pwdCalvidor p = new CalvidorUtilities.pwdCalvidor("");
            p.Decodificar(builder.Password);
            builder.Password = p.contrasenna;
            Pass = builder.Password;


            sqlConn.ConnectionString = builder.ConnectionString;

            // Any results from an earlier execution are gone once a new connection is built.
            ds = new DataSet();
        }

        public void setCustomQuery(string _sqlQuery)
        {
            sqlQuery = _sqlQuery;
        }

        /// <summary>
        /// Returns only the first table; throws IndexOutOfRangeException when nothing has been
        /// filled.
        /// </summary>
        public DataTable getDataTable()
        {
            return ds.Tables[0];
        }

        /// <summary>
        /// Maps only the first row of the first table; throws when there are no rows.
        /// </summary>
        public TModel ConvertRowToModel<TModel>() where TModel : new()
        {
            TModel modelo = new TModel();
            SetItemFromRow<TModel>(modelo, ds.Tables[0].Rows[0]);
            return modelo;
        }

        /// <summary>
        /// Each row becomes a new T, and each public property is set from the column of the same
        /// name, converted with Convert.ChangeType. Properties with no matching column or an
        /// unconvertible value are skipped by the inner catch and keep their defaults. When DatosDt
        /// is given, only those columns are kept and duplicate rows are removed. Example: columns
        /// {"Id"} over rows with Id 1, 1, 2 yield two items. Any other failure returns null.
        /// </summary>
        public List<T> DataTableToList<T>(string[] DatosDt = null) where T : class, new()
        {
            try
            {
                List<T> lst = new List<T>();

                DataTable dDt;
                if (DatosDt == null)
                    dDt = ds.Tables[0];
                else
                    dDt = ds.Tables[0].DefaultView.ToTable(true, DatosDt);

                foreach (DataRow dRow in dDt.Rows)
                {
                    T entInst = new T();
                    foreach (var propInfo in entInst.GetType().GetProperties())
                    {
                        try
                        {
                            var p = entInst.GetType().GetProperty(propInfo.Name);
                            p.SetValue(entInst, Convert.ChangeType(dRow[propInfo.Name], p.PropertyType), null);
                        }
                        catch { }
                    }
                    lst.Add(entInst);
                }
                return lst;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same mapping over a caller-supplied table, independent of ds; a null table ends in the
        /// null return.
        /// </summary>
        public List<T> DataTableToList<T>(DataTable dtDatos) where T : class, new()
        {
            try
            {
                List<T> lst = new List<T>();
                foreach (DataRow dRow in dtDatos.Rows)
                {
                    T entInst = new T();
                    foreach (var propInfo in entInst.GetType().GetProperties())
                    {
                        try
                        {
                            var p = entInst.GetType().GetProperty(propInfo.Name);
                            p.SetValue(entInst, Convert.ChangeType(dRow[propInfo.Name], p.PropertyType), null);
                        }
                        catch { }
                    }
                    lst.Add(entInst);
                }
                return lst;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies each column whose name matches a public property and skips DBNull values. No type
        /// conversion is done, so SetValue throws when the column type differs from the property
        /// type, unlike DataTableToList.
        /// </summary>
        public void SetItemFromRow<TModel>(TModel item, DataRow row) where TModel : new()
        {
            foreach (DataColumn c in row.Table.Columns)
            {
                var p = item.GetType().GetProperty(c.ColumnName);
                if (p != null && row[c] != DBNull.Value)
                {
                    p.SetValue(item, row[c], null);
                }
            }
        }

        /// <summary>
        /// Drops all tables from ds and starts an empty procedure parameter list; sqlQuery and sqlp
        /// are kept. Needed between procedure calls, because addParametersProc only appends.
        /// </summary>
        public void resetQuery()
        {
            ds.Tables.Clear();
            sqlParameters = new List<SqlParameter>();
        }

        public DataSet getDataSet()
        {
            return ds;
        }

        /// <summary>
        /// Appends, so repeated calls accumulate parameters until resetQuery.
        /// </summary>
        public void addParametersProc(List<SqlParameter> _sqlParametros)
        {
            sqlParameters.AddRange(_sqlParametros);
        }

        /// <summary>
        /// Runs _procedimiento as a stored procedure with the accumulated sqlParameters. With
        /// _sinresultados it executes without reading results; otherwise the results fill ds.
        /// </summary>
        public void ejecutarProcedimiento(string _procedimiento, string _aliasProcedimiento = null, bool _sinresultados = false)
        {
            try
            {
                if (sqlConn.State != ConnectionState.Open)
                {
                    Connect();
                    sqlConn.Open();
                }

                adapter = new SqlDataAdapter(_procedimiento, sqlConn);
                adapter.SelectCommand.CommandType = CommandType.StoredProcedure;
                adapter.SelectCommand.Parameters.Clear();

                ds.Clear();

                SqlParameter[] param = sqlParameters.ToArray();

                if (transaccion != null)
                    adapter.SelectCommand.Transaction = transaccion;

                foreach (SqlParameter parametro in param)
                {
                    adapter.SelectCommand.Parameters.Add(parametro);
                }

                if (_sinresultados)
                    adapter.SelectCommand.ExecuteNonQuery();
                else if (_aliasProcedimiento != null)
                {
                    adapter.Fill(ds, _aliasProcedimiento);
                    // Forces the first table's name and Namespace to the alias, which also affects
                    // how the DataSet is written as XML.
                    ds.Tables[0].TableName = _aliasProcedimiento;
                    ds.Tables[0].Namespace = _aliasProcedimiento;
                }
                else adapter.Fill(ds);

                // A SqlParameter can belong to only one parameter collection at a time. Detaching
                // the parameters lets the same objects be added to the next command.
                adapter.SelectCommand.Parameters.Clear();

                if (transaccion == null)
                {
                    adapter.Dispose();
                    sqlConn.Close();
                }
            }
            catch (SqlException E)
            {
                if (transaccion != null)
                    transaccion.Rollback();
                Log(E.Message);
                throw new FaultException(E.Message);
            }
            finally
            {
                if (transaccion == null)
                    sqlConn.Dispose();
            }
        }



        /// <summary>
        /// Commits only while the transaction's connection is still open; after a rollback
        /// SqlTransaction.Connection is null. Clears transaccion so later executions manage their
        /// own connections again, then closes the connection.
        /// </summary>
        public void commitTran()
        {
            if (transaccion != null)
            {
                if(transaccion.Connection != null && transaccion.Connection.State == ConnectionState.Open)
                    transaccion.Commit();
                transaccion = null;
            }
            sqlConn.Close();
        }

        /// <summary>
        /// Counterpart of commitTran that undoes the pending work instead of committing it.
        /// </summary>
        public void rollback()
        {
            if (transaccion != null)
            {
                if (transaccion.Connection != null && transaccion.Connection.State == ConnectionState.Open)
                    transaccion.Rollback();
                transaccion = null;
            }
            sqlConn.Close();
        }

        /// <summary>
        /// Always builds a fresh connection, which also replaces ds. Results read before beginTran
        /// are discarded, and beginTran must come before the operations it should cover.
        /// </summary>
        public void beginTran()
        {
            Connect();
            sqlConn.Open();
            transaccion = sqlConn.BeginTransaction();
        }
    }
}
