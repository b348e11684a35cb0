/*
 * Wraps one SQLite database file, creating it on first use, and keeps a schema version number
 * either in the shared version table or, when a module name is given, in that module's rows of
 * module_version. Both constructors open the connection through init, and every other member uses
 * that connection until Close. The Version setter writes back to whichever table the object was
 * built for. BeginTransaction and Commit keep at most one pending transaction.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Net.Sockets;
using System.IO;

using System.IO.Compression;

namespace Library
{
    public class ValrovanDB
    {
        private SQLiteConnection m_dbConnection;
        /// <summary>
        /// An empty string makes the Version setter use the shared version table; any other value
        /// makes it use the module_version rows with this module name.
        /// </summary>
        private string m_module;
        private string createVersionTable = "create table version(_id integer primary key autoincrement,version integer null, changedate DATETIME DEFAULT CURRENT_TIMESTAMP) ";
        private string createModuleVersionTable = "create table module_version(_id integer primary key autoincrement,module text null, version integer null, changedate DATETIME DEFAULT CURRENT_TIMESTAMP) ";
        private SQLiteTransaction m_dbTransaction = null;
        /// <summary>
        /// Read from the database on construction and held as long, but exposed through Version as
        /// int.
        /// </summary>
        private long m_version = 1;


        /// <summary>
        /// path to the database file.
        /// If file is not existing it will be created
        /// </summary>
        ///<param name = "module">name of the module whose version is maintained in table module_version</param>
        public ValrovanDB(string path, string module)
        {
            // init has already set m_version from the version table, but the module's own value
            // below overwrites it.
            init(path);

            SQLiteCommand cmd = new SQLiteCommand(m_dbConnection);
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'module_version';";
            object o = cmd.ExecuteScalar();
            long count = (long)o;
            if (count == 0)
            {
                cmd = new SQLiteCommand(createModuleVersionTable, m_dbConnection);
                cmd.ExecuteNonQuery();
            }

            cmd = new SQLiteCommand(m_dbConnection);
            // sum over the module's rows yields NULL when there are none, which arrives as DBNull
            // and is treated as 0; a module with one row at version 3 gives 3.
            cmd.CommandText = "SELECT sum(version) FROM module_version WHERE module = @module;";
            cmd.Parameters.AddWithValue("@module", module);
            o = cmd.ExecuteScalar();
            if (o.GetType() == typeof(DBNull)) count = 0; else count = (long)o;
            // A missing module starts at version 1 with a new row, so the next construction finds
            // that row and reads 1 back.
            if (count == 0)
            {
                cmd = new SQLiteCommand(m_dbConnection);
                cmd.CommandText = "INSERT INTO module_version(module,version) VALUES(@module,1);";
                cmd.Parameters.AddWithValue("@module", module);
                cmd.ExecuteNonQuery();
                count = 1;
            }
            m_module = module;
            m_version = count;

        }

        /// <summary>
        /// path to the database file.
        /// If file is not existing it will be created
        /// </summary>
        public ValrovanDB(string path)
        {
            m_module = "";
            init(path);
        }

        void init(string path)
        {
            // A fresh file gets the version table with a single row at 1; for an existing file the
            // version is read from the first row returned and cast straight to Int64.
            if (!System.IO.File.Exists(path))
            {
                SQLiteConnection.CreateFile(path);

                m_dbConnection = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                m_dbConnection.Open();

                SQLiteCommand cmd = new SQLiteCommand(createVersionTable, m_dbConnection);
                cmd.ExecuteNonQuery();

                cmd = new SQLiteCommand("INSERT INTO version(version) values(1);", m_dbConnection);
                cmd.ExecuteNonQuery();
                m_version = 1;
            }
            else
            {
                m_dbConnection = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                m_dbConnection.Open();

                SQLiteCommand cmd = new SQLiteCommand("select version from version;", m_dbConnection);
                m_version = (Int64)cmd.ExecuteScalar();
            }
        }


        public int BeginTransaction()
        {
            // Only the latest transaction is kept, and Commit ends it; both methods always return
            // 0.
            m_dbTransaction = m_dbConnection.BeginTransaction();
            return 0;
        }

        public int Commit()
        {
            if (m_dbTransaction != null)
            {
                m_dbTransaction.Commit();
                m_dbTransaction = null;
            }
            return 0;
        }

        public int Version
        {
            get
            {
                return (int)m_version;

            }
            set
            {
                m_version = value;

                SQLiteCommand cmd;

                // With no module the update has no where clause, so every row of version takes the
                // new value.
                if (m_module == "") cmd = new SQLiteCommand("update version set version=" + m_version.ToString(), m_dbConnection);
                else
                {
                    cmd = new SQLiteCommand("update module_version set version=" + m_version.ToString() + " where module = @module;", m_dbConnection);
                    cmd.Parameters.AddWithValue("@module", m_module);
                }
                cmd.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string Query)
        {
            SQLiteCommand cmd = new SQLiteCommand(Query, m_dbConnection);
            return cmd.ExecuteScalar();
        }

        public int ExecNonQuery(string Query)
        {

            SQLiteCommand cmd = new SQLiteCommand(Query, m_dbConnection);
            return cmd.ExecuteNonQuery();
        }

        public SQLiteDataReader ExecQuery(string Query)
        {
            SQLiteCommand cmd = new SQLiteCommand(Query, m_dbConnection);
            return cmd.ExecuteReader();
        }

        public int ExecNonQuery(string Query, params SQLiteParameter[] parameters)
        {
            SQLiteCommand cmd = new SQLiteCommand(Query, m_dbConnection);
            cmd.Parameters.AddRange(parameters);
            return cmd.ExecuteNonQuery();
        }

        public SQLiteDataReader ExecQuery(string Query, params SQLiteParameter[] parameters)
        {
            SQLiteCommand cmd = new SQLiteCommand(Query, m_dbConnection);
            cmd.Parameters.AddRange(parameters);
            return cmd.ExecuteReader();
        }

        public string DateToDBDate(DateTime dt)
        {
            // Zero-padded 24-hour format, so stored values sort as text in time order.
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public void Close()
        {
            m_dbConnection.Close();

        }
    }
}
