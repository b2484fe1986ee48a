using System;
using System.Configuration;
using System.Threading;

/// <summary>
/// The start: reports the fax connection, then runs a pass (send, follow, receive) every
/// PassSeconds until stopped.
/// </summary>
static class Program
{
    static void Main()
    {
        Console.WriteLine(new ProcessFaxQue().ConnectWithFaxMachine());
        while (true)
        {
            Console.WriteLine(Pass(new ProcessFaxQue()));
            Thread.Sleep(Convert.ToInt32(ConfigurationManager.AppSettings["PassSeconds"]) * 1000);
        }
    }

    /// <summary>
    /// Runs one pass on a new instance. Each method returns the instance's whole log, so a text is
    /// kept only when the next one does not already carry it.
    /// </summary>
    internal static string Pass(ProcessFaxQue objFax)
    {
        string[] texts = { objFax.SendFaxFromQ(), objFax.GetFaxStatusFromQ(), objFax.GetIncomingFax(Convert.ToInt32(ConfigurationManager.AppSettings["IncomingFaxTotal"]), Convert.ToBoolean(ConfigurationManager.AppSettings["IncomingFaxDelete"])) };
        string pass = "";
        for (int i = 0; i < texts.Length; i++)
            if (i == texts.Length - 1 || !texts[i + 1].StartsWith(texts[i]))
                pass += texts[i];
        return pass;
    }
}
