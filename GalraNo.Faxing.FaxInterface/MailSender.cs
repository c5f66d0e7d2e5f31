namespace
		GalraNo.Faxing.FaxInterface
{
#region Imports
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
#endregion
#region Summary
/// <summary>
/// MailSender provides functionality to connect to an SMTP server, and send email.
/// </summary>
#endregion
public class MailSender
{
    #region NotifyFaxStatus
    #region Summary
    /// <summary>
    /// Sends an email notification about the status of a fax.
    /// </summary>
    /// <param name="fax">The fax job.</param>
    #endregion
    public static void NotifyFaxStatus(FaxJob fax)
    {
        // Notification is skipped entirely when no administrator address is configured; a null
        // address is not the empty string and passes this check.
        if (ServerParams.AdminEmail != string.Empty)
        {
            Logger.Internal(System.Reflection.MethodBase.GetCurrentMethod(),
                "Send email notification about fax status -- {0}", fax.JobStatsInfo);
            // The subject says SUCCESSFUL only for the delivered status; every other status,
            // including scheduled or submitted, reads as FAILED.
            string subject = string.Format("{0} FAX: from \"{1}\" to \"{2}\"",
                fax.StatusCode == FaxStatus.delivered ? "SUCCESSFUL" : "FAILED",
                fax.FMIFileInfo.FromName,
                fax.FMIFileInfo.ToName);
            StringWriter body = new StringWriter();
            // Body lines end in a bare line feed here; SendText ends every line of the message in
            // CR LF.
            body.NewLine = "\n";
            body.WriteLine("\nThe following fax --");
            body.WriteLine("From:       {0}", fax.FMIFileInfo.FromName);
            body.WriteLine("To Person:  {0}", fax.FMIFileInfo.ToName);
            body.WriteLine("To Company: {0}", fax.FMIFileInfo.ToCompany);
            body.WriteLine("To Fax #:   {0}", fax.FMIFileInfo.ToFaxNumber);
            body.WriteLine("GalraNo FaxID: {0}", fax.FMIFileInfo.NgFaxId);
            body.WriteLine("Server RefID:  {0}", fax.ServerRefId);
            // Invariant formatting keeps the day name and date order fixed, for example "Mon
            // 03-04-2024 14:05:09", whatever the server culture.
            body.WriteLine("Scheduled At:  {0}",
                fax.ScheduleTime.ToString("ddd MM-dd-yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            if (fax.StatusCode == FaxStatus.delivered)
            {
                body.WriteLine("Delivered At:  {0}",
                    fax.DeliverTime.ToString("ddd MM-dd-yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
                body.WriteLine("\n\nWAS DELIVERED SUCCESSFULLY.");
            }
            else
            {
                body.WriteLine("Failure Reason:  {0}", fax.StatusDescription);
                body.WriteLine("\n\nWAS NOT DELIVERED.");
            }
            // With SimMail set, everything except the actual send still runs, so the debug entry
            // below reports the email as sent even though nothing left the server.
            if (AppSettingsWrappers.Key("SimMail") == false)
            {
                SendText(ServerParams.AdminEmail, subject, body.ToString());
            }
            NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(), "Email sent");

            body.Close();
            body = null;
            subject = null;
        }
    }
    #endregion

    #region SendText
    #region Summary
    /// <summary>
    /// Sends a plain text email message.
    /// </summary>
    /// <param name="emailAddr">The sender and recipient address.</param>
    /// <param name="subject">The subject.</param>
    /// <param name="body">The message body.</param>
    #endregion
    public static void SendText(string emailAddr, string subject, string body)
    {
        // The single address is used as both sender and recipient.
        SendText(emailAddr, emailAddr, subject, body);
    }
    /// <summary>
    /// Any failure, including a refused connection or a rejected command, is logged and swallowed;
    /// callers are never told that the mail was not sent.
    /// </summary>
    public static void SendText(string fromAddr, string toAddr, string subject, string body)
    {
        TcpClient smtpClient = null;
        NetworkStream smtpIn = null;
        StringWriter message = null;
        StreamReader stdIn = null;
        StreamWriter stdOut = null;

        NgDiags.EnterScope(System.Reflection.MethodBase.GetCurrentMethod());
        try
        {
            smtpClient = new TcpClient(ServerParams.SmtpServer, ServerParams.SmtpPort);
            NgDiags.Debug(System.Reflection.MethodBase.GetCurrentMethod(),
                          "smtpClient created: Server {0}, port {1}",
                          ServerParams.SmtpServer, ServerParams.SmtpPort);
            smtpIn = smtpClient.GetStream();

            message = new StringWriter();
            message.NewLine = "\r\n";

            message.WriteLine("Subject: " + subject);
            message.WriteLine("To: " + toAddr);
            message.WriteLine("From: " + fromAddr);
            // An RFC 5322 date with English names and two-digit time fields; the "zzz" offset,
            // such as "+05:30", loses its colon and becomes "+0530".
            string date = DateTime.Now.ToString("ddd, d MMM yyyy HH:mm:ss zzz", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            message.WriteLine("Date: " + date.Remove(date.Length - 3, 1));
            message.WriteLine("Content-Type: text/plain");
            message.WriteLine("X-Mailer: GalraNo FaxManager(http://www.faxvendor.example/)");
            message.WriteLine();
            message.WriteLine(body.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            // The whole message is built in memory before the connection handshake, so a failed
            // handshake leaves nothing half written to the server.
            message.Flush();

            stdIn = new StreamReader(smtpIn);
            stdOut = new StreamWriter(smtpIn);
            stdOut.NewLine = "\r\n";

            // The server greets first; reading its 220 banner before sending HELO keeps each
            // command paired with its own reply.
            int ret = GetResponse(stdIn);
            if (ret != 220)
            {
                throw new Exception("no smtp server available or ready");
            }
            ret = SendLine("HELO " + Dns.GetHostName(), stdOut, stdIn);
            if (ret != 250)
            {
                throw new Exception("smtp helo fails. code=" + ret);
            }

            char[] splitter = { ';' };
            // Several addresses can be given, separated by semicolons. Only the first sender
            // address is used, and if there is none the MAIL FROM step is skipped.
            string[] fromAddrs = fromAddr.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            string[] toAddrs = toAddr.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            if (fromAddrs.GetLength(0) > 0)
            {
                ret = SendLine("MAIL FROM:" + fromAddrs[0].Trim(), stdOut, stdIn);
                if (ret != 250)
                {
                    throw new Exception("bad from email. code=" + ret);
                }
            }
            foreach (string to in toAddrs)
            {
                ret = SendLine("RCPT TO:" + to.Trim(), stdOut, stdIn);
                // A 251 reply means the server will forward the mail, so it counts as an accepted
                // recipient.
                if (ret != 250 && ret != 251)
                {
                    throw new Exception("bad to email. code=" + ret);
                }
            }
            ret = SendLine("DATA", stdOut, stdIn);
            if (ret != 354)
            {
                throw new Exception("data command not accepted. code= " + ret);
            }
            // A line that starts with a dot gets a second dot, so that a line holding a single dot
            // does not end the DATA section early; the server takes the extra dot off.
            stdOut.WriteLine(message.ToString().Replace("\r\n.", "\r\n.."));
            stdOut.Flush();
            // A line holding only "." ends the DATA section; its 250 reply means the server
            // accepted the mail.
            ret = SendLine(".", stdOut, stdIn);
            if (ret != 250)
            {
                throw new Exception("email not accepted. code= " + ret);
            }
            ret = SendLine("QUIT", stdOut, stdIn);
        }
        catch (Exception e)
        {
            Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(),
                "Sending email failed: {0}", e.Message);
        }
        finally
        {
            // Readers and writers are closed before the socket so that the socket is released
            // last.
            if (message != null) message.Close();
            if (stdIn != null) stdIn.Close();
            if (stdOut != null) stdOut.Close();
            if (smtpIn != null) smtpIn.Close();
            if (smtpClient != null) smtpClient.Close();
            NgDiags.LeaveScope(System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    #endregion

    #region SendLine
    #region Summary
    /// <summary>
    /// Sends a line to the email server and returns its response code.
    /// </summary>
    /// <param name="line">The line to send.</param>
    /// <param name="stdOut">The writer to the server.</param>
    /// <param name="stdIn">The reader from the server.</param>
    #endregion
    private static int SendLine(string line, StreamWriter stdOut, StreamReader stdIn)
    {
        stdOut.WriteLine(line);
        stdOut.Flush();
        return GetResponse(stdIn);
    }
    #endregion

    #region GetResponse
    #region Summary
    /// <summary>
    /// Gets the email server response code.
    /// </summary>
    /// <param name="stdIn">The reader from the server.</param>
    #endregion
    private static int GetResponse(StreamReader stdIn)
    {
        // Reads the reply lines until no more data is buffered, so a multi-line reply is returned
        // as one code. A reply split across network packets can leave lines unread, and those
        // lines are then taken as the reply to the next command.
        string line = "";
        do
        {
            line += stdIn.ReadLine() + "\r\n";
        }
        while (stdIn.Peek() != -1);

        // The code is taken from the first three characters; for "250-OK" the result is 250. A
        // non-numeric start makes Convert throw.
        if (line.Length >= 3)
            return Convert.ToInt32(line.Substring(0,3));

        Logger.Error(System.Reflection.MethodBase.GetCurrentMethod(),
                    "SMTP server response = {0}", line);
        // A reply with fewer than three characters gives 0, which every caller treats as failure.
        return 0;
    }
    #endregion

    #region SimMail
    #region Summary
    /// <summary>
    /// No email is sent.
    /// </summary>
    #endregion
    private static void SimMail()
    {
    }
    #endregion
}
}
