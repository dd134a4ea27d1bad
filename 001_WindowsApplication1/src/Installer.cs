/*
 * Creates and inspects the DiscardableTestingType table and runs raw SQL against one SQL Server
 * connection string. The constructor builds a Retina SqlDataStore, whose builder creates tables,
 * and a SqlConnection shared by the raw-SQL helpers. ExecuteSelect creates the SqlCommand that
 * ExecuteNonQuery later reuses, so a select, for example through isTable, must run before the
 * first non-query. After construction the methods catch exceptions and return a result value
 * instead of throwing.
 */
using System;
using WindowsApplication1.My;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using Retina;
using Retina.DataStoreBrokers.Department;
using Retina.DataStore.MsSql;
using Retina.DataStore;
using System.Data;
using System.Data.SqlClient;

namespace WindowsApplication1
{
    public class Installer
    {
        #region Declarations

        IDataStore Store;
        IDataStoreBroker broker;
        SqlConnection _con;
        SqlCommand _cmd;
        Retina.DataStoreBrokers.Department.DataStoreBroker _broker;

        string _connectionString;

        #endregion

        #region Defaults

        public Installer(string ConnectionString)
        {
            _connectionString = "";
            Store = new SqlDataStore(ConnectionString);
            broker = new DataStoreBroker(Store);

            _connectionString = ConnectionString;
            // This one connection is shared by ExecuteSelect and ExecuteNonQuery; it is not opened
            // here.
            _con = new SqlConnection(ConnectionString);
        }

        public bool Install()
        {
            bool functionReturnValue = false;
            var Builder = Store.GetBuilder();

            try
            {
                // Any exception from the builder is swallowed and turned into a false result.
                Builder.CreateTable(typeof(DiscardableTestingType), true);
                functionReturnValue = true;
            }
            catch (Exception ex)
            {
                functionReturnValue = false;
            }

            return functionReturnValue;
        }


        public bool CheckTable(string TableName, Type DataType)
        {
            bool functionReturnValue = false;


            // Works through a new store built from the saved connection string rather than the
            // Store field.
            IDataStore Store = new SqlDataStore(_connectionString);
            var Builder = Store.GetBuilder();
            try
            {
                // Creation is skipped when the table already exists, and both outcomes return
                // true.
                if (!isTable(TableName))
                    Builder.CreateTable(DataType, true);
                functionReturnValue = true;
            }
            catch (Exception ex)
            {
                functionReturnValue = false;
            }

            return functionReturnValue;

        }

        public bool isTable(string TableName)
        {
            try
            {
                // Doubling single quotes keeps the name inside the SQL literal, so O'Brien becomes
                // O''Brien; a null name becomes an empty one.
                string safeName = (TableName ?? "").Replace("'", "''");
                var tbl = ExecuteSelect("select * from sys.objects where name = '" + safeName + "' and type_desc = 'USER_TABLE'");
                // ExecuteSelect returns null when its query fails, which reads here as no table;
                // only an exception thrown in this method returns true.
                if (tbl is object)
                {
                    if (tbl.Rows.Count > 0)
                        return true;
                    else
                        return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                return true;
            }
        }


        public DataTable ExecuteSelect(string CommandText)
        {
            DataTable tbl = new DataTable();
            var adr = new SqlDataAdapter();
            try
            {
                _cmd = new SqlCommand();
                _cmd.CommandText = CommandText;
                _cmd.Connection = _con;

                adr = new SqlDataAdapter();
                adr.SelectCommand = _cmd;

                // Fill opens the connection itself if it is closed and closes it again afterwards.
                adr.Fill(tbl);

                return tbl;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public int ExecuteNonQuery(string CommandText)
        {
            int functionReturnValue = 0;
            // The lock serializes callers on this instance because they share _con and _cmd.
            lock (this)
            {
                // A connection opened here stays open after the call; a failure to open returns
                // -1.
                if (_con.State != ConnectionState.Open)
                {
                    try
                    {
                        _con.Open();
                    }
                    catch (Exception ex)
                    {
                        return -1;
                    }
                }

                try
                {
                    // Reuses the command from the last ExecuteSelect; before any select, _cmd is
                    // null and this path returns -1.
                    _cmd.CommandText = CommandText;
                    functionReturnValue = _cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    functionReturnValue = -1;
                }
            }

            return functionReturnValue;
        }

        #endregion

    }
}
