// Stand-in for VistaDB 5's VistaDBConnection (no package registry serves VistaDB). The database file is an
// SQLite file here, and the connection hands on to SQLite through Mono.Data.Sqlite of Debian's Mono.
using System.Data;
using System.Data.Common;

using Mono.Data.Sqlite;

namespace VistaDB.Provider
{
    public class VistaDBConnection : DbConnection
    {
        private SqliteConnection connection;

        #region Constructors
        // Takes VistaDB's Data Source='…', whose quotes Mono.Data.Sqlite refuses; like VistaDB, it does not create a missing file.
        public VistaDBConnection(string connectionString)
        {
            DbConnectionStringBuilder vistaDB = new DbConnectionStringBuilder();
            vistaDB.ConnectionString = connectionString;
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = (string)vistaDB["Data Source"];
            sqlite.FailIfMissing = true;
            this.connection = new SqliteConnection(sqlite.ConnectionString);
        }
        #endregion

        #region DbConnection
        public override string ConnectionString
        {
            get { return this.connection.ConnectionString; }
            // Set values reach Mono.Data.Sqlite unconverted, so VistaDB's own Data Source='…'
            // form, which the constructor accepts, is refused here.
            set { this.connection.ConnectionString = value; }
        }

        public override string Database
        {
            get { return this.connection.Database; }
        }

        public override string DataSource
        {
            get { return this.connection.DataSource; }
        }

        public override string ServerVersion
        {
            // Reports the SQLite engine version, not a VistaDB one.
            get { return this.connection.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return this.connection.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            this.connection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            this.connection.Open();
        }

        public override void Close()
        {
            this.connection.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return this.connection.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return this.connection.CreateCommand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.connection.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
