// Stand-in for the Concord fax web services: FaxWS (outbound) and InboundWS (inbound), a small working
// replacement for a server that cannot be had here. Each sent job is a folder under
// <StandInRoot>/Concord/SentJobs holding its files; incoming faxes are the files put into
// <StandInRoot>/Concord/Inbox. Every call refuses an empty user id or password.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace CyraTra.ConcordOutboundFax
{
    public class WSError
    {
        public int ErrorCode;
        public string ErrorString;
    }

    public class FaxJobRecipient
    {
        public string RecipName;
        public string RecipFaxNumber;
        public string RecipCompany;
        public string RecipTitle;
        public string RecipSecureCSID;
    }

    public class FaxJobFile
    {
        public byte[] FileData;
        public int FileIndex;
        public int FileTypeId;
    }

    public class FaxJobId
    {
        public string JobId;
    }

    public class FaxStatus
    {
        public int FaxJobStatusId;
        public string StatusDescription;
    }

    public class FaxWS : IDisposable
    {
        static WSError Refuse(string userId, string password)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
                return new WSError { ErrorCode = 1, ErrorString = "Invalid user id or password." };
            return null;
        }

        static string JobFolder(string jobId)
        {
            return Path.Combine(ConfigurationManager.AppSettings["StandInRoot"], "Concord", "SentJobs", jobId);
        }

        static WSError UnknownJob(string jobId)
        {
            return new WSError { ErrorCode = 3, ErrorString = "Unknown fax job " + jobId + "." };
        }

        /// <summary>
        /// Keeps the files in a new job folder per recipient, each named by its index and type.
        /// </summary>
        public bool SendFax(string userId, string password, FaxJobRecipient[] recipients, FaxJobFile[] files, out FaxJobId[] jobIds, out long estimatedTimeToFreePort, out WSError error)
        {
            jobIds = null;
            estimatedTimeToFreePort = 0;
            error = Refuse(userId, password);
            if (error == null && files.Any(f => f.FileData == null || f.FileData.Length == 0))
                error = new WSError { ErrorCode = 2, ErrorString = "A fax file has no data." };
            if (error != null)
                return false;
            jobIds = new FaxJobId[recipients.Length];
            for (int i = 0; i < recipients.Length; i++)
            {
                jobIds[i] = new FaxJobId { JobId = Guid.NewGuid().ToString("N") };
                string dir = JobFolder(jobIds[i].JobId);
                Directory.CreateDirectory(dir);
                foreach (FaxJobFile file in files)
                    File.WriteAllBytes(Path.Combine(dir, file.FileIndex + "." + file.FileTypeId), file.FileData);
            }
            return true;
        }

        /// <summary>
        /// A kept job is sent (status 1); an unknown or cancelled one fails the call.
        /// </summary>
        public bool GetFaxStatus(string userId, string password, FaxJobId[] jobIds, out FaxStatus[] statuses, out WSError error)
        {
            statuses = null;
            error = Refuse(userId, password);
            FaxJobId unknown = jobIds.FirstOrDefault(j => !Directory.Exists(JobFolder(j.JobId)));
            if (error == null && unknown != null)
                error = UnknownJob(unknown.JobId);
            if (error != null)
                return false;
            statuses = jobIds.Select(j => new FaxStatus { FaxJobStatusId = 1, StatusDescription = "Sent" }).ToArray();
            return true;
        }

        public bool CancelFax(string userId, string password, string jobId, out WSError error)
        {
            error = Refuse(userId, password);
            if (error == null && !Directory.Exists(JobFolder(jobId)))
                error = UnknownJob(jobId);
            if (error != null)
                return false;
            Directory.Delete(JobFolder(jobId), true);
            return true;
        }

        public void Dispose() { }
    }
}

namespace CyraTra.ConcordInboundFax
{
    public class WSError
    {
        public int ErrorCode;
        public string ErrorDescription;
    }

    public class Authentication
    {
        public string UserId;
        public string Password;
    }

    public class GetInboundItemListRequest
    {
        public bool ArchivedItems;
        public DateTime StartDate;
        public DateTime EndDate;
        public int MaxItems;
    }

    public class GetInboundItemsByIDRequest
    {
        public string[] InboundItemIDs;
    }

    public class RemoveInboundItemsByIDRequest
    {
        public string[] InboundItemIDs;
    }

    public class Response
    {
        public bool Success;
        public WSError[] Messages;
    }

    public class GetInboundItemListResponse : Response
    {
        public int InboundItemCount;
        public string[] InboundItemIDs;
    }

    /// <summary>
    /// Messages hold one entry per requested id, in request order: error code 0 where it was found.
    /// </summary>
    public class ItemsByIDResponse : Response
    {
        public int FailureCount;
        public string[] FailedItemIDs;
    }

    public class GetInboundItemsByIDResponse : ItemsByIDResponse
    {
        public int InboundItemCount;
        public InboundItem[] InboundItems;
    }

    public class RemoveInboundItemsByIDResponse : ItemsByIDResponse { }

    public class InboundItem
    {
        public InboundDocument Document;
    }

    /// <summary>
    /// A received fax file. What a file cannot tell stays null.
    /// </summary>
    public class InboundDocument
    {
        public string MessageID;
        public string FileName;
        public byte[] FileData;
        public DateTime ReceivedTime;
        public string CalledNumber;
        public string CallerNumber;
        public string ContentType;
        public string ContentSubType;
        public string Duration;
        public string NumPages;
        public string RemoteCSID;
        public string Resolution;
        public string Speed;
        public string Status;
    }

    public class InboundWS : IDisposable
    {
        static FileInfo[] Inbox()
        {
            return Directory.CreateDirectory(Path.Combine(ConfigurationManager.AppSettings["StandInRoot"], "Concord", "Inbox")).GetFiles();
        }

        static bool Accept(Authentication auth, Response response)
        {
            response.Success = !string.IsNullOrEmpty(auth.UserId) && !string.IsNullOrEmpty(auth.Password);
            response.Messages = response.Success ? new WSError[0] : new WSError[] { new WSError { ErrorCode = 1, ErrorDescription = "Invalid user id or password." } };
            return response.Success;
        }

        /// <summary>
        /// Runs found on each requested file; an id with no file goes to FailedItemIDs.
        /// </summary>
        static void ForEachItem(string[] ids, ItemsByIDResponse response, Action<FileInfo> found)
        {
            FileInfo[] inbox = Inbox();
            List<string> failed = new List<string>();
            response.Messages = new WSError[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                FileInfo file = inbox.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == ids[i]);
                response.Messages[i] = new WSError();
                if (file == null)
                {
                    failed.Add(ids[i]);
                    response.Messages[i] = new WSError { ErrorCode = 3, ErrorDescription = "No inbound item " + ids[i] + "." };
                }
                else
                    found(file);
            }
            response.FailedItemIDs = failed.ToArray();
            response.FailureCount = failed.Count;
        }

        public GetInboundItemListResponse GetInboundItemList(Authentication auth, GetInboundItemListRequest request)
        {
            GetInboundItemListResponse response = new GetInboundItemListResponse();
            if (!Accept(auth, response))
                return response;
            response.InboundItemIDs = Inbox().Where(f => f.LastWriteTime >= request.StartDate && f.LastWriteTime <= request.EndDate)
                .OrderBy(f => f.LastWriteTime).Take(request.MaxItems).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToArray();
            response.InboundItemCount = response.InboundItemIDs.Length;
            return response;
        }

        public GetInboundItemsByIDResponse GetInboundItemsByID(Authentication auth, GetInboundItemsByIDRequest request)
        {
            GetInboundItemsByIDResponse response = new GetInboundItemsByIDResponse();
            if (!Accept(auth, response))
                return response;
            List<InboundItem> items = new List<InboundItem>();
            ForEachItem(request.InboundItemIDs, response, file => items.Add(new InboundItem
            {
                Document = new InboundDocument { MessageID = Path.GetFileNameWithoutExtension(file.Name), FileName = file.Name, FileData = File.ReadAllBytes(file.FullName), ReceivedTime = file.LastWriteTime }
            }));
            response.InboundItems = items.ToArray();
            response.InboundItemCount = items.Count;
            return response;
        }

        public RemoveInboundItemsByIDResponse RemoveInboundItemsByID(Authentication auth, RemoveInboundItemsByIDRequest request)
        {
            RemoveInboundItemsByIDResponse response = new RemoveInboundItemsByIDResponse();
            if (Accept(auth, response))
                ForEachItem(request.InboundItemIDs, response, file => file.Delete());
            return response;
        }

        public void Dispose() { }
    }
}
