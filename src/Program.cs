/*
 * Downloads one file from a URL to a local path and reports the outcome through the process exit
 * code. Main parses the /q, /s, /d and /t switches, creates the shared Log, then calls
 * DownloadLargeFile. DownloadLargeFile streams the response to disk in chunks while checking an
 * overall time limit. Main's catch blocks map each kind of failure to an exit code. For HTTPS
 * sources, certificateCallBack decides which server certificates are accepted. The static fields
 * _log, _timer and _buffCount are shared by Main and the download methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace DownloadFiles
{
    public class Program
    {
        /// <summary>
        /// Time limit in minutes, taken from /t; DownloadLargeFile replaces zero or negative values
        /// with 10.
        /// </summary>
        static int _timer = 0;
        static Log _log = null;
        /// <summary>
        /// Counts chunks read since the last progress message; it is never reset between downloads
        /// except by that message.
        /// </summary>
        static int _buffCount = 0;
        //EXIT CODE
        const int Succeed = 0;
        /// <summary>
        /// Each catch block in Main returns one of these codes, depending on the exception that was
        /// caught.
        /// </summary>
        const int FileDoesntExists = 1;
        const int SecureChannelFailure = 2;
        const int AccessDenied = 3;
        const int TimeOutException = 4;
        const int OtherException = 5;
        static string _msgFinished = "Download file process is completely finished";

        static void Main(string[] args)
        {
            string source = string.Empty;
            string destination = string.Empty;
            _log = new Log("DownloadFilesFromWeb.txt");

            if (args.Length != 0)
            {
                // Only the first argument is tested for /q. Any other first argument, including
                // /?, attaches a console so the output is visible.
                if (args[0] != "/q")
                {
                    _log.AttachToConsolApp();
                    _log.AppendLine("");
                    _log.AppendLine("-- DownloadFiles Normal mode --");
                }
                else
                {
                    _log.AppendLine("-- DownloadFiles Silent mode --");
                }
                // Because /? is not /q, the console has already been attached above, so the help
                // text appears on screen.
                if (args[0] == "/?")
                {
                    _log.AppendLine("");
                    _log.ShowHelp();
                    return;
                }
                //Read input argumengs
                foreach (var arg in args)
                {
                    // An argument is matched by its two-character prefix, and the rest of it,
                    // trimmed, becomes the value; for /t20 the value is 20. A repeated switch
                    // overwrites the earlier value, and unrecognised arguments are ignored.
                    if (arg.StartsWith("/s"))
                    {   //Source path file
                        source = arg.Remove(0, 2).Trim();
                    }
                    if (arg.StartsWith("/d"))
                    {   //Destination path file
                        destination = arg.Remove(0, 2).Trim();
                    }
                    if (arg.StartsWith("/t"))
                    {
                        // A value that is not a number makes TryParse store 0, which
                        // DownloadLargeFile later turns into the 10-minute default.
                        int.TryParse(arg.Remove(0, 2).Trim(), out _timer);
                    }
                }
            }
            else
            {   //No input argunements
                // With no arguments, help is shown and Main returns without setting ExitCode, so
                // the process ends with 0.
                _log.AttachToConsolApp();
                _log.AppendLine("");
                _log.ShowHelp();
                return;
            }
            _log.AppendLine("");
            _log.AppendLine($" Input Args: source = {source}; destination path = {destination}; time out = {_timer}");
            try
            {
                DownloadLargeFile(source, destination);
            }
            catch (WebException ex)
            {
                // OtherException is the fallback, and each status test below can overwrite it.
                // ProtocolError, which the server's HTTP error responses produce, is reported as
                // FileDoesntExists.
                System.Environment.ExitCode = OtherException;
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    System.Environment.ExitCode = TimeOutException;
                }
                if (ex.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    System.Environment.ExitCode = SecureChannelFailure;
                }
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    System.Environment.ExitCode = FileDoesntExists;
                }
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (FileNotFoundException ex)
            {
                _log.AppendLine("");
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                System.Environment.ExitCode = FileDoesntExists;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (System.Security.SecurityException ex)
            {
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                System.Environment.ExitCode = SecureChannelFailure;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Unlike the other handlers, this one also writes an error entry with the stack
                // trace to the Windows event log.
                EventLog.WriteEntry("Fabrikam PS360 DownloadFile", "Error : " + ex.Message + " in downloading URL:" + source + " file:" + destination + " " + ex.StackTrace, EventLogEntryType.Error, 1001);
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                System.Environment.ExitCode = AccessDenied;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (System.ApplicationException ex)
            {
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                // ApplicationException is the exception DownloadLargeFile throws when the time
                // limit is exceeded, so it maps to TimeOutException.
                System.Environment.ExitCode = TimeOutException;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (Exception ex)
            {
                _log.AppendLine($" DownloadLargeFile() EXCEPTION: {ex.Message} in downloading URL:{source} file:{destination}");
                System.Environment.ExitCode = OtherException;
                System.Environment.Exit(System.Environment.ExitCode);
            }
            // Reached only after a successful download, because every catch block above ends the
            // process itself.
            _log.FreeConsoleApp();
            System.Environment.ExitCode = Succeed;
            System.Environment.Exit(System.Environment.ExitCode);
        }

        /// <summary>
        /// Downloads in a single WebClient call. An empty url or filename returns without doing
        /// anything, and a failure is written to the Windows event log instead of being thrown.
        /// </summary>
        private static void DownloadFile(string url, string filename)
        {   //Download File from web;
            if (string.IsNullOrEmpty(url))
                return;
            if (string.IsNullOrEmpty(filename))
                return;
            WebClient wsClient = new System.Net.WebClient();
            try
            {
                if (wsClient != null)
                {
                    wsClient.DownloadFile(url, filename);
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("PS360 DownloadFile", "Error : " + e.Message + " in downloading URL:" + url + " file:" + filename + " " + e.StackTrace, EventLogEntryType.Error, 1001);
            }
        }
        /// <summary>
        /// Used as the certificate validation callback; returning true accepts the server's
        /// certificate and false rejects it.
        /// </summary>
        private static bool certificateCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            _log.AppendLine($"ValidateServerCertificate: Issued By {certificate.Issuer}");
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                _log.AppendLine("CertificateCallBack: The Certificate is a valid.  Return: true");
                return true;   // Good certificate.
            }
            _log.AppendLine(string.Format("Certificate error: {0}", sslPolicyErrors.ToString()));
            // Only the exact value RemoteCertificateChainErrors reaches this branch. If a name
            // mismatch or a missing certificate is flagged as well, the else branch rejects the
            // certificate.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)    //RemoteCertificateChainErrors only, host name matches
            {   //The certificate is self-signed

                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        _log.AppendLine(status.StatusInformation.Trim());
                        // UntrustedRoot is tolerated only when the subject equals the issuer,
                        // meaning the certificate signed itself. For example, a self-signed
                        // certificate whose chain status is UntrustedRoot is accepted, while
                        // UntrustedRoot followed by Revoked returns false at Revoked.
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            _log.AppendLine("CertificateCallBack: Self-signed certificates with an untrusted root. Continue process X509 Chain");
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                _log.AppendLine("CertificateCallBack: Self-signed certificates has other issues. Return: false");
                                return false;
                            }
                        }
                    }
                }
                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates, so return true.
                _log.AppendLine("CertificateCallBack: Self-signed certificates with an untrusted root. Return: true");
                return true;
            }
            else
            {   //Other error with certificate,for example if declinde or expired
                return false;
            }
        }
        /// <summary>
        /// Streams the response for sSourcePath into sTargetPath in chunks of up to 4096 bytes. It
        /// throws ApplicationException if the time limit in _timer is exceeded and logs progress
        /// along the way.
        /// </summary>
        private static void DownloadLargeFile(string sSourcePath, string sTargetPath)
        {
            _log.AppendLine(" DownloadLargeFile() is running ...");
            // The callback is set on ServicePointManager, so it stays in effect for the rest of
            // the process; the check is a substring match anywhere in the path.
            if (sSourcePath.Contains("https://"))
            {
                // SSL checks
                ServicePointManager.ServerCertificateValidationCallback
                     = new RemoteCertificateValidationCallback(certificateCallBack);
            }
            DateTime startTime = DateTime.UtcNow;
            // startTime is recorded before the request, so time spent waiting for the response
            // counts toward the limit. Request failures surface in Main as a WebException.
            WebResponse wRes = HttpWebRequest.Create(sSourcePath).GetResponse();
            if (_timer <= 0)
            {   //Set 10 min tineout for dowmload process
                _timer = 10;
            }
            using (System.IO.Stream input = wRes.GetResponseStream()) // (1)
            using (System.IO.Stream output = System.IO.File.Create(sTargetPath))  //(2)
            {
                byte[] buffer = new byte[4096];
                int read = input.Read(buffer, 0, 4096);


                while (read > 0)
                {
                    output.Write(buffer, 0, read); //(3)

                    // The limit is checked once per chunk, after that chunk is written, so a Read
                    // that blocks is not cut short. With /t20 the download throws at the first
                    // check made more than 20 minutes after startTime.
                    if ((DateTime.UtcNow - startTime).TotalMinutes > _timer)
                    {
                        throw new ApplicationException("Download timed out");
                    }
                    read = input.Read(buffer, 0, 4096);
                    _buffCount++;

                    // A progress message is logged every 10001 chunks. At up to 4096 bytes each,
                    // that is at most about 41 MB between messages, and the figure printed is the
                    // bytes written so far divided by 1024.
                    if (_buffCount > 10000)
                    {
                        _log.AppendLine($" DownloadLargeFile() Read (kB) {output.Length / 1024}");
                        _buffCount = 0;
                    }
                }
            }
            _log.AppendLine(_msgFinished);
        }
    }
}
