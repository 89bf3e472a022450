// Stand-in for ODP.NET (Oracle.DataAccess.Client), which can't be had here: only the members this project calls.
// It hands on to MySqlConnector against MariaDB started with --sql-mode=ORACLE (see stubs/oracle-setup.sql),
// so the connection string is MySqlConnector's.
namespace Oracle.DataAccess.Client
{
    using System;
    using MySqlConnector;

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new MySqlConnection(connectionString);
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(Inner.BeginTransaction());
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    /// <summary>
    /// Unlike ODP.NET's OracleTransaction, which is disposable, this one has no Dispose and cannot
    /// sit in a using block; the same holds for OracleCommand below.
    /// </summary>
    public class OracleTransaction
    {
        internal readonly MySqlTransaction Inner;

        internal OracleTransaction(MySqlTransaction inner)
        {
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OracleCommand
    {
        private readonly MySqlCommand inner;
        private OracleTransaction transaction;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            inner = new MySqlCommand(commandText, connection.Inner);
        }

        public string CommandText
        {
            get { return inner.CommandText; }
            set { inner.CommandText = value; }
        }

        public OracleTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; inner.Transaction = value.Inner; }
        }

        public object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }
    }
}
