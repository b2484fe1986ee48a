/*
 * Moves prescriber faxes between the database and one of two fax back ends chosen by
 * GlobalVariables.FaxServiceName: "1" uses the Concord web-service proxies, and any other value
 * uses the Windows fax server through FAXCOMEXLib. SendFaxFromQ groups pending Rx_FaxSentDetails
 * rows by fax number and submits each group, storing its job id with status 2. GetFaxStatusFromQ
 * later polls those jobs and marks them sent, failed, cancelled or deleted, while GetIncomingFax
 * stores received faxes in a folder and in Rx_FaxReceived. A connect call must succeed before
 * server work, folder paths are cached in fields, and every method appends to one shared log
 * string that the entry points return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using GlobalData;
using System.Data;
using FAXCOMEXLib;

/// <summary>
/// The methods share the fields below, so connections, cached folders and the log carry over from
/// one call to the next on the same instance.
/// </summary>
class ProcessFaxQue
{
    /// <summary>
    /// Rebuilt for every Windows-path submission in Send and SendInBatch; nothing it holds between
    /// sends is read later.
    /// </summary>
    FaxDocument objFaxDocument = null;
    /// <summary>
    /// Set by ConnectFromFaxMachine or ConnectWithFaxMachine. On the Windows path the status,
    /// cancel and delete routines return early while it is null.
    /// </summary>
    FaxServer objFaxServer = null;
    /// <summary>
    /// Empty until the first connect, which targets this computer's name and stores the server name
    /// it reports; later connects and every Submit reuse that stored name.
    /// </summary>
    string faxMachine = "";
    /// <summary>
    /// Fax number of the group being sent in SendFaxFromQ, with dashes and single quotes removed so
    /// it can be placed inside the DataTable.Select filter text.
    /// </summary>
    string MultyPrescriber = string.Empty;
    /// <summary>
    /// Base folder read by GetFaxPath from the first RX_PhrmRxProsessing row whose status is not 2.
    /// Outgoing files are read from its FAX subfolder and incoming ones are written under
    /// FAX\IncomingFax.
    /// </summary>
    string FaxRefillRequestPath = "";
    /// <summary>
    /// Filled and cached by GetFaxIncomingPath the first time it builds the folder.
    /// </summary>
    string FaxIncomingPath = "";

    /// <summary>
    /// Running log shared by every method. Each one appends separated blocks, and the public
    /// methods return the whole text. No shown method clears it, so the log of one instance keeps
    /// everything from earlier calls.
    /// </summary>
    string strFaxAddMsg = "";

    /// <summary>
    /// Doubles each single quote so the value can sit inside a quoted SQL literal, and turns null
    /// into an empty string. Example: O'Neil becomes O''Neil.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }

    /// <summary>
    /// Sends every pending outgoing row. It picks rows by time of day and connects, then repeatedly
    /// takes the first remaining row, gathers all rows with the same fax number and submits them as
    /// one job. It returns the accumulated log, and an early return carries only the reason plus
    /// whatever the log already held.
    /// </summary>
    public string SendFaxFromQ()
    {
        try
        {
            try
            {
                // Only the Windows path honours the FaxSent switch. A missing key makes Trim
                // throw, and the empty catch then lets sending go on as if it were allowed.
                if (GlobalVariables.FaxServiceName != "1")
                {
                    string SentFax = System.Configuration.ConfigurationSettings.AppSettings["FaxSent"].Trim();
                    if (SentFax == "0")//0- Fax Sent Not Allow, 1- Fax Sent Allowed.
                        return "Fax Sent Not Allowed in Config.Since 2 fax line used in pharmacy";
                }
            }
            catch { }
            DataTable dt;
            // The window runs from 08:30 to 19:00 today with both ends exclusive, and Sunday is
            // excluded. Example: 10:15 on a Monday uses the first query, while 19:00 exactly or
            // any time on a Sunday uses the query in the else branch.
            DateTime _start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 8, 30, 0);
            DateTime _end = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 19, 0, 0);
            DateTime _now = DateTime.Now;
            if (_now > _start && _now < _end && DateTime.Now.DayOfWeek.ToString().ToLower().Trim() != "sunday")
            {
                // A row is pending when its fax number is numeric once dashes are removed, its
                // status is not 1, 3 or 4, it has no job id and it is not deleted. The batchid
                // order decides which prescriber's group is sent first.
                dt = DB.GetData("select distinct FileName as 'File',isnull(BatchID,0) as 'BatchID', isnull(Batch,'') as 'Batch', isnull(jobid,'') as 'jobid',isnull(status,'0') as 'status',isnull(IsDelted,0) as 'IsDelted', replace(isnull(PrFax,''),'-','') as 'PrFax',isnull(PrName,'') as 'PrName' from Rx_FaxSentDetails  where isnumeric(replace(isnull(PrFax,''),'-',''))=1 and isnull(status,'0') not in ('1','3','4') and isnull(jobid,'') =''  and isnull(IsDelted,0) !=1  order by batchid asc");
                if (dt.Rows.Count <= 0)
                {
                    // Runs only when the first query found nothing, and adds the condition that
                    // autofaxsentdatetime is empty.
                    dt = DB.GetData("select distinct FileName as 'File',isnull(BatchID,0) as 'BatchID', isnull(Batch,'') as 'Batch', isnull(jobid,'') as 'jobid',isnull(status,'0') as 'status',isnull(IsDelted,0) as 'IsDelted', replace(isnull(PrFax,''),'-','') as 'PrFax',isnull(PrName,'') as 'PrName' from Rx_FaxSentDetails  where  isnumeric(replace(isnull(PrFax,''),'-',''))=1 and isnull(status,'0') not in ('1','3','4') and isnull(jobid,'') =''  and isnull(IsDelted,0) !=1 and isnull(autofaxsentdatetime,'') ='' order by batchid asc");
                }
            }
            else
            {
                // Outside the sending window only rows with no autofaxsentdatetime are taken.
                dt = DB.GetData("select distinct FileName as 'File',isnull(BatchID,0) as 'BatchID', isnull(Batch,'') as 'Batch', isnull(jobid,'') as 'jobid',isnull(status,'0') as 'status',isnull(IsDelted,0) as 'IsDelted', replace(isnull(PrFax,''),'-','') as 'PrFax',isnull(PrName,'') as 'PrName' from Rx_FaxSentDetails  where  isnumeric(replace(isnull(PrFax,''),'-',''))=1 and isnull(status,'0') not in ('1','3','4') and isnull(jobid,'') =''  and isnull(IsDelted,0) !=1 and isnull(autofaxsentdatetime,'') ='' order by batchid asc");
            }

            if (dt.Rows.Count > 0)
            {
                // The connection and the folder lookup happen only once there is work. Either
                // failure ends the pass with its message already in the log.
                if (!ConnectFromFaxMachine())  //If not connect Fax then return.
                    return strFaxAddMsg;
                if (GetFaxPath() == "")
                    return strFaxAddMsg;

                string BatchID = "";
                string Batch = "";
                string RxFileName = "";
                string RefillFolder;
                // Every FileName in the table is taken relative to this folder, so a stored name
                // is read as base\FAX\name.
                RefillFolder = FaxRefillRequestPath + "\\FAX\\";

                // These count groups, not rows: three prescriptions sent as one batch job add one
                // to Success.
                int Success = 0, Failed = 0;

                try
                {
                    // Each pass removes the rows it handled from dt, so the loop ends once every
                    // fax number has been dealt with. Example: batches 10 and 11 share a fax
                    // number and batch 12 has another. The first pass sends 10 and 11 as one batch
                    // job, and the second pass sends 12 alone.
                    while (dt.Rows.Count > 0)
                    {
                        try
                        {
                            MultyPrescriber = "";
                            BatchID = "";
                            Batch = "";
                            RxFileName = "";
                            MultyPrescriber = dt.Rows[0]["PrFax"].ToString().Replace("-", "").Replace("'", "").Trim();
                            // Selects from the same in-memory table, so the row that supplied the
                            // number is normally among the matches. When nothing matches, the
                            // final else leaves the loop instead of returning to that row again.
                            DataRow[] dr = dt.Select("PrFax='" + MultyPrescriber + "'");
                            // A single match goes through AddFaxToSystemQ to Send as a one-file
                            // job.
                            if (dr.Length == 1)
                            {
                                if (dr[0]["PrFax"].ToString().Trim() != "")
                                {
                                    if (AddFaxToSystemQ(dr[0]["BatchID"].ToString().Trim(), dr[0]["Batch"].ToString().Trim(), dr[0]["PrFax"].ToString().Trim(), dr[0]["PrName"].ToString().Trim(), RefillFolder + dr[0]["File"].ToString().Trim(), false))
                                        Success++;
                                    else
                                        Failed++;
                                }
                                else
                                {
                                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                                    strFaxAddMsg += "\r\n" + "BatchID - " + dr[0]["BatchID"].ToString().Trim() + " Fax# Of Prescriber - " + MultyPrescriber.ToUpper().Trim() + " not Exist.";
                                }
                                // The row leaves dt whether or not the send worked. Unless the
                                // send path marked it status 3, it still matches the pending query
                                // on the next call.
                                dt.Rows.Remove(dr[0]);
                                dt.AcceptChanges();
                            }
                            else if (dr.Length > 1)
                            {
                                // Several rows share one fax number. Their batch ids, Rx numbers
                                // and file paths are joined into comma and semicolon lists and
                                // sent as one multi-document job through SendInBatch.
                                string PrFax = dr[0]["PrFax"].ToString().Replace("-", "").Trim();
                                foreach (DataRow dtr in dr)
                                {
                                    try
                                    {
                                        BatchID = BatchID + dtr["BatchID"].ToString().Trim() + ",";
                                        Batch = Batch + dtr["Batch"].ToString().Trim() + ",";
                                        // Paths are joined with semicolons because SendInBatch and
                                        // SendFax split on ';' to get one document per file.
                                        RxFileName = RxFileName + RefillFolder + dtr["File"].ToString().Trim() + ";";


                                        // dr is an array returned by Select and is separate from
                                        // dt.Rows, so removing rows from dt inside this loop does
                                        // not change what the loop walks over.
                                        dt.Rows.Remove(dtr);
                                        dt.AcceptChanges();
                                    }
                                    catch (Exception ex)
                                    {
                                        strFaxAddMsg += "\r\n\r\n" + ex.Message;
                                    }
                                }
                                // Drops the trailing separator. Example: "10,11," becomes "10,11",
                                // which AddFaxToSystemQ later places inside an SQL in (...) list.
                                if (BatchID.LastIndexOf(",") > 1)
                                    BatchID = BatchID.Substring(0, BatchID.LastIndexOf(","));
                                if (Batch.LastIndexOf(",") > 1)
                                    Batch = Batch.Substring(0, Batch.LastIndexOf(","));
                                if (RxFileName.LastIndexOf(";") > 1)
                                    RxFileName = RxFileName.Substring(0, RxFileName.LastIndexOf(";"));

                                if (PrFax.Trim() != "")
                                {
                                    if (AddFaxToSystemQ(BatchID.Trim(), Batch.Trim(), PrFax.Trim(), MultyPrescriber.Trim(), RxFileName, true))
                                        Success++;
                                    else
                                        Failed++;
                                }
                                else
                                {
                                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                                    strFaxAddMsg += "\r\n" + "BatchID - " + BatchID + " Fax# Of Prescriber - " + MultyPrescriber.ToUpper().Trim() + " not Exist.";
                                }
                            }
                            else
                            {
                                // No row matches the first row's number, so every later pass would
                                // find that same row again. The loop stops, and the remaining rows
                                // wait for a later call.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in one group is logged, and the loop goes on with whatever
                            // rows remain.
                            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                            strFaxAddMsg += "\r\n" + ex.Message;
                        }
                    }
                    // Insert Userlog
                    if (Success > 0 || Failed > 0)
                    {
                        // Two activity-log rows are written for each pass that did work, one with
                        // the success count and one with the failure count, even when one of them
                        // is zero.
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + ClsGeneral.FaxServiceLog + "','Total Fax : " + Success.ToString() + " has been added to FaxQ Successfully.')");
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + ClsGeneral.FaxServiceLog + "','Total Fax : " + Failed.ToString() + " has been added to FaxQ Failed.')");
                    }
                }
                catch (Exception ex)
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + ex.Message;
                }
            }
            return strFaxAddMsg; 
        }
        catch (Exception ex)
        {
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + ex.Message;
            return strFaxAddMsg;
        }
    }

    /// <summary>
    /// Submits one group through the path chosen by IsBatchSend. On success it moves the group's
    /// rows to status 2 with the job id and a fresh ScheduleTime, so GetFaxStatusFromQ will poll
    /// them. BatchID may be a single id or a comma list, and both fit the in (...) clause. A blank
    /// fax number returns false at once without writing to the log.
    /// </summary>
    public bool AddFaxToSystemQ(string BatchID, string Batch, string PrFax, string PrName, string FaxFile, bool IsBatchSend)
    {
        string JOBID = "";
        bool _Success = false;
        if (PrFax.Trim() == "")
            return false;
        else
        {
            if (IsBatchSend)    // true in multipule rx send
            {
                // Both calls here pass the current time as text, so the Windows path schedules the
                // job for a specific time equal to now rather than taking its send-now branch.
                // DocumentName becomes "Rx# " followed by the batch text.
                _Success = SendInBatch(BatchID, Batch, FaxFile, "Rx# " + Batch, PrFax.Replace("-", "").Trim(), PrName.Trim(), System.DateTime.Now.ToString(), out JOBID);
            }
            else
            {
                _Success = Send(BatchID, Batch, FaxFile, "Rx# " + Batch, PrFax.Replace("-", "").Trim(), PrName.Trim(), System.DateTime.Now.ToString(), out JOBID);
            }

            if (_Success)
            {
               // Setting a job id takes the rows out of every SendFaxFromQ query, because those
               // queries require an empty jobid, and it puts status 2 rows into the polling query.
               DB.GetData("Update Rx_FaxSentDetails set autofaxsentdatetime='', Status = 2, ScheduleTime=getdate(), jobid='" + JOBID + "' where BatchID in (" + BatchID + ")");
               JOBID = "";
            }
            else
            {
                // On failure the rows are left as they were in the database here. Only the
                // refused-send branch inside SendFax marks them status 3.
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Rx# " + Batch + " BatchID - " + BatchID + "\r\n"+ "\r\n Fax Not Sent to "+"\r\nPrescriber : " + PrName + "\r\nFax# : " + PrFax + ".";
                JOBID = "";
            }
            return _Success;
        }
    } //for Fax Group Doctor

    /// <summary>
    /// Polls every submitted row, meaning status 2 or 4 with a job id and not deleted. Status 4
    /// rows are cancelled and marked deleted, rows created at least 24 hours ago are cancelled and
    /// set to status 3, and the rest are checked against the fax back end. Returns the shared log.
    /// </summary>
    public string GetFaxStatusFromQ()
    {
        try
        {
            try
            {
                // Checked only when FaxServiceName is exactly "0". A missing FaxSent key is
                // ignored through the empty catch.
                if (GlobalVariables.FaxServiceName == "0")
                {
                    string SentFax = System.Configuration.ConfigurationSettings.AppSettings["FaxSent"].Trim();
                    if (SentFax == "0")//0- Fax Sent Not Allow, 1- Fax Sent Allowed.
                        return "Fax Sent Not Allowed in Config.Since 2 fax line used in pharmacy";
                }
            }
            catch { }
            DataTable dt;
            // Status 2 rows come from AddFaxToSystemQ. Status 4 rows are acted on only when they
            // also carry a job id.
            dt = DB.GetData("select distinct isnull(BatchID,0) as 'BatchID', isnull(jobid,'') as 'jobid',isnull(status,'0') as 'status',isnull(IsDelted,0) as 'IsDelted',CreatedDate from Rx_FaxSentDetails  where isnull(status,'0') in ('2','4')and isnull(jobid,'') !='' and isnull(IsDelted,0) !=1 order by batchid asc");
            if (dt.Rows.Count > 0)
            {
                if (!ConnectFromFaxMachine())  //If not connect Fax then return.
                    return strFaxAddMsg;
                // A failure on one row is swallowed so that the other rows are still polled.
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        // Status 4 asks for removal. The job is cancelled on Concord, or deleted
                        // from the Windows server, and the row is marked deleted.
                        if (dr["status"].ToString().Trim() == "4")
                        {
                            DeleteFaxDocFromQueue(dr["jobid"].ToString(), dr["BatchID"].ToString(), "cancel");
                        }
                        else
                        {
                            // Age is measured from CreatedDate. Example: for a row created Monday
                            // at 09:00, a poll on Tuesday at 09:00 or later cancels it, while a
                            // poll on Tuesday at 08:59 only checks its status. A date that does
                            // not validate falls through to a status check.
                            if (ClsGeneral.IsValidateDate(dr["CreatedDate"].ToString()))
                            {
                                DateTime dtCreated = Convert.ToDateTime(dr["CreatedDate"].ToString());
                                if (dtCreated.AddHours(24) <= DateTime.Now)
                                {
                                    CancelFaxDocFromQueue(dr["jobid"].ToString(), dr["BatchID"].ToString(), "cancel");
                                }
                                else
                                {
                                    CheckFaxQueueStatus(dr["jobid"].ToString(), dr["BatchID"].ToString());
                                }
                            }
                            else
                            {
                                CheckFaxQueueStatus(dr["jobid"].ToString(), dr["BatchID"].ToString());
                            }
                        }
                    }
                    catch (Exception) { }
                }
                // Written once for each pass that found rows, regardless of how many rows were
                // updated.
                DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + ClsGeneral.FaxServiceLog + "','Receiving Fax Status From Fax Service')");
            }
            return strFaxAddMsg;
        }
        catch (Exception ex) { strFaxAddMsg += "\r\n\r\n" + ex.Message; return strFaxAddMsg; }
        finally { }
    }//To get Delivery Status of fax from FaxWS Server.

    /// <summary>
    /// Submits a single document. Body is a file path. For Concord, SendFax sends DocumentName as
    /// the recipient title and Body as the attachment list.
    /// </summary>
    public bool Send(string BatchID, string Batch, string Body, string DocumentName, string FaxNumber, string RecipientsName, string ScheduleTime, out string JOBID)
    {
        try
        {
            // The Concord branch ignores ScheduleTime and succeeds only when SendFax reported a
            // job id.
            if (GlobalVariables.FaxServiceName == "1")
            {
                JOBID = "";
                SendFax(BatchID, DocumentName, RecipientsName, FaxNumber, Body, out JOBID);
                // SendFax writes its own lines to the log and reports failure only through an empty
                // JOBID.
                if (JOBID != "")
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n Rx# " + Batch + " and BatchID - " + BatchID + "\r\n\r\n Sent to Concord Fax API successfully.";
                    return true;
                }
                return false;
            }

            // Windows path: one body file, high priority and no delivery receipt, with BatchID
            // stored in the Note and the Rx number in the Subject.
            objFaxDocument = new FaxDocumentClass();
            object JobIDs = null;
            objFaxDocument.Body = Body;

            objFaxDocument.DocumentName = DocumentName;
            objFaxDocument.Priority = FAX_PRIORITY_TYPE_ENUM.fptHIGH;
            objFaxDocument.Recipients.Add(FaxNumber.Replace("-", ""), RecipientsName);
            objFaxDocument.ReceiptType = FAX_RECEIPT_TYPE_ENUM.frtNONE;
            // An empty ScheduleTime sends at once. Any other value must parse as a date in the
            // current culture; otherwise Convert.ToDateTime throws into the catch below.
            if (ScheduleTime != "")
            {
                objFaxDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstSPECIFIC_TIME;
                objFaxDocument.ScheduleTime = Convert.ToDateTime(ScheduleTime);
            }
            else
            {
                objFaxDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstNOW;
            }
            objFaxDocument.Subject = "Refill Request For Rx# " + Batch;
            objFaxDocument.Note = BatchID;

            // Submit returns an array of job ids, one per recipient. Only one recipient is added,
            // so the first element is the job id stored for the rows.
            JobIDs = objFaxDocument.Submit(faxMachine);
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n Rx# " + Batch + " and BatchID - " + BatchID + "\r\n\r\n Sent to fax machine  - " + faxMachine + "  successfully.";
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            object[] JOB = (object[])JobIDs;
            JOBID = JOB[0].ToString();
            return true;
        }
        catch (Exception E1)
        {
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + E1.Message;
            // On failure JOBID carries the error text instead of an id. AddFaxToSystemQ uses JOBID
            // only when the result is true.
            JOBID = E1.Message;
            return false;
        }
    }
    /// <summary>
    /// Works like Send but for several files. Body is a semicolon list of paths that becomes one
    /// document with several bodies, which is submitted with Submit2; Submit2 hands back the job
    /// ids through its ref argument.
    /// </summary>
    public bool SendInBatch(string BatchID, string Batch, string Body, string DocumentName, string FaxNumber, string RecipientsName, string ScheduleTime, out string JOBID)
    {
        try
        {
            if (GlobalVariables.FaxServiceName == "1")
            {
                JOBID = "";
                SendFax(BatchID, DocumentName, RecipientsName, FaxNumber, Body, out JOBID);
                if (JOBID != "")
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n Rx# " + Batch + " and BatchID - " + BatchID + "\r\n\r\n Sent to Concord Fax API successfully.";
                    return true;
                }
                return false;
            }

            objFaxDocument = new FaxDocumentClass();
            object JobIDs = null;
            // Each path joined by SendFaxFromQ becomes one body. Example: "a.tif;b.pdf" gives two
            // bodies in that order.
            objFaxDocument.Bodies = Body.Split(';');
            objFaxDocument.DocumentName = DocumentName;
            objFaxDocument.Priority = FAX_PRIORITY_TYPE_ENUM.fptHIGH;
            objFaxDocument.Recipients.Add(FaxNumber.Replace("-", ""), RecipientsName);
            objFaxDocument.ReceiptType = FAX_RECEIPT_TYPE_ENUM.frtNONE;
            if (ScheduleTime != "")
            {
                objFaxDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstSPECIFIC_TIME;
                objFaxDocument.ScheduleTime = Convert.ToDateTime(ScheduleTime);
            }
            else
            {
                objFaxDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstNOW;
            }
            objFaxDocument.Subject = "Refill Request For Rx# " + Batch;
            objFaxDocument.Note = BatchID;

            // Submit2 fills JobIDs by reference, and the first element is kept as the single
            // recipient's job id.
            objFaxDocument.Submit2(faxMachine, ref JobIDs);
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n Rx# " + Batch + " and BatchID - " + BatchID + "\r\n\r\n Sent to fax machine  - " + faxMachine + "  successfully.";
            object[] JOB = (object[])JobIDs;
            JOBID = JOB[0].ToString();
            return true;
        }
        catch (Exception E1)
        {
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + E1.Message;
            JOBID = E1.Message;
            return false;
        }
    } //for Fax Group Doctor

    /// <summary>
    /// Looks up one submitted job and updates its row. On Concord this is GetConcordFaxStatus. On
    /// Windows, a job found in the outgoing archive was sent and gets status 1 with the archive's
    /// times. A job still in the outgoing queue keeps status 2, and a job found in neither place
    /// loses its job id and gets status 3.
    /// </summary>
    private void CheckFaxQueueStatus(string JobID, string BatchID)
    {
        if (GlobalVariables.FaxServiceName == "1")
        {
            GetConcordFaxStatus(JobID, BatchID);
        }
        else
        {
            // Without a connected server nothing is looked up, and the row stays as it is for the
            // next poll.
            if (objFaxServer == null)
                return;
            try
            {
                string SentFax = System.Configuration.ConfigurationSettings.AppSettings["FaxSent"].Trim();
                if (SentFax == "0")//0- Fax Sent Not Allow, 1- Fax Sent Allowed.
                    return;
            }
            catch { }

            try
            {
                // The job id from Submit is used as the archive message id. GetMessage throws when
                // the job is not in the archive, which sends control to the queue check below.
                FaxOutgoingMessage FoutMsg = objFaxServer.Folders.OutgoingArchive.GetMessage(JobID);
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Fax sent To Prescriber - " + FoutMsg.Recipient.Name + " at Fax# " + FoutMsg.Recipient.FaxNumber + " successfully. at Time - " + FoutMsg.TransmissionEnd;

                string FaxStatus = "";
                // FaxStatus is written as empty here. The submission and end times come from the
                // archive message and are joined into the statement as text.
                DB.GetData("Update Rx_FaxSentDetails set status='1',FaxStatus='" + FaxStatus
                           + "',ScheduleTime='" + FoutMsg.SubmissionTime + "',UpdatedDate='" + FoutMsg.TransmissionEnd
                           + "' where BatchID='" + BatchID + "'");
            }
            catch (Exception te)
            {
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Error in Get Fax Detail of BatchID - " + BatchID + "\r\n\r\n" + te.Message;
                try
                {
                    FaxOutgoingQueue objFaxQueue = objFaxServer.Folders.OutgoingQueue;

                    // GetJob only proves that the job is still queued, and its result is not used.
                    // A throw here means the job is in neither the archive nor the queue.
                    objFaxQueue.GetJob(JobID);
                    string FaxStatus = "";
                    DB.GetData("Update Rx_FaxSentDetails set status='2',FaxStatus='" + FaxStatus + "',ScheduleTime=getdate() where BatchID='" + BatchID + "'");
                }
                catch (Exception)
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Error in Sent Fax of BatchID - " + BatchID + "\r\n\r\n" + te.Message;
                    // Clearing jobid takes the row out of the polling query. Status 3 also keeps
                    // it out of the pending set of SendFaxFromQ, so the row is not resent
                    // automatically.
                    DB.GetData("Update Rx_FaxSentDetails set jobid='', status='3',ScheduleTime=getdate() where BatchID='" + BatchID + "'");
                }
            }
        }
    }

    /// <summary>
    /// Handles a status 4 row by removing its job and setting IsDelted=1 so that no query picks the
    /// row up again. On Windows it first tries to cancel the queued job, then to delete the
    /// archived message, and it marks the row deleted even when both attempts fail.
    /// </summary>
    private void DeleteFaxDocFromQueue(string JOBID, string BatchID, string JobType)
    {
        try
        {
            if (GlobalVariables.FaxServiceName == "1")
            {
                // For Concord a successful cancel also marks the row deleted.
                CancelConcordFax(JOBID, BatchID);
            }
            else
            {
                try
                {
                    string SentFax = System.Configuration.ConfigurationSettings.AppSettings["FaxSent"].Trim();
                    if (SentFax == "0")//0- Fax Sent Not Allow, 1- Fax Sent Allowed.
                        return;
                }
                catch { }
                // A row without a job id has nothing to remove on the server and is only marked
                // deleted.
                if (JOBID == "")
                {
                    DB.GetData("update Rx_FaxSentDetails set IsDelted=1 where BatchID='" + BatchID + "'");
                    return;
                }
                if (objFaxServer == null)
                    return;
                try
                {
                    FaxOutgoingQueue objFaxQueue = objFaxServer.Folders.OutgoingQueue;
                    // Refresh makes the queue reflect the server's current jobs before GetJob is
                    // called.
                    objFaxQueue.Refresh();
                    // Only the "cancel" job type does anything here; any other value leaves both
                    // the job and the row untouched.
                    if (JobType.ToLower() == "cancel")
                    {
                        objFaxQueue.GetJob(JOBID).Cancel();
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        strFaxAddMsg += "\r\n" + "Fax with BatchID - " + BatchID + " and JobID - " + JOBID + " has Deleted Successfully. ";
                        DB.GetData("update Rx_FaxSentDetails set IsDelted=1 where BatchID='" + BatchID + "'");
                    }
                }
                catch (Exception)
                {
                    // GetJob throws once the job has left the queue, so the archive is tried next.
                    // If that also throws, the row is still marked deleted.
                    try
                    {
                        FaxOutgoingMessage FoutMsg = objFaxServer.Folders.OutgoingArchive.GetMessage(JOBID);
                        FoutMsg.Refresh();
                        if (JobType.ToLower() == "cancel")
                        {
                            FoutMsg.Delete();
                            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                            strFaxAddMsg += "\r\n" + "Fax sent To Prescriber - " + FoutMsg.Recipient.Name + " at Fax# " + FoutMsg.Recipient.FaxNumber + " has Deleted Successfully. ";
                            DB.GetData("update Rx_FaxSentDetails set IsDelted=1 where BatchID='" + BatchID + "'");
                        }
                    }
                    catch (Exception) { DB.GetData("update Rx_FaxSentDetails set IsDelted=1 where BatchID='" + BatchID + "'"); }
                }
            }
        }
        catch { }
    }//To Delete Fax Document from Queue of Fax Detail

    /// <summary>
    /// Follows the same lookup order as DeleteFaxDocFromQueue and is used for jobs older than 24
    /// hours. Instead of marking the row deleted it sets status 3, which takes the row out of both
    /// the polling and the sending queries while keeping it visible. On Concord it goes through
    /// CancelConcordFax, which sets status 4 and deleted on success.
    /// </summary>
    private void CancelFaxDocFromQueue(string JOBID, string BatchID, string JobType)
    {
        try
        {
            if (GlobalVariables.FaxServiceName == "1")
            {
                CancelConcordFax(JOBID, BatchID);
            }
            else
            {
                try
                {
                    string SentFax = System.Configuration.ConfigurationSettings.AppSettings["FaxSent"].Trim();
                    if (SentFax == "0")//0- Fax Sent Not Allow, 1- Fax Sent Allowed.
                        return;
                }
                catch { }
                // Without a job id there is nothing to cancel, so the row is only set to status 3.
                if (JOBID == "")
                {
                    DB.GetData("update Rx_FaxSentDetails set status=3 where BatchID='" + BatchID + "'");
                    return;
                }
                if (objFaxServer == null)
                    return;
                try
                {
                    FaxOutgoingQueue objFaxQueue = objFaxServer.Folders.OutgoingQueue;
                    objFaxQueue.Refresh();
                    if (JobType.ToLower() == "cancel")
                    {
                        objFaxQueue.GetJob(JOBID).Cancel();
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        strFaxAddMsg += "\r\n" + "Fax with BatchID - " + BatchID + " and JobID - " + JOBID + " has Deleted Successfully. ";
                        DB.GetData("update Rx_FaxSentDetails set status=3 where BatchID='" + BatchID + "'");
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // When the job has already finished, the archived copy is deleted and the
                        // row is still set to status 3.
                        FaxOutgoingMessage FoutMsg = objFaxServer.Folders.OutgoingArchive.GetMessage(JOBID);
                        FoutMsg.Refresh();
                        if (JobType.ToLower() == "cancel")
                        {
                            FoutMsg.Delete();
                            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                            strFaxAddMsg += "\r\n" + "Fax sent To Prescriber - " + FoutMsg.Recipient.Name + " at Fax# " + FoutMsg.Recipient.FaxNumber + " has Deleted Successfully. ";
                            DB.GetData("update Rx_FaxSentDetails set status=3 where BatchID='" + BatchID + "'");
                        }
                    }
                    catch (Exception) { DB.GetData("update Rx_FaxSentDetails set status=3 where BatchID='" + BatchID + "'"); }
                }
            }
        }
        catch { }
    }//To Delete Fax Document from Queue of Fax Detail

    /// <summary>
    /// Copies up to TotalReceived messages from the Windows incoming archive into the incoming
    /// folder and into Rx_FaxReceived, skipping ids that are already stored. With IsDelete set,
    /// each handled message is also removed from the archive. On Concord it hands off to
    /// GetInboundItemListFromConCord after connecting and resolving the folder.
    /// </summary>
    public string GetIncomingFax(int TotalReceived, bool IsDelete)
    {
        try
        {
            if (!ConnectFromFaxMachine())  //If not connect Fax then return.
                return strFaxAddMsg;

            // The folder is resolved before the branch, so both paths stop in the same way when
            // the path is empty.
            string FaxInFilePath = GetFaxIncomingPath();
            if (FaxInFilePath.Trim() == "")
            {
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Invalid Path.";
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                return strFaxAddMsg;
            }

            // The Concord path ignores TotalReceived and IsDelete, and it always removes stored
            // items from the service.
            if (GlobalVariables.FaxServiceName == "1") // 1 CONCORD FAX
            {
                return GetInboundItemListFromConCord();
            }

            string MessageID = "";
            string CallerId = "";
            string CSID = "";
            string SenderName = "";
            string SenderFaxNumber = "";
            string Subject = "";
            string NoOfPages = "";
            string PageSize = "";
            string fileName = "";

            FaxIncomingMessageIterator itfax;
            // GetMessages takes TotalReceived as its prefetch size. The for loop caps the count,
            // and AtEOF stops it early when the archive holds fewer messages.
            itfax = objFaxServer.Folders.IncomingArchive.GetMessages(TotalReceived);
            FaxIncomingMessage MyFax;
            for (int i = 0; i < TotalReceived; i++)
            {
                if (itfax.AtEOF)
                    break;

                try
                {
                    MessageID = "";
                    CallerId = "";
                    CSID = "";
                    SenderName = "";
                    SenderFaxNumber = "";
                    Subject = "";
                    NoOfPages = "";
                    PageSize = "";
                    fileName = "";

                    MyFax = itfax.Message;
                    if (MyFax.Id != null)
                        MessageID = MyFax.Id;
                    if (MessageID.Trim() == "")
                        continue;
                    // Each optional field becomes an empty string when it is null, so the insert
                    // below always receives text.
                    if (MyFax.CallerId != null)
                        CallerId = MyFax.CallerId.Trim();
                    if (MyFax.CSID != null)
                        CSID = MyFax.CSID.Trim();
                    if (MyFax.SenderName != null)
                        SenderName = MyFax.SenderName.Trim();
                    if (MyFax.SenderFaxNumber != null)
                        SenderFaxNumber = MyFax.SenderFaxNumber.Trim();
                    if (MyFax.Subject != null)
                        Subject = MyFax.Subject.Trim();
                    NoOfPages = MyFax.Pages.ToString().Trim();
                    PageSize = MyFax.Size.ToString().Trim();

                    // MessageID is the duplicate key. A message already in the table is logged,
                    // deleted if IsDelete is set, and skipped without writing a new file.
                    DataTable dt = DB.GetData("select * from Rx_FaxReceived where MessageID='" + SqlText(MessageID) + "'");
                    if (dt.Rows.Count > 0)
                    {
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        strFaxAddMsg += "\r\n" + "MessageID - " + MessageID + "Already Exist.\r\n" + " SenderName - " + SenderName + "\r\n" + "SenderFaxNumber -  " + SenderFaxNumber + "\r\n" + "Subject - " + Subject;
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        if (IsDelete)
                            MyFax.Delete();
                        itfax.MoveNext();
                        continue;
                    }
                    // The file gets a generated unique name with a .jpg extension, and that name,
                    // not the message id, is stored in FileName.
                    fileName = ClsGeneral.GenerateUniqueStringId();
                    MyFax.CopyTiff(FaxInFilePath + @"\" + fileName + ".jpg");
                    fileName += ".jpg";
                    // Every value passes through SqlText, so quotes in sender names or subjects
                    // keep the statement well formed.
                    DB.GetData("insert into Rx_FaxReceived(MessageID,CallerId,CSID,SenderName,SenderFaxNumber, Subject,NoOfPages,PageSize,FileName,CreatedDate) values('" + SqlText(MessageID) + "','" + SqlText(CallerId) + "','" + SqlText(CSID) + "','" + SqlText(SenderName) + "','" + SqlText(SenderFaxNumber) + "','" + SqlText(Subject) + "','" + SqlText(NoOfPages) + "','" + SqlText(PageSize) + "','" + SqlText(fileName) + "',getdate())");

                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "SenderName - " + SenderName + "\r\n" + "SenderFaxNumber -  " + SenderFaxNumber + "\r\n" + "Subject - " + Subject;
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    // Deleting only after the insert means that a failed copy or insert leaves the
                    // message in the archive.
                    if (IsDelete)
                        MyFax.Delete();
                    itfax.MoveNext();
                }
                catch (Exception ex1)
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Error in MessageID - " + MessageID + "    " + ex1.Message;
                    // A failed message stays in the archive for the next pass, and this pass goes
                    // on with the rest.
                    itfax.MoveNext();
                }
            }
            // Logged once per call, even when no message was stored.
            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + ClsGeneral.FaxServiceLog + "','Receiving Fax From Inbox')");
            return strFaxAddMsg;
        }
        catch (Exception E)
        {
            strFaxAddMsg += "\r\nCatch 11111  ";
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + E.Message;
            return strFaxAddMsg;
        }
    } //To Get fax from Windows Fax Queue

    /// <summary>
    /// Builds FAX\IncomingFax under the GetFaxPath folder, caches it and creates it if it is
    /// missing. Any exception, whether from the lookup or from creating the folder, falls back to a
    /// fixed folder on the C drive. That folder is created and returned but not cached, so the next
    /// call tries the lookup again.
    /// </summary>
    private string GetFaxIncomingPath()
    {
        try
        {
            if (FaxIncomingPath == "")
            {
                FaxIncomingPath = GetFaxPath();
                FaxIncomingPath += @"\FAX\IncomingFax";
            }
            if (!Directory.Exists(FaxIncomingPath))
            {
                Directory.CreateDirectory(FaxIncomingPath);
            }
            return FaxIncomingPath;
        }
        catch
        {
            string FaxInFilePath = @"C:\BelmeRix\IncomingFax";
            if (!Directory.Exists(FaxInFilePath))
            {
                Directory.CreateDirectory(FaxInFilePath);
            }
            return FaxInFilePath;
        }
    }

    /// <summary>
    /// Returns true when server calls can follow. On Concord there is no connection to make, so it
    /// only logs and returns true. On Windows a connect failure is logged with the cached machine
    /// name and returns false, and callers stop there.
    /// </summary>
    private bool ConnectFromFaxMachine()
    {
        try
        {
            if (GlobalVariables.FaxServiceName == "1") //1 - Concord Fax API 
            {
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Fax Service Connected with Concord Fax API.";
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            }
            else
            {
                // A new server object is created on every call. The earlier one is disconnected
                // first, and the server's refusal when it never connected is ignored.
                if (objFaxServer != null)
                    try { objFaxServer.Disconnect(); } catch { }
                objFaxServer = new FaxServerClass();
                if (faxMachine == "")
                {
                    objFaxServer.Connect(System.Environment.MachineName);
                    faxMachine = objFaxServer.ServerName;
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Connected Successfully with Fax Machine  - " + faxMachine;
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                }
                else
                {
                    objFaxServer.Connect(faxMachine);
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Connected Successfully with Fax Machine  - " + faxMachine;
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                }
            }
            return true;
        }
        catch (Exception E3)
        {
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + "Error In Connect with Fax Machine - " + faxMachine + "\r\n\r\n" + E3.Message;
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            return false;
        }
    }//To Connect Fax Machine.

    /// <summary>
    /// Connects in the same way as ConnectFromFaxMachine but reports the outcome as a short string
    /// instead of writing to the log, and any failure returns "Disconnected". It does not
    /// disconnect an earlier server object before creating a new one.
    /// </summary>
    public string ConnectWithFaxMachine()
    {
        try
        {
            if (GlobalVariables.FaxServiceName == "1") //1 - Concord Fax API 
            {
                return "Fax Service Connected with Concord Fax API.";
            }
            else
            {
                objFaxServer = new FaxServerClass();
                if (faxMachine == "")
                {
                    objFaxServer.Connect(System.Environment.MachineName);
                    faxMachine = objFaxServer.ServerName;
                    return "Connected with Fax Machine - " + faxMachine;
                }
                else
                {
                    objFaxServer.Connect(faxMachine);
                    return "Connected with Fax Machine - " + faxMachine;
                }
            }
        }
        catch
        {
            return "Disconnected";
        }
    }//To Connect Fax Machine.


    /// <summary>
    /// Reads the base folder once from the first RX_PhrmRxProsessing row whose status is not 2, and
    /// creates the folder if it is missing. With no such row the field stays empty and
    /// CreateDirectory("") throws. The catch then logs and returns an empty string, so callers
    /// stop, and the next call queries again.
    /// </summary>
    private string GetFaxPath()
    {
        try
        {
            if (FaxRefillRequestPath == "")
            {
                DataTable dt = DB.GetData("select top 1 BarCodeRxPath from RX_PhrmRxProsessing where status <>2");
                // The field is set before the folder is created, so once a path is found it is
                // returned from the cache on later calls without another query.
                if (dt.Rows.Count > 0)
                    FaxRefillRequestPath = dt.Rows[0]["BarCodeRxPath"].ToString().Trim();
                if (!Directory.Exists(FaxRefillRequestPath))
                {
                    Directory.CreateDirectory(FaxRefillRequestPath);
                }
            }
            return FaxRefillRequestPath;
        }
        catch (Exception ex)
        {
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            strFaxAddMsg += "\r\n" + ex.Message;
            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
            return "";
        }
    } //To Get Rx file location

    //******************** Concord Fax API******************//

    public string SendFax(string BatchID, string DocumentName, string RecipName, string FaxNo, string FaxDocument, out string JOBID)
    {
        // Submits one Concord job to a single recipient with every semicolon-separated path as an
        // attachment. Callers read only JOBID. It stays empty for a missing number or file, an
        // unreadable or unknown file, a refused send or a thrown call, and it holds the last
        // returned job id on success. Only the refused-send branch updates the rows, setting them
        // to status 3.
        JOBID = "";
        if (FaxNo.Replace("-", "").Trim() == "")
            return "No Fax Number found.";
        else if (FaxDocument.Trim() == "")
            return "No Fax Document found.";
        else
        {
            // The proxy is disposed at the end of the using block on every return path.
            using (CyraTra.ConcordOutboundFax.FaxWS proxy = new CyraTra.ConcordOutboundFax.FaxWS())
            {
                string userId = GlobalVariables.ConcordUserID;
                string password = GlobalVariables.ConcordPassword;

                CyraTra.ConcordOutboundFax.FaxJobRecipient[] recips = new CyraTra.ConcordOutboundFax.FaxJobRecipient[1];
                recips[0] = new CyraTra.ConcordOutboundFax.FaxJobRecipient();
                recips[0].RecipName = RecipName;
                recips[0].RecipFaxNumber = FaxNo.Replace("-", "").Trim();
                recips[0].RecipCompany = string.Empty;
                // DocumentName, which callers build as "Rx# " plus the batch text, is sent as the
                // recipient title.
                recips[0].RecipTitle = DocumentName;
                recips[0].RecipSecureCSID = string.Empty;

                //split attachments into array

                string[] fileArray = FaxDocument.Split(';');
                CyraTra.ConcordOutboundFax.FaxJobFile[] files = new CyraTra.ConcordOutboundFax.FaxJobFile[fileArray.Length];

                //initialize FaxJobFile array
                for (int i = 0; i < fileArray.Length; i++)
                {
                    // A file that cannot be read or typed stops the send. JOBID stays empty, so
                    // the rows stay pending for the next pass.
                    try
                    {
                        files[i] = new CyraTra.ConcordOutboundFax.FaxJobFile();
                        string fileName = fileArray[i];
                        // GetFileType throws on a missing or unsupported extension. That lands in
                        // the catch below and aborts the whole job before anything is sent.
                        files[i].FileTypeId = GetFileType(fileName);

                        //get byte data

                        FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                        // The buffer is sized from the stream length and filled in one Read call,
                        // and the cast to int limits a file to about 2 GB.
                        files[i].FileData = new byte[fs.Length];
                        // Each file's index is its position in the job, counted from 1.
                        files[i].FileIndex = i + 1;
                        fs.Read(files[i].FileData, 0, (int)fs.Length);
                        fs.Close();
                    }
                    catch (Exception ex)
                    {
                        strFaxAddMsg += "\r\n" + "Error while reading file " + fileArray[i] + " : " + ex.Message;
                        return strFaxAddMsg;
                    }
                }
                CyraTra.ConcordOutboundFax.FaxJobId[] jobIds = null;
                long timeToFreePort = 0;
                CyraTra.ConcordOutboundFax.WSError retError = null;
                try
                {
                    // Credentials come from GlobalVariables on each call, and timeToFreePort is
                    // only reported in the log.
                    if (proxy.SendFax(userId, password, recips, files, out jobIds, out timeToFreePort, out retError))
                    {
                        // With one recipient one job id is expected; if several come back, the
                        // last one is kept.
                        foreach (CyraTra.ConcordOutboundFax.FaxJobId jid in jobIds)
                        {
                            JOBID = jid.JobId;
                        }
                        strFaxAddMsg += "\r\n" + "Fax Sent Successfully with job ID : " + JOBID + " Estimated Time To Free Port: " + timeToFreePort;
                    }
                    else
                    {
                        strFaxAddMsg += "\r\n" + "SendFax Failed\r\n\r\nError Code: " + retError.ErrorCode + " \r\nError Description: " + retError.ErrorString;
                        string Status = retError.ErrorCode + " - " + retError.ErrorString;
                        // BatchID may be a comma list, so every row of the group gets status 3 and
                        // the service's error text with single quotes dropped. Status 3 keeps
                        // those rows out of the next send pass.
                        DB.GetData("Update Rx_FaxSentDetails set autofaxsentdatetime='', Status = 3,FaxStatus='" + Status.Replace("'", "") + "' where BatchID in (" + BatchID + ")");
                    }
                }
                catch (Exception ex)
                {
                    strFaxAddMsg += "\r\n" + "Error while calling SendFax : " + ex.Message;
                    return strFaxAddMsg;
                }
                return strFaxAddMsg;
            }
        }
    }
    /// <summary>
    /// Maps an attachment's extension, compared in lower case, to the numeric file type that the
    /// outbound fax service expects; each number is noted beside its case. Null or empty names,
    /// names without an extension and unknown extensions all throw. Example: "scan.TIFF" gives 1
    /// and "scan.bmp" throws.
    /// </summary>
    public int GetFileType(string filename)
    {
        if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");

        string extension = Path.GetExtension(filename);
        if (string.IsNullOrEmpty(extension))
            throw new Exception("File does not contain an extension");

        switch (extension.ToLower())
        {
            //TIF = 1;
            case ".tif": 
            case ".tiff": return 1;

            //MSWORD = 100;
            case ".doc":
            case ".docx": return 100;

            //ADOBEPDF = 101;
            case ".pdf": return 101;

            //RTF = 102;
            case ".rtf": return 102;

            //MSEXCEL = 103;
            case ".xls":
            case ".xlsx": return 103;

            //MSPOWERPOINT = 104;
            case ".ppt":
            case ".pptx":
            case ".pps":
            case ".ppsx": return 104;

            //TEXT = 105;
            case ".txt": return 105;

            //MSVISIO = 106;
            case ".vsd":
            case ".vsdx": return 106;

            //GIF = 107;
            case ".gif": return 107;

            //JPEG = 108;
            case ".jpg":
            case ".jpeg": return 108;
                
            //HTML = 111;
            case ".htm":
            case ".html":
            case ".mht":
            case ".mhtml": return 111;

            //PNG = 120;
            case ".png": return 120;

            default: throw new Exception("Unrecognized file attachment type: " + extension);
        }
    }//To get fax file Type as per concord specifications
    /// <summary>
    /// Asks the service for one job's status and maps it to the table's codes. Service status 1
    /// becomes 1, 2 becomes 3, and 3 or any other value becomes 2, which keeps the row in the
    /// polling set. A refused request and an exception both set the row to 3 with the error text.
    /// Returns the shared log.
    /// </summary>
    public string GetConcordFaxStatus(string JobID, string BatchID)
    {
        using (CyraTra.ConcordOutboundFax.FaxWS proxy = new CyraTra.ConcordOutboundFax.FaxWS())
        {
            string userId = GlobalVariables.ConcordUserID;
            string password = GlobalVariables.ConcordPassword;
            
            CyraTra.ConcordOutboundFax.WSError err = null;
            CyraTra.ConcordOutboundFax.FaxJobId[] jobs = new CyraTra.ConcordOutboundFax.FaxJobId[1];
            jobs[0] = new CyraTra.ConcordOutboundFax.FaxJobId();
            jobs[0].JobId = JobID;
            CyraTra.ConcordOutboundFax.FaxStatus[] status = null;
            try
            {
                if (proxy.GetFaxStatus(userId, password, jobs, out status, out err))
                {
                    string FailReason = "";
                    int StatusCode = 0;
                    string _Status = "0";
                    // If several statuses come back, only the last one decides the code and the
                    // text.
                    foreach (CyraTra.ConcordOutboundFax.FaxStatus faxStatus in status)
                    {
                        StatusCode = faxStatus.FaxJobStatusId;
                        FailReason = faxStatus.FaxJobStatusId + " - " + faxStatus.StatusDescription;
                    }
                    if (StatusCode == 1)
                        _Status = "1";
                    else if (StatusCode == 2)
                        _Status = "3";
                    else if (StatusCode == 3)
                        _Status = "2";
                    else
                        _Status = "2";

                    // UpdatedDate is stamped on every successful poll, and FaxStatus keeps the
                    // service's code and description with single quotes removed.
                    DB.GetData("Update Rx_FaxSentDetails set status='" + _Status + "',FaxStatus='" + FailReason.Replace("'", "") + "',UpdatedDate=getdate() where BatchID='" + BatchID + "'");
                    strFaxAddMsg += "\r\n" + FailReason;
                }
                else
                {
                    strFaxAddMsg += "\r\n" + "Error : " + err.ErrorCode + " - " + err.ErrorString;
                    string Status = err.ErrorCode + " - " + err.ErrorString;
                    DB.GetData("Update Rx_FaxSentDetails set status='3',FaxStatus='" + Status.Replace("'", "") + "',UpdatedDate=getdate() where BatchID='" + BatchID + "'");
                }
            }
            catch (Exception ee)
            {
                string Status = "Error : " + ee.Message;
                DB.GetData("Update Rx_FaxSentDetails set status='3',FaxStatus='" + Status.Replace("'", "") + "',UpdatedDate=getdate() where BatchID='" + BatchID + "'");
                strFaxAddMsg += "\r\n" + "Error : " + ee.Message;
            }
            return strFaxAddMsg;
        }
    }//To get Dilevery status of fax from Concord API
    /// <summary>
    /// Asks Concord to cancel a job. Success sets status 4 and marks the row deleted, so no poll
    /// cancels it again. Failure sets 3.
    /// </summary>
    public string CancelConcordFax(string jobId, string BatchID)
    {
        string userId = GlobalVariables.ConcordUserID;
        string password = GlobalVariables.ConcordPassword;
        CyraTra.ConcordOutboundFax.WSError err = null;

        using (CyraTra.ConcordOutboundFax.FaxWS proxy = new CyraTra.ConcordOutboundFax.FaxWS())
        {
            try
            {
                // A thrown call is only logged and changes no row. A status 4 row therefore stays
                // in the polling set, and an old status 2 row stays at 2, so the cancel is tried
                // again on the next pass.
                if (proxy.CancelFax(userId, password, jobId, out err))
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Fax with BatchID - " + BatchID + " and JobID - " + jobId + " has Cancelled Successfully. ";
                    DB.GetData("update Rx_FaxSentDetails set status=4,FaxStatus='Fax Cancelled Successfully.' where BatchID='" + BatchID + "'");
                    // The second update passes BatchID as a separate argument for the @p0
                    // placeholder instead of placing it inside the statement text.
                    DB.GetData("update Rx_FaxSentDetails set IsDelted=1 where BatchID=@p0", BatchID);
                }
                else
                {
                    strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    strFaxAddMsg += "\r\n" + "Fax with BatchID - " + BatchID + " and JobID - " + jobId + " has Cancelled Failed. ";
                    strFaxAddMsg += "\r\n" + "Error : " + err.ErrorCode + " - " + err.ErrorString;
                    string Status = "Cancelled Failed - Error : " + err.ErrorCode + " - " + err.ErrorString;
                    // A refused cancel sets status 3. For an old status 2 row this takes it out of
                    // polling, and for a status 4 row it ends the cancel attempts.
                    DB.GetData("Update Rx_FaxSentDetails set status='3',FaxStatus='" + Status.Replace("'", "") + "',UpdatedDate=getdate() where BatchID='" + BatchID + "'");
                }
            }
            catch (Exception err1)
            {
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Fax with BatchID - " + BatchID + " and JobID - " + jobId + "Error while calling CancelFax : " + err1.Message;
            }
            return strFaxAddMsg;
        }
    }//To Cancle the fax request from Concord Fax API

    /// <summary>
    /// Lists Concord inbound faxes received in roughly the last two days, up to 50 per call. Each
    /// new item is downloaded and stored. Every stored item is removed from the service, including
    /// ones stored before.
    /// </summary>
    public string GetInboundItemListFromConCord()
    {
        using (CyraTra.ConcordInboundFax.InboundWS proxy = new CyraTra.ConcordInboundFax.InboundWS())
        {
            CyraTra.ConcordInboundFax.Authentication auth = null;
            CyraTra.ConcordInboundFax.GetInboundItemListRequest request = null;
            CyraTra.ConcordInboundFax.GetInboundItemListResponse response = null;

            auth = new CyraTra.ConcordInboundFax.Authentication();
            string userId = GlobalVariables.ConcordUserID;
            string password = GlobalVariables.ConcordPassword;
            auth.UserId = userId;
            auth.Password = password;

            request = new CyraTra.ConcordInboundFax.GetInboundItemListRequest();
            // Only items not yet archived on the service are listed, dated from two days back to
            // one day ahead, with at most 50 per call. Example: a call at noon on the 10th covers
            // noon on the 8th to noon on the 11th. Items beyond the first 50 wait for a later
            // call.
            request.ArchivedItems = false;
            request.StartDate = DateTime.Now.AddDays(-2);
            request.EndDate = DateTime.Now.AddDays(1);
            request.MaxItems = 50;

            try
            {
                response = proxy.GetInboundItemList(auth, request);
                // A refused list request returns after logging every service message, and no item
                // is touched.
                if (!response.Success)
                {
                    foreach (CyraTra.ConcordInboundFax.WSError err in response.Messages)
                    {
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        strFaxAddMsg += "\r\n" + "Error retrieving fax document list from concord. Error Code: " + err.ErrorCode +
                            " \r\nError Description: " + err.ErrorDescription;
                        strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                    }
                    return strFaxAddMsg;
                }
                else if (response.InboundItemCount < 1)
                {
                    return strFaxAddMsg += "\r\nNo documents available for retrieval";
                }

                // Each id is handled alone. Split(',') turns it into a one-element array for the
                // by-id calls, and an error on one id is swallowed so that the others go on.
                foreach (string mid in response.InboundItemIDs)
                {
                    try
                    {
                        DataTable dt = DB.GetData("select * from Rx_FaxReceived where MessageID='" + SqlText(mid) + "'");
                        if (dt.Rows.Count > 0)
                        {
                            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                            strFaxAddMsg += "\r\n" + "MessageID - " + mid + "Already Exist.";
                            // An id already in the table was stored by an earlier pass, so it is
                            // removed from the service without being downloaded again.
                            this.RemoveInboundItemsByIDFromConCord(mid.Split(','));
                            strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                        }
                        else
                        {
                            this.GetInboundItemsByIDFromConCord(mid.Split(','));
                            // Removal runs only once the fax is stored, so one whose download or
                            // write failed stays on the service for the next pass.
                            if (DB.GetData("select * from Rx_FaxReceived where MessageID=@p0", mid).Rows.Count > 0)
                                this.RemoveInboundItemsByIDFromConCord(mid.Split(','));
                        }
                    }
                    catch { }
                }
                // InboundItemCount is the number of items the service listed, not the number that
                // were stored.
                return strFaxAddMsg += "\r\n" + "Number of faxes returned: " + response.InboundItemCount;
            }
            catch (Exception ex)
            {
                return strFaxAddMsg += "\r\n" + "Exception: " + ex.Message;
            }
        }
    }//To get available fax request from Concord Fax API

    /// <summary>
    /// Downloads the given inbound items, writes each file to the incoming folder under its message
    /// id and inserts one Rx_FaxReceived row per item. A refused request, any per-item failure or
    /// an empty result returns before anything is written. A write or insert error stops at that
    /// item and leaves earlier items stored. Returns the shared log with the item details appended.
    /// </summary>
    public string GetInboundItemsByIDFromConCord(string[] arrItem)
    {
        using (CyraTra.ConcordInboundFax.InboundWS proxy = new CyraTra.ConcordInboundFax.InboundWS())
        {
            CyraTra.ConcordInboundFax.Authentication auth = null;
            CyraTra.ConcordInboundFax.GetInboundItemsByIDRequest request = null;
            CyraTra.ConcordInboundFax.GetInboundItemsByIDResponse response = null;

            string FileLoc = GetFaxIncomingPath();
            if (FileLoc.Trim() == "")
            {
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                strFaxAddMsg += "\r\n" + "Invalid Path.";
                strFaxAddMsg += "\r\n-------------------------------------------------------------------------------------------------------------------------------------------";
                return strFaxAddMsg;
            }


            auth = new CyraTra.ConcordInboundFax.Authentication();
            string userId = GlobalVariables.ConcordUserID;
            string password = GlobalVariables.ConcordPassword;
            auth.UserId = userId;
            auth.Password = password;
            request = new CyraTra.ConcordInboundFax.GetInboundItemsByIDRequest();
            request.InboundItemIDs = arrItem;
            string sb = "";

            try
            {
                response = proxy.GetInboundItemsByID(auth, request);
                if (!response.Success)
                {
                    foreach (CyraTra.ConcordInboundFax.WSError err in response.Messages)
                    {
                        strFaxAddMsg += "\r\n" + "Error retrieving fax documents. Error Code: " + err.ErrorCode + "\r\nError Description: " + err.ErrorDescription;
                    }
                    return strFaxAddMsg;
                }
                else if (response.FailureCount > 0)
                {
                    foreach (string id in response.FailedItemIDs)
                    {
                        // Messages is read at the failed id's position in the request, so each
                        // error is matched to its item by index. The return after this loop means
                        // that none of the items retrieved in this call are written.
                        int failedIndex = Array.IndexOf(request.InboundItemIDs, id);
                        CyraTra.ConcordInboundFax.WSError err = response.Messages[failedIndex];

                        strFaxAddMsg += "\r\n" + "Failed to retrieve messageId: " + id + "\r\nCode: " + err.ErrorCode + "\r\nDescription: " + err.ErrorDescription;
                    }
                    return strFaxAddMsg;
                }
                else if (response.InboundItemCount < 1)
                {
                    strFaxAddMsg += "\r\nNo faxes returned";
                    return strFaxAddMsg;
                }

                foreach (CyraTra.ConcordInboundFax.InboundItem item in response.InboundItems)
                {
                    sb += "\r\n---------------------------";
                    sb += "\r\nMessageID: " + item.Document.MessageID;
                    sb += "\r\nFileName: " + item.Document.FileName;
                    sb += "\r\nCalledNumber: " + item.Document.CalledNumber;
                    sb += "\r\nCallerNumber: " + item.Document.CallerNumber;
                    sb += "\r\nContentType: " + item.Document.ContentType;
                    sb += "\r\nContentSubType: " + item.Document.ContentSubType;
                    sb += "\r\nDuration: " + item.Document.Duration;
                    sb += "\r\nNumPages: " + item.Document.NumPages;
                    sb += "\r\nReceivedTime: " + item.Document.ReceivedTime;
                    sb += "\r\nRemoteCSID: " + item.Document.RemoteCSID;
                    sb += "\r\nResolution: " + item.Document.Resolution;
                    sb += "\r\nSpeed: " + item.Document.Speed;
                    sb += "\r\nStatus: " + item.Document.Status;

                    try
                    {
                        string sfxName = "";
                        // A file name containing .pdf is saved as the message id plus .pdf. Any
                        // other file is saved with a .jpg extension, and the chosen name is what
                        // the row stores.
                        if (item.Document.FileName.ToLower().Contains(".pdf"))
                        {
                            sfxName = item.Document.MessageID + ".pdf";
                            System.IO.File.WriteAllBytes(FileLoc + @"\" + sfxName, item.Document.FileData);
                        }
                        else
                        {
                            sfxName = item.Document.MessageID + ".jpg";
                            System.IO.File.WriteAllBytes(FileLoc + @"\" + sfxName, item.Document.FileData);
                        }
                        // Columns are filled from the service's fields as follows: CallerId from
                        // CalledNumber, CSID from ContentType, SenderName from ContentSubType,
                        // SenderFaxNumber from CallerNumber, Subject from the original FileName,
                        // NoOfPages from NumPages and PageSize from Duration.
                        DB.GetData("insert into Rx_FaxReceived(MessageID,CallerId,CSID,SenderName,SenderFaxNumber, Subject,NoOfPages,PageSize,FileName,CreatedDate) values('" + SqlText(item.Document.MessageID) + "','" + SqlText(item.Document.CalledNumber) + "','" + SqlText(item.Document.ContentType) + "','" + SqlText(item.Document.ContentSubType) + "','" + SqlText(item.Document.CallerNumber) + "','" + SqlText(item.Document.FileName) + "','" + SqlText(item.Document.NumPages) + "','" + SqlText(item.Document.Duration) + "','" + SqlText(sfxName) + "',getdate())");
                    }
                    catch (Exception ex)
                    {
                        // The insert comes after the file write, so a write error leaves no row
                        // for that item and skips the later items. GetInboundItemListFromConCord
                        // then skips the removal because no row exists.
                        return strFaxAddMsg += "\r\n" + "Error while writing file: " + ex.Message;
                    }
                }
                // The per-item details gathered in sb are appended only after every item has been
                // stored.
                return strFaxAddMsg += "\r\n" + sb;
            }
            catch (Exception ex)
            {
                return strFaxAddMsg += "\r\n" + "Exception: " + ex.Message;
            }
        }
    }//To Get incoming arrived fax from Concord Fax API
    /// <summary>
    /// Asks the service to delete the given inbound items and logs the outcome for each id. A
    /// refused request logs the service errors and returns an empty string without the closing
    /// line; otherwise it returns the shared log. Callers in this class ignore the return value.
    /// </summary>
    public string RemoveInboundItemsByIDFromConCord(string[] arrItem)
    {
        using (CyraTra.ConcordInboundFax.InboundWS proxy = new CyraTra.ConcordInboundFax.InboundWS())
        {
            CyraTra.ConcordInboundFax.Authentication auth = null;
            CyraTra.ConcordInboundFax.RemoveInboundItemsByIDRequest request = null;
            CyraTra.ConcordInboundFax.RemoveInboundItemsByIDResponse response = null;

            auth = new CyraTra.ConcordInboundFax.Authentication();
            string userId = GlobalVariables.ConcordUserID;
            string password = GlobalVariables.ConcordPassword;
            auth.UserId = userId;
            auth.Password = password;
            request = new CyraTra.ConcordInboundFax.RemoveInboundItemsByIDRequest();

            request.InboundItemIDs = arrItem;

            try
            {
                response = proxy.RemoveInboundItemsByID(auth, request);
                if (!response.Success)
                {
                    foreach (CyraTra.ConcordInboundFax.WSError err in response.Messages)
                    {
                        strFaxAddMsg += "\r\n" + "Error deleting fax documents. Error Code: " + err.ErrorCode + " Error Description: " + err.ErrorDescription;
                    }
                    return "";
                }
                else
                {
                    if (response.FailureCount > 0)
                    {
                        // Failure is reported as total or partial by comparing the failure count
                        // with the number of ids requested. Example: 1 failure out of 1 requested
                        // id is reported as all failed.
                        if (response.FailureCount == request.InboundItemIDs.Length)
                        {
                            strFaxAddMsg += "\r\n" + "All FaxDocuments requested to be deleted failed";
                        }
                        else
                        {
                            strFaxAddMsg += "\r\n" + "One ore more FaxDocuments failed to be deleted";
                        }

                        List<string> failedIds = new List<string>();
                        failedIds.AddRange(response.FailedItemIDs);
                        // Successful ids are those that were requested but are absent from
                        // FailedItemIDs.
                        foreach (String info in request.InboundItemIDs)
                        {
                            if (!failedIds.Contains(info))
                            {
                                strFaxAddMsg += "\r\n" + "Successfully deleted FaxDocument with MessageId: " + info;
                            }
                        }

                        foreach (CyraTra.ConcordInboundFax.WSError err in response.Messages)
                        {
                            // Only messages with a non-zero error code are logged as failures.
                            if (err.ErrorCode != 0)
                            {
                                strFaxAddMsg += "\r\n" + "FaxDocument delete failed with Error Code: " + err.ErrorCode + "\r\nError Description: " + err.ErrorDescription;
                            }
                        }
                    }
                    else
                    {
                        strFaxAddMsg += "\r\n" + "Successfully deleted all FaxDocuments from server";

                        foreach (String info in request.InboundItemIDs)
                        {
                            strFaxAddMsg += "\r\n" + "Successfully deleted FaxDocument with MessageId: " + info;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strFaxAddMsg += "\r\n" + "Exception: " + ex.Message;
            }
            strFaxAddMsg += "\r\n" + "Finished deleting inbound items";
        }
        return strFaxAddMsg;
    }//To Remove incoming arrived fax from Concord Fax API
}
