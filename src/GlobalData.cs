using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace GlobalData
{
    /// <summary>
    /// Settings read once from App.config. FaxServiceName "1" selects the Concord web service, any
    /// other value the Windows fax server.
    /// </summary>
    public static class GlobalVariables
    {
        public static string FaxServiceName = ConfigurationManager.AppSettings["FaxServiceName"];
        public static string ConcordUserID = ConfigurationManager.AppSettings["ConcordUserID"];
        public static string ConcordPassword = ConfigurationManager.AppSettings["ConcordPassword"];
    }

    /// <summary>
    /// Runs one statement through the provider and connection string named "PharmacyDB" in
    /// App.config and returns its rows. An insert or update returns an empty table. Values, where
    /// given, are the parameters @p0, @p1, ...
    /// </summary>
    public static class DB
    {
        public static DataTable GetData(string Query, params object[] values)
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["PharmacyDB"];
            DbProviderFactory factory = DbProviderFactories.GetFactory(setting.ProviderName);
            using (DbConnection con = factory.CreateConnection())
            {
                con.ConnectionString = setting.ConnectionString;
                con.Open();
                using (DbCommand cmd = factory.CreateCommand())
                {
                    cmd.Connection = con;
                    cmd.CommandText = Query;
                    for (int i = 0; i < values.Length; i++)
                    {
                        DbParameter parameter = cmd.CreateParameter();
                        parameter.ParameterName = "@p" + i;
                        parameter.Value = values[i];
                        cmd.Parameters.Add(parameter);
                    }
                    DataTable dt = new DataTable();
                    using (DbDataReader reader = cmd.ExecuteReader())
                        dt.Load(reader);
                    return dt;
                }
            }
        }
    }

    public static class ClsGeneral
    {
        /// <summary>
        /// LogType of the fax service's rows in Rx_DailyActivityLog.
        /// </summary>
        public const string FaxServiceLog = "Fax Service";

        public static bool IsValidateDate(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, out date);
        }

        /// <summary>
        /// A new file-name stem on every call.
        /// </summary>
        public static string GenerateUniqueStringId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
