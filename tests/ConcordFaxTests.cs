/*
 * Drives ProcessFaxQue's send, status, receive and connect methods against the Concord web-service
 * classes, then checks the database rows, folders and log text that result. Each test first sets
 * up pending rows through AddPendingRow or inbox files through AddInboundFax. It then runs one or
 * more ProcessFaxQue calls on fresh instances and reads the results back with Row, DB.GetData and
 * the Concord folders under Root. A sent job is a folder under Concord/SentJobs named by its job
 * id, and each file in it is named index.type. An incoming fax is a file in Concord/Inbox whose
 * name without extension is its message id.
 */
using System;
using System.Data;
using System.IO;
using GlobalData;
using Xunit;

/// <summary>
/// The jobs on the Concord fax web services (FaxServiceName "1"), through their stand-in.
/// </summary>
public class ConcordFaxTests : FaxTest
{
    public ConcordFaxTests() : base("1") { }

    string Concord(string folder)
    {
        return Path.Combine(Root, "standins", "Concord", folder);
    }

    /// <summary>
    /// The file's text is "fax " plus its name, so a stored copy can be matched to its source, for
    /// example "fax m2.tif".
    /// </summary>
    void AddInboundFax(string fileName)
    {
        Directory.CreateDirectory(Concord("Inbox"));
        File.WriteAllText(Path.Combine(Concord("Inbox"), fileName), "fax " + fileName);
    }

    [Fact]
    public void SendGroupsPendingRowsIntoConcordJobs()
    {
        AddPendingRow(1, "r1.pdf", "555-123-4567", "refill 1", Now(0));
        AddPendingRow(2, "r2.pdf", "5551234567", "refill 2", Now(0));
        AddPendingRow(3, "r3.tif", "555-999-0000", "refill 3", Now(0));

        string log = new ProcessFaxQue().SendFaxFromQ();

        // Rows 1 and 2 write the same number in different forms yet share one job, so three rows
        // give two successful sends, and every row gets status 2.
        Assert.Equal(2, Count(log, "Sent to Concord Fax API successfully."));
        string group = Row(1)["jobid"].ToString();
        Assert.Equal(group, Row(2)["jobid"]);
        Assert.Equal(new[] { "2", "2", "2" }, new[] { Row(1)["status"], Row(2)["status"], Row(3)["status"] });
        // Both files of the grouped job are pdfs (type 101) and are numbered 1 and 2 in row order;
        // the lone tif of row 3 gets type 1.
        Assert.Equal(new[] { "1.101", "2.101" }, FileNames(Path.Combine(Concord("SentJobs"), group)));
        Assert.Equal(new[] { "1.1" }, FileNames(Path.Combine(Concord("SentJobs"), Row(3)["jobid"].ToString())));
        Assert.Equal("refill 2", File.ReadAllText(Path.Combine(Concord("SentJobs"), group, "2.101")));
    }

    [Fact]
    public void SendKeepsRowsWithUnreadableFilesPendingAndFailsRefusedOnes()
    {
        // With no file text, the row stays pending (null status) and no job folder is made. Once
        // the file exists, an empty password makes the service refuse the send, and the row takes
        // status 3 with "code - description" and no job id.
        AddPendingRow(1, "missing.pdf", "5551112222", null, Now(0));

        string log = new ProcessFaxQue().SendFaxFromQ();

        Assert.Contains("Error while reading file", log);
        Assert.Equal(DBNull.Value, Row(1)["status"]);
        Assert.False(Directory.Exists(Concord("SentJobs")));

        File.WriteAllText(Path.Combine(RxPath, "FAX", "missing.pdf"), "refill 1");
        GlobalVariables.ConcordPassword = "";
        new ProcessFaxQue().SendFaxFromQ();

        Assert.Equal("3", Row(1)["status"]);
        Assert.Equal("1 - Invalid user id or password.", Row(1)["FaxStatus"]);
        Assert.Equal(DBNull.Value, Row(1)["jobid"]);
    }

    [Fact]
    public void GetFileTypeMapsExtensionsAndRefusesOthers()
    {
        ProcessFaxQue fax = new ProcessFaxQue();
        // Extension matching ignores case: ".TIFF" maps to 1. A name with no extension or an
        // unmapped one throws instead of returning a code.
        Assert.Equal(new[] { 1, 101, 108, 111 }, new[] { fax.GetFileType("a.TIFF"), fax.GetFileType("a.pdf"), fax.GetFileType("a.jpeg"), fax.GetFileType("a.mhtml") });
        Assert.Equal("Unrecognized file attachment type: .xyz", Assert.Throws<Exception>(() => fax.GetFileType("a.xyz")).Message);
        Assert.Equal("File does not contain an extension", Assert.Throws<Exception>(() => fax.GetFileType("a")).Message);
    }

    [Fact]
    public void FollowMarksSentJobSent()
    {
        AddPendingRow(1, "r1.pdf", "5551234567", "refill 1", Now(0));
        ProcessFaxQue fax = new ProcessFaxQue();
        fax.SendFaxFromQ();

        fax.GetFaxStatusFromQ();

        // The service reports a kept job as status id 1, "Sent", which lands in the row as status
        // 1 and "1 - Sent".
        Assert.Equal("1", Row(1)["status"]);
        Assert.Equal("1 - Sent", Row(1)["FaxStatus"]);
    }

    [Fact]
    public void FollowFailsUnknownJobsAndCancelsStaleOnes()
    {
        // Row 1's job exists but is expected to be cancelled (status 4, IsDelted 1, folder
        // removed). Row 2 names a job with no folder, which the status call rejects, so it ends in
        // status 3.
        AddPendingRow(1, "r1.pdf", "5551234567", "refill 1", Now(-25));
        new ProcessFaxQue().SendFaxFromQ();
        string stale = Row(1)["jobid"].ToString();
        AddPendingRow(2, "r2.pdf", "5552223333", "refill 2", Now(0));
        SetStatus(2, "2", "unknownjob");

        new ProcessFaxQue().GetFaxStatusFromQ();

        Assert.Equal("4", Row(1)["status"]);
        Assert.Equal("1", Row(1)["IsDelted"].ToString());
        Assert.False(Directory.Exists(Path.Combine(Concord("SentJobs"), stale)));
        Assert.Equal("3", Row(2)["status"]);

        // The "Fax Cancelled Successfully." text appears only after a second status pass.
        new ProcessFaxQue().GetFaxStatusFromQ();

        Assert.Equal("Fax Cancelled Successfully.", Row(1)["FaxStatus"]);
    }

    [Fact]
    public void ReceiveStoresInboundFaxesByMessageID()
    {
        AddInboundFax("m1.pdf");
        AddInboundFax("m2.tif");
        AddInboundFax("m3.pdf");
        // A folder already named m3.pdf in the target blocks writing m3, so the log reports a
        // write error, m3 gets no row and its inbox file stays. m1 and m2 are stored and removed
        // from the inbox even though delete is passed as false, and m2.tif is written as m2.jpg.
        Directory.CreateDirectory(Path.Combine(RxPath, "FAX", "IncomingFax", "m3.pdf"));

        string log = new ProcessFaxQue().GetIncomingFax(10, false);

        DataTable received = DB.GetData("select MessageID, FileName from Rx_FaxReceived order by MessageID");
        Assert.Equal(new object[] { "m1.pdf", "m2.jpg" }, new[] { received.Rows[0]["FileName"], received.Rows[1]["FileName"] });
        Assert.Equal("fax m2.tif", File.ReadAllText(Path.Combine(RxPath, "FAX", "IncomingFax", "m2.jpg")));
        Assert.True(File.Exists(Path.Combine(RxPath, "FAX", "IncomingFax", "m1.pdf")));
        Assert.Contains("Error while writing file", log);
        Assert.Equal(2, received.Rows.Count);
        Assert.Equal(new[] { "m3.pdf" }, FileNames(Concord("Inbox")));
    }

    [Fact]
    public void ReceiveRemovesStoredFaxesAndReportsRefusal()
    {
        AddInboundFax("m1.pdf");
        // A fax already recorded is not stored twice, but its inbox file is still removed.
        DB.GetData("insert into Rx_FaxReceived(MessageID,FileName) values(@p0,@p1)", "m1", "m1.pdf");

        string log = new ProcessFaxQue().GetIncomingFax(10, false);

        Assert.Contains("MessageID - m1Already Exist.", log);
        Assert.Single(DB.GetData("select * from Rx_FaxReceived").Rows);
        Assert.Empty(Directory.GetFiles(Concord("Inbox")));

        AddInboundFax("m2.pdf");
        // An empty user id makes the list request fail with code 1, so nothing is fetched and m2
        // stays in the inbox.
        GlobalVariables.ConcordUserID = "";
        log = new ProcessFaxQue().GetIncomingFax(10, false);

        Assert.Contains("Error retrieving fax document list from concord. Error Code: 1", log);
        Assert.Single(Directory.GetFiles(Concord("Inbox")));
    }

    [Fact]
    public void ConnectReportsConcord()
    {
        Assert.Equal("Fax Service Connected with Concord Fax API.", new ProcessFaxQue().ConnectWithFaxMachine());
    }
}
