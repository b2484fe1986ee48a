using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Reflection;
using GlobalData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives each test its own database, made from src/Schema.sql, stand-in folders and refill folder,
/// by pointing the test's copy of App.config at a new temporary root.
/// </summary>
public abstract class FaxTest : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh GUID in "N" form (32 hex digits). xUnit builds a new instance for
    /// every test, so no two tests share a root.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "faxque-tests", Guid.NewGuid().ToString("N"));
    protected readonly string RxPath;

    protected FaxTest(string faxServiceName)
    {
        RxPath = Path.Combine(Root, "rx");
        // One call creates both rx and rx\FAX; AddPendingRow writes its refill files there.
        Directory.CreateDirectory(Path.Combine(RxPath, "FAX"));
        Configuration config = OpenConfig();
        // Each key must already be in App.config: the indexer returns null for a missing key, and
        // the assignment then throws.
        config.AppSettings.Settings["StandInRoot"].Value = Path.Combine(Root, "standins");
        config.AppSettings.Settings["FaxSent"].Value = "1";
        config.ConnectionStrings.ConnectionStrings["PharmacyDB"].ConnectionString = "Data Source=" + Path.Combine(Root, "Pharmacy.db");
        // The config is saved before any database call, so those calls read the new connection
        // string.
        Save(config);
        GlobalVariables.FaxServiceName = faxServiceName;
        GlobalVariables.ConcordUserID = "pharmacy";
        GlobalVariables.ConcordPassword = "secret";
        // Schema.sql is read from the test output folder, not from src.
        DB.GetData(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
        // Adds a status 1 row whose BarCodeRxPath is the rx folder made above.
        DB.GetData("insert into RX_PhrmRxProsessing(BarCodeRxPath,status) values(@p0,1)", RxPath);
    }

    static Configuration OpenConfig()
    {
        // Maps the running AppDomain's own config file, so edits land in the file that
        // ConfigurationManager reads.
        ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
    }

    /// <summary>
    /// Mono keeps the configuration it read and its RefreshSection does nothing, so the saved
    /// file is taken up by dropping that copy.
    /// </summary>
    static void Save(Configuration config)
    {
        config.Save();
        object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(system, null);
    }

    protected static void SetSetting(string key, string value)
    {
        Configuration config = OpenConfig();
        config.AppSettings.Settings[key].Value = value;
        Save(config);
    }

    /// <summary>
    /// A pending Rx_FaxSentDetails row; its refill file is written under RxPath\FAX unless
    /// fileContent is null.
    /// </summary>
    protected void AddPendingRow(int batchID, string fileName, string prFax, string fileContent, string createdDate)
    {
        if (fileContent != null)
            File.WriteAllText(Path.Combine(RxPath, "FAX", fileName), fileContent);
        // Status is left unset, so the row starts as NULL (pending). For batchID 2 the row gets
        // Batch "102" and PrName "Dr 2".
        DB.GetData("insert into Rx_FaxSentDetails(BatchID,Batch,FileName,PrFax,PrName,CreatedDate) values(@p0,@p1,@p2,@p3,@p4,@p5)", batchID, (100 + batchID).ToString(), fileName, prFax, "Dr " + batchID, createdDate);
    }

    protected static void SetStatus(int batchID, string status, string jobid)
    {
        DB.GetData("update Rx_FaxSentDetails set status=@p0, jobid=@p1 where BatchID=@p2", status, jobid, batchID);
    }

    protected static DataRow Row(int batchID)
    {
        // Concatenating with '' returns the two dates as text. Rows[0] throws if no row has that
        // BatchID.
        return DB.GetData("select jobid, status, IsDelted, FaxStatus, ScheduleTime || '' as ScheduleTime, UpdatedDate || '' as UpdatedDate from Rx_FaxSentDetails where BatchID=@p0", batchID).Rows[0];
    }

    protected static string[] FileNames(string folder)
    {
        string[] names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
        // Sorting lets asserts compare against a fixed array, whatever order the file system lists
        // the files in.
        Array.Sort(names);
        return names;
    }

    protected static int Count(string text, string part)
    {
        // Splitting yields one more piece than there are matches: "a-b-a" split on "a" gives ["",
        // "-b-", ""], so the count is 3 - 1 = 2. Matches never overlap.
        return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }

    protected static string Now(int addHours)
    {
        // Now(-25) is 25 hours ago, formatted as yyyy-MM-dd HH:mm:ss like the CreatedDate text.
        return DateTime.Now.AddHours(addHours).ToString("yyyy-MM-dd HH:mm:ss");
    }

    public void Dispose()
    {
        // Deletes the whole root, database and folders included.
        Directory.Delete(Root, true);
    }
}
