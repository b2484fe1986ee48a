using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GlobalData;
using Xunit;

/// <summary>
/// The jobs on the Windows fax server (FaxServiceName "0"), through its stand-in.
/// </summary>
public class WindowsFaxTests : FaxTest
{
    /// <summary>
    /// "0" is the service name that selects the Windows fax server.
    /// </summary>
    public WindowsFaxTests() : base("0") { }

    string FaxFolder(string folder)
    {
        // This path must match the StandInRoot that the base class writes into App.config.
        return Path.Combine(Root, "standins", "WindowsFax", folder);
    }

    void AddIncomingFax(string id)
    {
        Directory.CreateDirectory(FaxFolder("IncomingArchive"));
        // An 8x8 blank bitmap saved as a single-frame TIFF. Its file name without the extension
        // later appears as the MessageID.
        using (Bitmap page = new Bitmap(8, 8))
            page.Save(Path.Combine(FaxFolder("IncomingArchive"), id + ".tif"), ImageFormat.Tiff);
    }

    [Fact]
    public void SendGroupsPendingRowsByPrescriberFax()
    {
        // Rows 1 and 2 have the same digits once punctuation is dropped, so they share one job;
        // row 3 gets its own job.
        AddPendingRow(1, "r1.pdf", "555-123-4567", "refill 1", Now(0));
        AddPendingRow(2, "r2.pdf", "5551234567", "refill 2", Now(0));
        AddPendingRow(3, "r3.tif", "555-999-0000", "refill 3", Now(0));

        new ProcessFaxQue().SendFaxFromQ();

        string group = Row(1)["jobid"].ToString(), single = Row(3)["jobid"].ToString();
        Assert.Equal(group, Row(2)["jobid"]);
        Assert.NotEqual(group, single);
        Assert.Equal(new[] { "2", "2", "2" }, new[] { Row(1)["status"], Row(2)["status"], Row(3)["status"] });
        // Queued files are renamed by their position and keep their extension, and each job folder
        // also holds a job.txt.
        Assert.Equal(new[] { "1.pdf", "2.pdf", "job.txt" }, FileNames(Path.Combine(FaxFolder("OutgoingQueue"), group)));
        Assert.Equal(new[] { "1.tif", "job.txt" }, FileNames(Path.Combine(FaxFolder("OutgoingQueue"), single)));
        DataTable log = DB.GetData("select Description from Rx_DailyActivityLog");
        // The total counts jobs, not rows: three rows make two jobs.
        Assert.Equal("Total Fax : 2 has been added to FaxQ Successfully.", log.Rows[0][0]);
        Assert.Equal("Total Fax : 0 has been added to FaxQ Failed.", log.Rows[1][0]);
    }

    [Fact]
    public void SendLeavesRowsItCannotFaxPending()
    {
        // Row 1 has no refill file, and row 2 has a fax number with no digits.
        AddPendingRow(1, "missing.pdf", "5551112222", null, Now(0));
        AddPendingRow(2, "r2.pdf", "abc", "refill 2", Now(0));

        SetSetting("FaxSent", "0");
        // With FaxSent "0" nothing is queued, and no OutgoingQueue folder is made.
        Assert.Equal("Fax Sent Not Allowed in Config.Since 2 fax line used in pharmacy", new ProcessFaxQue().SendFaxFromQ());
        Assert.False(Directory.Exists(FaxFolder("OutgoingQueue")));

        SetSetting("FaxSent", "1");
        string log = new ProcessFaxQue().SendFaxFromQ();
        Assert.Contains("Fax Not Sent", log);
        // The log does not name BatchID 2, and only one failure is counted, yet both rows stay
        // pending.
        Assert.DoesNotContain("BatchID - 2", log);
        Assert.Equal(DBNull.Value, Row(1)["status"]);
        Assert.Equal(DBNull.Value, Row(2)["status"]);
        Assert.Empty(Directory.GetDirectories(FaxFolder("OutgoingQueue")));
        Assert.Equal("Total Fax : 1 has been added to FaxQ Failed.", DB.GetData("select Description from Rx_DailyActivityLog").Rows[1][0]);
    }

    [Fact]
    public void FollowMarksDeliveredFaxSent()
    {
        AddPendingRow(1, "r1.pdf", "5551234567", "refill 1", Now(0));
        ProcessFaxQue fax = new ProcessFaxQue();
        fax.SendFaxFromQ();
        string jobid = Row(1)["jobid"].ToString();

        // The same instance follows the job it sent. Delivery sets status 1, fills both times and
        // moves the job folder into OutgoingArchive under its jobid.
        fax.GetFaxStatusFromQ();

        Assert.Equal("1", Row(1)["status"]);
        Assert.NotEqual("", Row(1)["ScheduleTime"]);
        Assert.NotEqual("", Row(1)["UpdatedDate"]);
        Assert.True(Directory.Exists(Path.Combine(FaxFolder("OutgoingArchive"), jobid)));
    }

    [Fact]
    public void FollowFailsLostAndStaleJobsAndDeletesCancelled()
    {
        // The row is created 25 hours in the past, so after sending it counts as stale.
        AddPendingRow(1, "r1.pdf", "5551234567", "refill 1", Now(-25));
        new ProcessFaxQue().SendFaxFromQ();
        string stale = Row(1)["jobid"].ToString();
        AddPendingRow(2, "r2.pdf", "5552223333", "refill 2", Now(0));
        AddPendingRow(3, "r3.pdf", "5553334444", "refill 3", Now(0));
        // Status 2 with a jobid that has no queue folder stands for a lost job; status 4 stands
        // for a cancelled one.
        SetStatus(2, "2", "lostjob");
        SetStatus(3, "4", "cancelledjob");

        new ProcessFaxQue().GetFaxStatusFromQ();

        // The stale job and the lost job both end at status 3. The lost job's jobid is cleared,
        // and the cancelled row is flagged in IsDelted.
        Assert.Equal("3", Row(1)["status"]);
        Assert.False(Directory.Exists(Path.Combine(FaxFolder("OutgoingArchive"), stale)));
        Assert.Equal("3", Row(2)["status"]);
        Assert.Equal("", Row(2)["jobid"]);
        Assert.Equal("1", Row(3)["IsDelted"].ToString());
    }

    [Fact]
    public void ReceiveStoresIncomingFaxesAndRemovesThem()
    {
        AddIncomingFax("in1");
        AddIncomingFax("in2");
        // A file with a .tif name but no image inside, with its write time set one minute back.
        File.WriteAllText(Path.Combine(FaxFolder("IncomingArchive"), "damaged.tif"), "not a tiff");
        File.SetLastWriteTime(Path.Combine(FaxFolder("IncomingArchive"), "damaged.tif"), DateTime.Now.AddMinutes(-1));

        // With true, stored faxes are removed from IncomingArchive. The damaged file is neither
        // stored nor removed.
        new ProcessFaxQue().GetIncomingFax(10, true);

        DataTable received = DB.GetData("select MessageID, NoOfPages, FileName from Rx_FaxReceived order by MessageID");
        Assert.Equal(new object[] { "in1", "in2" }, new[] { received.Rows[0]["MessageID"], received.Rows[1]["MessageID"] });
        Assert.Equal("1", received.Rows[0]["NoOfPages"]);
        Assert.True(File.Exists(Path.Combine(RxPath, "FAX", "IncomingFax", received.Rows[1]["FileName"].ToString())));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(RxPath, "FAX", "IncomingFax")).Length);
        Assert.Equal(new[] { "damaged.tif" }, FileNames(FaxFolder("IncomingArchive")));
    }

    [Fact]
    public void ReceiveSkipsStoredFaxAndKeepsItUnlessAsked()
    {
        AddIncomingFax("in1");

        new ProcessFaxQue().GetIncomingFax(10, false);
        // The second call finds MessageID in1 already stored and adds nothing. With false, the
        // archive keeps its file.
        string log = new ProcessFaxQue().GetIncomingFax(10, false);

        Assert.Contains("MessageID - in1Already Exist.", log);
        Assert.Single(DB.GetData("select * from Rx_FaxReceived").Rows);
        Assert.Single(Directory.GetFiles(Path.Combine(RxPath, "FAX", "IncomingFax")));
        Assert.Single(Directory.GetFiles(FaxFolder("IncomingArchive")));
    }

    [Fact]
    public void ConnectReportsTheFaxMachine()
    {
        // The message ends with this machine's name.
        Assert.Equal("Connected with Fax Machine - " + Environment.MachineName, new ProcessFaxQue().ConnectWithFaxMachine());
    }

    [Fact]
    public void PassSendsFollowsAndReceivesPrintingEachTextOnce()
    {
        AddPendingRow(1, "r1.pdf", "5551234567", "refill 1", Now(0));
        AddIncomingFax("in1");

        // One pass sends, follows and receives. The row is therefore already delivered afterwards,
        // and the sent text shows up exactly once.
        string text = Program.Pass(new ProcessFaxQue());

        Assert.Equal("1", Row(1)["status"]);
        Assert.Single(DB.GetData("select * from Rx_FaxReceived").Rows);
        Assert.Equal(1, Count(text, "Sent to fax machine"));
    }
}
