// Stand-in for SQL Server: an ADO.NET provider that runs the program's T-SQL on a SQLite file through
// Mono.Data.Sqlite. App.config registers it under system.data/DbProviderFactories; production names
// System.Data.SqlClient and a real server there instead.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        static SqlServerFactory()
        {
            SqliteFunction.RegisterFunction(typeof(GetDate));
            SqliteFunction.RegisterFunction(typeof(IsNumeric));
        }

        public override DbConnection CreateConnection() { return new SqliteConnection(); }
        public override DbCommand CreateCommand() { return new SqlServerCommand(); }
    }

    /// <summary>
    /// A SqliteCommand that takes T-SQL: isnull( becomes ifnull( and a leading "select top N"
    /// becomes "... limit N".
    /// </summary>
    sealed class SqlServerCommand : DbCommand
    {
        readonly SqliteCommand inner = new SqliteCommand();

        public override string CommandText
        {
            get { return inner.CommandText; }
            set
            {
                string sql = Regex.Replace(value, @"\bisnull\(", "ifnull(", RegexOptions.IgnoreCase);
                inner.CommandText = Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
        }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get { return inner.DesignTimeVisible; } set { inner.DesignTimeVisible = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection { get { return inner.Connection; } set { inner.Connection = (SqliteConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction)value; } }
        public override void Cancel() { inner.Cancel(); }
        public override int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return inner.ExecuteScalar(); }
        public override void Prepare() { inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// getdate(): the local date and time.
    /// </summary>
    [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
    public sealed class GetDate : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// isnumeric(value): 1 when the value converts to a number (signs, decimals, exponents,
    /// thousands separators and a currency symbol allowed), else 0; null gives 0.
    /// </summary>
    [SqliteFunction(Name = "isnumeric", Arguments = 1, FuncType = FunctionType.Scalar)]
    public sealed class IsNumeric : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            double number;
            if (args[0] is DBNull)
                return 0;
            return double.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.GetCultureInfo("en-US"), out number) ? 1 : 0;
        }
    }
}
