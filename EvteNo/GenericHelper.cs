/*
 * Collects facts about processes and files for the monitoring code. It finds the session a process
 * runs in and a free TCP port, and for an executable its MD5 hash, valid Authenticode signer names
 * and file version, which GetFileInfo gathers into one record. Each lookup catches its own
 * exceptions, logs the message at Error and the full exception at Debug, and returns null, -1 or
 * an empty list, so callers test results instead of catching. The methods share no state and can
 * be called in any order.
 */
using SOLRAZO.Platform.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace EvteNo
{
    public static class GenericHelper
    {
        /// <summary>
        /// GetProcessById throws when no process has this ID, which lands in the catch and yields
        /// null.
        /// </summary>
        public static int? GetProcessSessionID(int processID)
        {
            try
            {
                var proc = Process.GetProcessById(processID);
                return proc.SessionId;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Exception occured when accessing the Session ID for Process ID [{processID}] : [{ex.Message}]");
                Logger.Instance.Debug($"Exception occured when accessing the Session ID for Process ID [{processID}] : [{ex}]");
            }
            return null;
        }

        /// <summary>
        /// Only the first process with the name is used, so with instances in several sessions the
        /// result depends on enumeration order; an unknown name gives an empty array and so null.
        /// </summary>
        public static int? GetProcessSessionIDByName(string processName)
        {
            try
            {
                var proc = Process.GetProcessesByName(processName);
                if (proc != null && proc?.Length > 0)
                {
                    return proc[0].SessionId;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Exception occured when accessing the Session ID for Process name [{processName}] : [{ex.Message}]");
                Logger.Instance.Debug($"Exception occured when accessing the Session ID for Process name [{processName}] : [{ex}]");
            }
            return null;
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port, read back from LocalEndPoint; the
        /// socket is disposed before returning, so the port is only reported, not held. Failure to
        /// create or bind leaves -1.
        /// </summary>
        public static int AvailablePort()
        {
            var port = -1;
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    var ipe = new IPEndPoint(IPAddress.Any, 0);
                    socket.Bind(ipe);
                    ipe = (IPEndPoint)socket.LocalEndPoint;
                    port = ipe.Port;
                }
            }
            catch (Exception)
            { }

            return port;
        }

        /// <summary>
        /// Keeps the first element per key because HashSet.Add returns false for a key already
        /// seen; for keys a, b, a the first two elements come out. Keys are computed lazily during
        /// enumeration.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var knownKeys = new HashSet<TKey>();
            return source.Where(element => knownKeys.Add(keySelector(element)));
        }

        /// <summary>
        /// Hashes the file as a stream and formats it as uppercase hex without separators: bytes 0A
        /// FF become 0A-FF from BitConverter, then 0AFF, so an MD5 result is 32 characters. An
        /// unreadable file gives null.
        /// </summary>
        public static string GetChecksum(string filename)
        {
            try 
            { 
                using (var md5 = HashAlgorithm.Create("MD5"))
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while evaluating the checksum for file [{filename}], error code [{e.Message}]");
                Logger.Instance.Debug($"Error occured while evaluating the checksum for file [{filename}], error code [{e}]");
            }
            return null;
        }

        /// <summary>
        /// Runs Get-AuthenticodeSignature in an in-process PowerShell pipeline and, for each Valid
        /// signature, adds the signer certificate's CN value. Unsigned or invalid files give an
        /// empty list, never null; an exception ends the loop and returns what was already
        /// collected.
        /// </summary>
        public static List<string> GetSignedBy(string fileName)
        {
            List<string> signedByInfos = new List<string>();
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddCommand("Get-AuthenticodeSignature", true);
                    ps.AddParameter("FilePath", fileName);

                    foreach (var sig in ps.Invoke())
                    {
                        if (sig != null)
                        {
                            // A BaseObject that is not a Signature makes this cast throw, ending
                            // processing through the outer catch.
                            Signature authSignature = (Signature)sig.BaseObject;
                            if (authSignature != null && authSignature.Status == SignatureStatus.Valid)
                            {
                                X509Certificate2 cert = authSignature.SignerCertificate;
                                if (cert != null)
                                {

                                    var signedString = cert.Subject;
                                    if (!string.IsNullOrWhiteSpace(signedString))
                                    {
                                        // Splitting at the OU, or failing that the O, attribute
                                        // isolates the CN piece: CN=Example Signer, OU=Build,
                                        // O=Example Org gives CN=Example Signer and Build,
                                        // O=Example Org. Find returns null if no piece starts with
                                        // CN=.
                                        var signedBy = signedString.Split(new string[] { ", OU=" }, StringSplitOptions.None).ToList();
                                        string hySignedBy = string.Empty;
                                        if (signedBy.Count > 1)
                                        {
                                            hySignedBy = signedBy.Find(x => x.StartsWith("CN="));
                                        }
                                        else
                                        {
                                            signedBy = signedString.Split(new string[] { ", O=" }, StringSplitOptions.None).ToList();
                                            if (signedBy.Count > 1)
                                            {
                                                hySignedBy = signedBy.Find(x => x.StartsWith("CN="));
                                            }
                                        }

                                        if(string.IsNullOrWhiteSpace(hySignedBy))
                                        {
                                            // Last resort splits at every comma; a subject with no
                                            // piece starting with CN= is skipped, not added.
                                            signedBy = signedString.Split(new string[] { "," }, StringSplitOptions.None).ToList();
                                            hySignedBy = signedBy.Find(x => x.StartsWith("CN="));

                                            if (string.IsNullOrWhiteSpace(hySignedBy))
                                            {
                                                continue;
                                            }
                                        }

                                        // Remove(0, 3) drops the CN= prefix, leaving e.g. Example
                                        // Signer.
                                        signedByInfos.Add(hySignedBy.Remove(0, 3));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while extracting the signed by info for file [{fileName}], error [{e.Message}]");
                Logger.Instance.Debug($"Error occured while extracting the signed by info for file [{fileName}], error [{e}]");
            }
            return signedByInfos;
        }

        /// <summary>
        /// FileVersion can be null for a file without a version resource; a missing file throws
        /// inside GetVersionInfo and yields null.
        /// </summary>
        public static string GetVersion(string fileName)
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(fileName);
                if (version != null)
                {
                    return version.FileVersion;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while extracting the version info for file [{fileName}], error [{e.Message}]");
                Logger.Instance.Debug($"Error occured while extracting the version info for file [{fileName}], error [{e}]");
            }
            return null;
        }

        /// <summary>
        /// Null only signals a caught exception; for a path that doesn't exist the framework
        /// returns a fixed default time rather than throwing.
        /// </summary>
        public static DateTime? GetCreationDate(string fileName)
        {
            try
            {
                return File.GetCreationTime(fileName);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while extracting the creation date info for file [{fileName}], error [{e.Message}]");
                Logger.Instance.Debug($"Error occured while extracting the creation date info for file [{fileName}], error [{e}]");
            }
            return null;
        }

        public static DateTime? GetLastModifiedDate(string fileName)
        {
            try
            {
                return File.GetLastWriteTime(fileName);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error occured while extracting the creation date info for file [{fileName}], error [{e.Message}]");
                Logger.Instance.Debug($"Error occured while extracting the creation date info for file [{fileName}], error [{e}]");
            }
            return null;
        }

        /// <summary>
        /// Builds the record IsProcessInfoMatched checks against configured criteria; inside
        /// namespace EvteNo this FileInfo is the local class, not System.IO.FileInfo. Fields are
        /// filled independently, so a hash failure still leaves signer and version data.
        /// </summary>
        public static FileInfo GetFileInfo(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Logger.Instance.Error($"File path parameter is null [{fileName}]");
                return null;
            }

            return new FileInfo()
            {
                Path = fileName,
                Md5Sum = GetChecksum(fileName),
                SignedByInfos = GetSignedBy(fileName),
                Version = GetVersion(fileName)
            };
        }
    }
}
