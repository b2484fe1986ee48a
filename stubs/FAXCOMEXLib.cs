// Stand-in for the Windows Fax Service's COM API (FAXCOMEXLib) and the fax modem behind it. The fax
// server keeps its outgoing queue, sent archive and incoming archive as folders under
// <StandInRoot>/WindowsFax: a job is a folder holding job.txt and its documents, and the fax line sends
// each queued job whose schedule time has come when a client connects. Incoming faxes are the TIFF
// files put into IncomingArchive.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace FAXCOMEXLib
{
    public enum FAX_PRIORITY_TYPE_ENUM { fptHIGH }
    public enum FAX_RECEIPT_TYPE_ENUM { frtNONE }
    public enum FAX_SCHEDULE_TYPE_ENUM { fstNOW, fstSPECIFIC_TIME }

    public class FaxServer
    {
        public string ServerName { get; private set; }
        public FaxFolders Folders = new FaxFolders();

        /// <summary>
        /// Connecting runs the fax line: each queued job whose schedule time has come is sent and
        /// moves to the sent archive, stamped with its transmission end.
        /// </summary>
        public void Connect(string bstrServerName)
        {
            ServerName = bstrServerName;
            foreach (string dir in Directory.GetDirectories(FaxFolders.Root("OutgoingQueue")))
            {
                string jobFile = Path.Combine(dir, "job.txt");
                if (DateTime.Parse(File.ReadAllLines(jobFile)[5]) <= DateTime.Now)
                {
                    File.AppendAllLines(jobFile, new string[] { DateTime.Now.ToString("o") });
                    Directory.Move(dir, Path.Combine(FaxFolders.Root("OutgoingArchive"), Path.GetFileName(dir)));
                }
            }
        }

        /// <summary>
        /// Ends the connection. A server that is not connected refuses it.
        /// </summary>
        public void Disconnect()
        {
            if (ServerName == null)
                throw new InvalidOperationException("The fax server is not connected.");
            ServerName = null;
        }
    }

    public class FaxServerClass : FaxServer { }

    public class FaxRecipient
    {
        public string FaxNumber;
        public string Name;
    }

    public class FaxRecipients : List<FaxRecipient>
    {
        public FaxRecipient Add(string bstrFaxNumber, string bstrRecipientName)
        {
            FaxRecipient recipient = new FaxRecipient { FaxNumber = bstrFaxNumber, Name = bstrRecipientName };
            Add(recipient);
            return recipient;
        }
    }

    public class FaxDocument
    {
        public string Body;
        public string[] Bodies;
        public string DocumentName;
        public FAX_PRIORITY_TYPE_ENUM Priority;
        public FaxRecipients Recipients = new FaxRecipients();
        public FAX_RECEIPT_TYPE_ENUM ReceiptType;
        public FAX_SCHEDULE_TYPE_ENUM ScheduleType;
        public DateTime ScheduleTime;
        public string Subject;
        public string Note;

        /// <summary>
        /// Queues Body for each recipient and returns the job ids.
        /// </summary>
        public object Submit(string bstrFaxServerName)
        {
            return Queue(new string[] { Body });
        }

        /// <summary>
        /// Queues the Bodies as one multi-document fax for each recipient; the job ids come back
        /// through the argument.
        /// </summary>
        public void Submit2(string bstrFaxServerName, ref object pvFaxOutgoingJobIDs)
        {
            pvFaxOutgoingJobIDs = Queue(Bodies);
        }

        object[] Queue(string[] bodies)
        {
            foreach (string body in bodies)
                if (!File.Exists(body))
                    throw new FileNotFoundException("The system cannot find the file specified.", body);
            DateTime submitted = DateTime.Now;
            DateTime scheduled = ScheduleType == FAX_SCHEDULE_TYPE_ENUM.fstNOW ? submitted : ScheduleTime;
            List<object> ids = new List<object>();
            foreach (FaxRecipient recipient in Recipients)
            {
                string id = Guid.NewGuid().ToString("N");
                string dir = Path.Combine(FaxFolders.Root("OutgoingQueue"), id);
                Directory.CreateDirectory(dir);
                for (int i = 0; i < bodies.Length; i++)
                    File.Copy(bodies[i], Path.Combine(dir, (i + 1) + Path.GetExtension(bodies[i])));
                // job.txt: recipient name, fax number, subject, note, submission time and schedule
                // time; the fax line adds the transmission end.
                File.WriteAllLines(Path.Combine(dir, "job.txt"), new string[] { recipient.Name, recipient.FaxNumber, Subject, Note, submitted.ToString("o"), scheduled.ToString("o") });
                ids.Add(id);
            }
            return ids.ToArray();
        }
    }

    public class FaxDocumentClass : FaxDocument { }

    public class FaxFolders
    {
        public FaxOutgoingQueue OutgoingQueue = new FaxOutgoingQueue();
        public FaxOutgoingArchive OutgoingArchive = new FaxOutgoingArchive();
        public FaxIncomingArchive IncomingArchive = new FaxIncomingArchive();

        internal static string Root(string folder)
        {
            string dir = Path.Combine(ConfigurationManager.AppSettings["StandInRoot"], "WindowsFax", folder);
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Job(string folder, string id)
        {
            string dir = Path.Combine(Root(folder), id);
            if (!Directory.Exists(dir))
                throw new ArgumentException("The job " + id + " is not in the " + folder + ".");
            return dir;
        }
    }

    public class FaxOutgoingQueue
    {
        /// <summary>
        /// Jobs are read from their folders on every call, so nothing is cached to refresh.
        /// </summary>
        public void Refresh() { }

        public FaxOutgoingJob GetJob(string bstrJobId)
        {
            return new FaxOutgoingJob(FaxFolders.Job("OutgoingQueue", bstrJobId));
        }
    }

    public class FaxOutgoingJob
    {
        readonly string dir;

        internal FaxOutgoingJob(string dir) { this.dir = dir; }

        public void Cancel()
        {
            Directory.Delete(dir, true);
        }
    }

    public class FaxOutgoingArchive
    {
        public FaxOutgoingMessage GetMessage(string bstrMessageId)
        {
            return new FaxOutgoingMessage(FaxFolders.Job("OutgoingArchive", bstrMessageId));
        }
    }

    public class FaxOutgoingMessage
    {
        readonly string dir;
        public FaxRecipient Recipient;
        public DateTime SubmissionTime;
        public DateTime TransmissionEnd;

        internal FaxOutgoingMessage(string dir)
        {
            this.dir = dir;
            Refresh();
        }

        public void Refresh()
        {
            string[] job = File.ReadAllLines(Path.Combine(dir, "job.txt"));
            Recipient = new FaxRecipient { Name = job[0], FaxNumber = job[1] };
            SubmissionTime = DateTime.Parse(job[4]);
            TransmissionEnd = DateTime.Parse(job[6]);
        }

        public void Delete()
        {
            Directory.Delete(dir, true);
        }
    }

    public class FaxIncomingArchive
    {
        /// <summary>
        /// The received faxes, oldest first. The prefetch size only tunes the real server's cache.
        /// </summary>
        public FaxIncomingMessageIterator GetMessages(int lPrefetchSize)
        {
            return new FaxIncomingMessageIterator(new DirectoryInfo(FaxFolders.Root("IncomingArchive")).GetFiles("*.tif*").OrderBy(f => f.LastWriteTime).ToArray());
        }
    }

    public class FaxIncomingMessageIterator
    {
        readonly FileInfo[] files;
        int index;

        internal FaxIncomingMessageIterator(FileInfo[] files) { this.files = files; }

        public bool AtEOF { get { return index >= files.Length; } }
        public FaxIncomingMessage Message { get { return new FaxIncomingMessage(files[index]); } }

        public void MoveNext()
        {
            index++;
        }
    }

    /// <summary>
    /// A received fax file. What a file cannot tell (caller, CSID, sender, subject) stays null.
    /// </summary>
    public class FaxIncomingMessage
    {
        readonly FileInfo file;
        public string Id;
        public string CallerId;
        public string CSID;
        public string SenderName;
        public string SenderFaxNumber;
        public string Subject;
        public int Pages;
        public int Size;

        internal FaxIncomingMessage(FileInfo file)
        {
            this.file = file;
            Id = Path.GetFileNameWithoutExtension(file.Name);
            Size = (int)file.Length;
            using (Image tiff = Image.FromFile(file.FullName))
                Pages = tiff.GetFrameCount(FrameDimension.Page);
        }

        public void CopyTiff(string bstrTiffPath)
        {
            file.CopyTo(bstrTiffPath);
        }

        public void Delete()
        {
            file.Delete();
        }
    }
}
