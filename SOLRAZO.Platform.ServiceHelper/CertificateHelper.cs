/*
 * Installs an HTTPS server certificate for a port, binds it with netsh, opens a firewall rule, and
 * removes all three again on uninstall. The install path runs in a fixed order: check that the
 * entry executable carries the expected Authenticode signer, extract every embedded resource to a
 * "Certificate" folder, run the extracted batch file, and read thumbprints from the PFX files into
 * the registry. It then passes the server thumbprint to BindCertToPort, optionally adds the
 * firewall rule, and deletes the extracted folder in every outcome. Command lines are built from
 * caller strings, so each public method checks port and quoted values before handing them to
 * CommandExecutionHelper. Results travel back as WinResponseBase, where 0 means success and -1 is
 * the starting failure code.
 */
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.RegistryHelper;
using SOLRAZO.Platform.RegistryHelper.Models;
using SOLRAZO.Platform.ServiceHelper.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace SOLRAZO.Platform.ServiceHelper
{
    /// <summary>
    /// CertificateHelper Class
    /// </summary>
    internal class CertificateHelper
    {
        #region Private Methods

        /// <summary>
        /// To validate the Exectable Assembly to be signed with WELNETOR Cerfication Only 
        /// </summary>
        /// <returns></returns>
        private static bool IsWelnetorSigned()
        {
            // Stays false on every path; a match returns true directly from inside the loop, so no
            // match, an empty result set or a logged exception all yield false.
            bool isValidSignature = false;

            try
            {
                //Getting the Installer Exe Path
                var Location = System.Reflection.Assembly.GetEntryAssembly().Location;

                // Asks the Get-AuthenticodeSignature cmdlet for the signature of the entry
                // assembly's file, the process's start-up executable, not of this library.
                using (var powerShell = PowerShell.Create())
                {
                    //Executing powershell commands to fetch the certificate of Exe Assembly
                    powerShell.AddCommand("Get-AuthenticodeSignature", true);

                    powerShell.AddParameter("FilePath", Location);

                    // execute the script
                    var results = powerShell.Invoke();

                    //Retrieving the result
                    foreach (var result in results)
                    {
                        // If a result's base object is not a Signature, the cast throws, and the
                        // catch below turns that into false.
                        if (result != null)
                        {
                            //Converting the result to Signatures
                            var signatures = (Signature)result.BaseObject;

                            if (Equals(signatures, null) == false)
                            {
                                //Retrieving the Certification of Assembly
                                var signer = signatures.SignerCertificate;

                                if (Equals(signer, null) == false)
                                {
                                    //Getting the Subject of the Exe Certificate
                                    var crtInfo = signer.Subject;

                                    // Splits the subject on commas, takes the first part that
                                    // begins with "CN=", drops those three characters and compares
                                    // the rest case-insensitively with the fixed organisation
                                    // name. For "CN=Name, O=Org" the part "CN=Name" becomes
                                    // "Name".
                                    if (string.IsNullOrWhiteSpace(crtInfo) == false)
                                    {
                                        //Comparing the Subject to find the singer organisation name
                                        bool isValidCompany = crtInfo.Split(',').ToList().Find(x => x.StartsWith("CN=")) is String subject &&
                                                              string.IsNullOrWhiteSpace(subject) == false &&
                                                              string.Equals(subject.Remove(0, 3), "WELNETOR SYSTEMS PRIVATE LIMITED", StringComparison.OrdinalIgnoreCase);


                                        // The first matching result ends the check; later results
                                        // are not examined.
                                        if (isValidCompany) return true;
                                    }

                                }
                            }
                        }
                    }

                } //end using
            } //end try
            catch (Exception ex)
            {
                // Only the message is logged; the caller sees just a false result.
                Logger.Instance.Error("Error occured while checking valid certificate type " + ex.Message);
            }

            return isValidSignature;
        }

        /// <summary>
        /// Checks that the port is a plain port number
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private static bool IsValidPort(string port)
        {
            // Accepts one to five digits and nothing else, so "8443" passes while "", "84 43" or
            // "-1" fail; the numeric value is not compared with a port range.
            return port != null && Regex.IsMatch(port, @"^\d{1,5}$");
        }

        /// <summary>
        /// Checks that the value can be passed inside double quotes on the command line
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsSafeQuotedValue(string value)
        {
            // Rejects double quote, percent, CR and LF, the characters that could end the quoted
            // netsh argument, trigger cmd.exe %VAR% expansion or start a new command line.
            return value != null && value.IndexOfAny(new[] { '"', '%', '\r', '\n' }) < 0;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Method to install the certificate, bind it to the port and add the firewall rule
        /// </summary>
        /// <param name="portNumber"></param>
        /// <param name="productId"></param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        /// <param name="registryBase"></param>
        /// <param name="IsSkipFirewallUpdates"></param>
        /// <returns></returns>
        public static WinResponseBase InstallCertificateBindPortAddFirewallRule(
                                            string portNumber,
                                            string productId,
                                            string ruleName,
                                            string description,
                                            string registryBase,
                                            bool IsSkipFirewallUpdates)
        {
            // The code stays -1 unless the bind step later sets it, so every early return and
            // every failed stage reports failure.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "InstallCertificateBindPortAddFirewallRule(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            //Validating the Certificate Type : WELNETOR SIGNED CERFITICATE ONLY
            if (IsWelnetorSigned() == false)
            {
                response.ResponseMessage = "Not a valid request to install the certificate, executable is not signed with Welnetor certificate.";
                return response;
            }

            // Only emptiness is checked here; the port format is enforced later by BindCertToPort
            // and AddFirewallRule.
            if (String.IsNullOrWhiteSpace(portNumber))
            {
                response.ResponseMessage = "InstallCertificateBindPortAddFirewallRule(): 'Port Number' cannot be empty";
                return response;
            }

            if (String.IsNullOrWhiteSpace(ruleName))
            {
                response.ResponseMessage = "InstallCertificateBindPortAddFirewallRule(): 'Rule Name' cannot be empty";
                return response;
            }

            if (String.IsNullOrWhiteSpace(description))
            {
                response.ResponseMessage = "InstallCertificateBindPortAddFirewallRule(): 'Rule Description' cannot be empty";
                return response;
            }

            // Cleared so that each stage's message can be appended in order, for example
            // "CopyThirdPartyInstallers Done. Certificate installation completed. BindCertToPort
            // done, ...".
            response.ResponseMessage = "";

            try
            {
                //Copying the embedded certificate files
                DeleteThirdPartInstallers();
                // A leftover folder is removed first so the extracted files come only from the
                // current assembly's resources.
                var copyThirdPartyInstallersRes = CopyThirdPartyInstallers();
                response.ResponseMessage += copyThirdPartyInstallersRes.ResponseMessage;

                // A failed extraction skips every later stage and leaves the response code at -1.
                if (copyThirdPartyInstallersRes.ResponseCode == 0)
                {
                    //Certificate Installation
                    var certRes = InstallCertificate(portNumber, registryBase);
                    response.ResponseMessage += certRes.ResponseMessage;

                    // Removes the extracted PFX files and batch file once they have been used,
                    // before binding starts; the finally block deletes again in case an exception
                    // skips this line.
                    DeleteThirdPartInstallers();

                    // A failed install, for instance when a PFX cannot be opened, stops here with
                    // code -1 and no binding or firewall change.
                    if (certRes.ResponseCode == 0)
                    {
                        //Bind Cert Port
                        var bindCertToPortRes = BindCertToPort(portNumber, certRes.ServerHash, productId);
                        response.ResponseMessage += bindCertToPortRes.ResponseMessage;

                        // The firewall result only adds to the message; the overall code below is
                        // taken from the binding alone, so a failed rule still reports success.
                        if (!IsSkipFirewallUpdates)
                        {
                            //Add Firewall Rule
                            var addFirewallRuleRes = AddFirewallRule(portNumber, ruleName, description, true);
                            response.ResponseMessage += addFirewallRuleRes.ResponseMessage;
                        }

                        //Everything goes well once the certificate is bound to the port
                        response.ResponseCode = bindCertToPortRes.ResponseCode;

                        // Strips tabs and line breaks so the combined message fits on one line.
                        response.ResponseMessage = Regex.Replace(response.ResponseMessage, @"\t|\n|\r", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Replaces the messages gathered so far, so earlier stage results are not reported
                // after an exception.
                response.ResponseMessage = "InstallCertificateBindPortAddFirewallRule(): failed with error: " + ex.Message;
            }
            finally
            {
                // Runs on every exit from the try, including exceptions, so extracted certificate
                // files are not left on disk.
                DeleteThirdPartInstallers();
            }

            return response;
        }

        /// <summary>
        /// Copy Third Party Installers
        /// </summary>
        private static WinResponseBase CopyThirdPartyInstallers()
        {
            // Reports 0 only after every resource has been written; any I/O error returns -1 with
            // the exception text.
            var response = new WinResponseBase { ResponseCode = -1 };

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The target folder sits next to the executing assembly; DeleteThirdPartInstallers
                // computes the same path, so the two must stay in step.
                var privateBase = Path.GetDirectoryName(assembly.Location) + "\\Certificate";
                var resources = assembly.GetManifestResourceNames();
                if (!Directory.Exists(privateBase)) { Directory.CreateDirectory(privateBase); }                
                // Every manifest resource in the assembly is extracted, not only certificate
                // files.
                foreach (var resource in resources)
                {
                    // Removes the namespace prefix from the resource name to get the file name; a
                    // resource without that prefix keeps its full name.
                    var filename = resource.Replace("SOLRAZO.Platform.ServiceHelper.CertificateHelper.Certificate.", string.Empty);
                    using (Stream input = assembly.GetManifestResourceStream(resource))
                    {
                        // File.Create overwrites an existing file of the same name.
                        using (Stream output = File.Create(privateBase + @"//" + filename))
                        {
                            input.CopyTo(output);
                        }
                    }
                }

                response.ResponseCode = 0;
                response.ResponseMessage = "CopyThirdPartyInstallers Done. ";
            }
            catch (Exception ex)
            {
                response.ResponseMessage = "CopyThirdPartyInstallers failed. Error: " + ex.Message + @" ";
            }

            return response;
        }

        /// <summary>
        /// Delete Third Party Installer
        /// </summary>
        private static void DeleteThirdPartInstallers()
        {
            // Failures are logged and swallowed, so cleanup never interrupts install or uninstall.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var privateBase = Path.GetDirectoryName(assembly.Location) + "\\Certificate";
                if (Directory.Exists(privateBase))
                {
                    // Recursive delete removes the extracted PFX files together with any other
                    // file placed in the folder.
                    Directory.Delete(privateBase, true);
                }                
            }

            catch (Exception ex)
            {
                Logger.Instance.Error("DeleteThirdPartInstallers failed. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Method to install certificate
        /// </summary>
        /// <param name="port"></param>
        /// <param name="registryBase"></param>
        /// <returns></returns>
        private static InstallCertificateResponse InstallCertificate(string port, string registryBase)
        {
            // ServerHash stays unset unless the registry branch below runs, and BindCertToPort
            // then refuses the empty thumbprint.
            var response = new InstallCertificateResponse
            {
                ResponseCode = -1,
                ResponseMessage = "InstallCertificate(): " + ServiceHelperConstant.MSG_INVALIDINPUT
            };

            // Only emptiness of the port is checked; the value itself is not used in this method.
            if (string.IsNullOrWhiteSpace(port))
            {
                return response;
            }

            response.ResponseMessage = "";

            try
            {
                // BaseDirectory normally ends in a separator, so GetDirectoryName of "C:\App\"
                // gives "C:\App" and the path becomes "C:\App\Certificate\InstallCert.bat". It
                // matches the extraction folder only when the executing assembly lives in the base
                // directory.
                var InstallCertFile = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Certificate\\InstallCert.bat";

                // Passes the decrypted helper value as the batch argument and waits for the batch
                // to finish. The returned response is not inspected, so a failing batch does not
                // by itself set a failure code.
                ExecuteBatch(InstallCertFile, CommandHelper.HelpWithCommand(ServiceHelperConstant.HelperCommand), true);

                var rootCertPath = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Certificate\\WelnetorRootCA.pfx";

                var serverCertPath = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Certificate\\WelnetorSOLRAZOServer.pfx";

                // With an empty registry base, no thumbprint is read or stored and ServerHash
                // stays empty, so the later bind step fails even though this method returns 0.
                if (string.IsNullOrWhiteSpace(registryBase))
                {
                    Logger.Instance.Info("InstallCertificate(): Registry hash update skipped as registry base received as empty.");
                }
                else
                {
                    // Opens the root PFX with the same decrypted value as its password only to
                    // read its thumbprint; a wrong password or a missing file throws and fails the
                    // install.
                    X509Certificate2 TempCertificate = new X509Certificate2(rootCertPath, CommandHelper.HelpWithCommand(ServiceHelperConstant.HelperCommand));

                    var thumbPrint = TempCertificate.Thumbprint;

                    // The CA thumbprint is stored under CaHashKey; UnInstallCertificate reads only
                    // ServerHashKey.
                    WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest
                    {
                        ComponentName = registryBase,
                        KeyName = ServiceHelperConstant.CaHashKey,
                        Value = thumbPrint
                    });

                    // Reads the server PFX the same way; its thumbprint is stored and also
                    // returned for the port binding.
                    TempCertificate = new X509Certificate2(serverCertPath, CommandHelper.HelpWithCommand(ServiceHelperConstant.HelperCommand));

                    response.ServerHash = TempCertificate.Thumbprint;

                    WinRegHelper.Instance.SaveRegistryData(new SaveRegistryRequest
                    {
                        ComponentName = registryBase,
                        KeyName = ServiceHelperConstant.ServerHashKey,
                        Value = response.ServerHash,
                    });
                }

                //Everytging goes well
                response.ResponseCode = 0;
                // Trailing space keeps this text apart from the next message appended by the
                // caller.
                response.ResponseMessage = "Certificate installation completed. ";
            }
            catch (Exception ex)
            {
                // Includes the stack trace, which contains line breaks that the caller strips.
                response.ResponseMessage = "InstallCertificate() " + ex.Message + "\n" + ex.StackTrace;
            }
            return response;
        }

        /// <summary>
        /// Method to Bind Cert Port
        /// </summary>
        /// <param name="port"></param>
        /// <param name="certHash"></param>
        /// <param name="productId"></param>
        /// <returns></returns>
        public static WinResponseBase BindCertToPort(string port, string certHash, string productId)
        {
            // Callable directly as well as from the install flow; every rejected input is echoed
            // back in the message.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "BindCertToPort(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            if (string.IsNullOrWhiteSpace(port) || string.IsNullOrWhiteSpace(certHash) || string.IsNullOrWhiteSpace(productId))
            {
                response.ResponseMessage += "port:'" + port + "', certHash:'" + certHash + "', productId:'" + productId + "'";
                return response;
            }

            // The port must be one to five digits, the thumbprint hex only, and the product id hex
            // digits and hyphens only, so no space or shell character reaches the netsh line.
            if (!IsValidPort(port) || !Regex.IsMatch(certHash, "^[0-9A-Fa-f]+$") || !Regex.IsMatch(productId, "^[0-9A-Fa-f-]+$"))
            {
                response.ResponseMessage += "port:'" + port + "', certHash:'" + certHash + "', productId:'" + productId + "'";
                return response;
            }

            // Any existing binding on the port is deleted first and its result is ignored, because
            // netsh will not add a binding where one already exists.
            try
            {
                //Delete the Previous
                RemoveCertificateBinding(port);

                //Create the New
                var commandResponse = CommandExecutionHelper.ExecuteCMDCommand("netsh http add sslcert ipport=0.0.0.0:" + port + " certhash=" + certHash + " appid={" + productId + "}");
                response = commandResponse;
                // Flattens netsh output to one line before it is wrapped into the message.
                commandResponse.Output = Regex.Replace(commandResponse.Output, @"\t|\n|\r", "");
                response.ResponseMessage = "BindCertToPort done, Output: '" + commandResponse.Output + "'.";
            }

            catch (Exception ex)
            {
                response.ResponseMessage = "BindCertToPort() failed. Exception: " + ex.Message + "\n" + ex.StackTrace;
            }

            return response;
        }

        /// <summary>
        /// Method to add firewall rule
        /// </summary>
        /// <param name="portNumber"></param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        /// <param name="isRemoveOld"></param>
        /// <returns></returns>
        public static WinResponseBase AddFirewallRule(string portNumber, string ruleName, string description, bool isRemoveOld = false)
        {
            // The same empty checks as the install flow are repeated because this method is also
            // public on its own.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "AddFirewallRule(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            if (String.IsNullOrWhiteSpace(portNumber))
            {
                response.ResponseMessage = "AddFirewallRule(): 'Port Number' cannot be empty";
                return response;
            }

            if (String.IsNullOrWhiteSpace(ruleName))
            {
                response.ResponseMessage = "AddFirewallRule(): 'Rule Name' cannot be empty";
                return response;
            }

            if (String.IsNullOrWhiteSpace(description))
            {
                response.ResponseMessage = "AddFirewallRule(): 'Rule Description' cannot be empty";
                return response;
            }

            // The rule name and description are embedded inside double quotes, so characters that
            // could end the quote or expand a variable are refused.
            if (!IsValidPort(portNumber) || !IsSafeQuotedValue(ruleName) || !IsSafeQuotedValue(description))
            {
                response.ResponseMessage = "AddFirewallRule(): input contains invalid characters";
                return response;
            }

            response.ResponseMessage = "";
            try
            {
                // Deleting first keeps repeated installs from stacking duplicate rules with the
                // same name and port.
                if (isRemoveOld)
                {
                    RemoveFirewallRule(ruleName, portNumber);
                }

                Logger.Instance.Info("Adding firewall rule for port number:" + portNumber + ", rule name:" + ruleName, "AddFirewallRule");

                // Adds an inbound TCP allow rule with edge traversal, for example name="Svc" ...
                // localport=8443 edge="yes" description="...".
                ExecuteCMDResponse commandResponse = CommandExecutionHelper.ExecuteCMDCommand("netsh advfirewall firewall add rule name=\"" + ruleName + "\" dir=in action=allow protocol=TCP localport=" + portNumber + " edge=\"yes\" description=\"" + description + "\"");

                // Turns CRLF, CR or LF into single spaces so the output fits in a one-line log
                // message.
                commandResponse.Output = Regex.Replace(commandResponse.Output, @"\r\n?|\n", " ");
                response = commandResponse;

                // The code comes from CommandExecutionHelper, where a non-zero exit code or any
                // stderr text gives -1.
                if (response.ResponseCode == 0)
                {
                    response.ResponseMessage = "Adding firewall rule for port '" + portNumber + "' done, Output: '" + commandResponse.Output + "'.";
                    Logger.Instance.Info(response.ResponseMessage, "AddFirewallRule");
                }
                else
                {
                    response.ResponseMessage = "Adding firewall rule for port '" + portNumber + "' failed, Output: '" + commandResponse.Output + "'";
                    Logger.Instance.Error(response.ResponseMessage, "AddFirewallRule");
                }
            }

            catch (Exception ex)
            {
                response.ResponseMessage = "Adding firewall rule for port '" + portNumber + "' failed. Exception: " + ex.Message;
                Logger.Instance.Error(response.ResponseMessage, "AddFirewallRule");
            }
            return response;
        }

        /// <summary>
        /// Method to remove certificate binding
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static WinResponseBase RemoveCertificateBinding(string port)
        {
            // Returns -1 with the invalid-input message for an empty or malformed port, without
            // running netsh.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "RemoveCertificateBinding(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            if (string.IsNullOrWhiteSpace(port))
            {
                return response;
            }

            if (!IsValidPort(port))
            {
                return response;
            }

            try
            {
                // On success the response carries the netsh output as its message; a missing
                // binding comes back as a failed command, not as an exception.
                response = CommandExecutionHelper.ExecuteCMDCommand("netsh http delete sslcert ipport=0.0.0.0:" + port);
            }

            catch (Exception ex)
            {
                response.ResponseMessage = "Unable to remove certificate binding. Exception: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Method to remove firewall rule
        /// </summary>
        /// <param name="ruleName"></param>
        /// <param name="portNumber"></param>
        /// <returns></returns>
        public static WinResponseBase RemoveFirewallRule(string ruleName, string portNumber)
        {
            // When no rule with the name exists, the method returns -1 with an empty message, so
            // callers such as AddFirewallRule ignore its result.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "RemoveFirewallRule(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            if (String.IsNullOrWhiteSpace(portNumber))
            {
                response.ResponseMessage = "RemoveFirewallRule(): 'Port Number' cannot be empty";
                return response;
            }

            if (String.IsNullOrWhiteSpace(ruleName))
            {
                response.ResponseMessage = "RemoveFirewallRule(): 'Rule Name' cannot be empty";
                return response;
            }

            // The description is not used here, so only the port and rule name are checked.
            if (!IsValidPort(portNumber) || !IsSafeQuotedValue(ruleName))
            {
                response.ResponseMessage = "RemoveFirewallRule(): input contains invalid characters";
                return response;
            }

            response.ResponseMessage = "";

            // A failure placeholder, replaced only when a delete command actually runs.
            ExecuteCMDResponse commandResponse = new ExecuteCMDResponse { ResponseCode = -1 };
            try
            {
                // Lists rules by name first; CommandExecutionHelper fills Output even when it
                // reports a failure, so the text check below still works.
                var RulesRes = CommandExecutionHelper.ExecuteCMDCommand("netsh advfirewall firewall show rule name=\"" + ruleName + "\"");
                // Deletes only when netsh does not print its "No rules match" text; a null
                // response or output also skips deletion.
                if (RulesRes != null && RulesRes.Output != null && !RulesRes.Output.Contains("No rules match the specified criteria."))
                {
                    // Deletion matches name, TCP protocol and local port together, so a rule with
                    // the same name on another port stays.
                    commandResponse = CommandExecutionHelper.ExecuteCMDCommand("netsh advfirewall firewall delete rule name=\"" + ruleName + "\" protocol=tcp localport=" + portNumber);
                    commandResponse.Output = Regex.Replace(commandResponse.Output, @"\r\n?|\n", " ");
                    response = commandResponse;

                    if (response.ResponseCode == 0)
                    {
                        response.ResponseMessage = "Remove firewall rule for port '" + portNumber + "' done. Output: " + commandResponse.Output;
                        Logger.Instance.Info(response.ResponseMessage, "RemoveFirewallRule");
                    }
                    else
                    {
                        response.ResponseMessage = "Remove firewall rule for port '" + portNumber + "' failed. Error: " + commandResponse.Output;
                        Logger.Instance.Error(response.ResponseMessage, "RemoveFirewallRule");
                    }
                }
            }

            catch (Exception ex)
            {
                response.ResponseMessage = "Remove Firewall rule failed. Exception: " + ex.Message;
            }

            return response;
        }
        
        /// <summary>
        /// Method to execute the batches
        /// </summary>
        /// <param name="MakeInstallerPath"></param>
        /// <param name="parameter"></param>
        /// <param name="IsWaitForExit"></param>
        /// <returns></returns>
        public static WinResponseBase ExecuteBatch(string MakeInstallerPath, string parameter = "", bool IsWaitForExit = true)
        {
            // Code 0 means only that the process started (and ended, when waiting); the batch's
            // own exit code is never read.
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "ExecuteBatch(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            if (string.IsNullOrWhiteSpace(MakeInstallerPath))
            {
                return response;
            }

            try
            {
                // The working directory is the batch file's folder, so relative paths inside the
                // script resolve next to it.
                using (var startInfo = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = MakeInstallerPath,
                        Arguments = parameter,
                        WorkingDirectory = Directory.GetParent(MakeInstallerPath).FullName,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                    }
                })
                {
                    // Start throws for a missing file, which the catch turns into a failure
                    // response.
                    startInfo.Start();
                    // Without waiting, success is reported as soon as the process starts;
                    // disposing the Process object does not stop the batch.
                    if (IsWaitForExit)
                    {
                        startInfo.WaitForExit();
                    }
                }

                response.ResponseCode = 0;
                response.ResponseMessage = "";
            }

            catch (Exception ex)
            {
                response.ResponseMessage = "Execute batch failed. Exception: " + ex.Message;
            }

            return response;
        }

        #region Uninstall

        /// <summary>
        /// Method to remove the certificate, its port binding and the firewall rule
        /// </summary>
        /// <param name="port"></param>
        /// <param name="serviceName"></param>
        /// <param name="registryBase"></param>
        /// <returns></returns>
        public static WinResponseBase UnInstallCertificate(string port, string serviceName, string registryBase)
        {
            // Removes any extracted certificate folder left from an earlier install before
            // anything else, even when the signature check below fails.
            DeleteThirdPartInstallers();
            var response = new WinResponseBase { ResponseCode = -1, ResponseMessage = "UnInstallCertificate(): " + ServiceHelperConstant.MSG_INVALIDINPUT };

            try
            {

                Logger.Instance.Info("Removing certificate for port number " + port);

                // The signature check runs inside the try, so an unexpected exception is logged
                // and reported with code -1.
                if (IsWelnetorSigned() == false)
                {
                    response.ResponseMessage = "Not a valid request to un-install the certificate, executable is not signed with Welnetor certificate.";
                    return response;
                }

                // The binding is removed only for a well-formed port, and its command result is
                // ignored.
                if (IsValidPort(port))
                {
                    CommandExecutionHelper.ExecuteCMDCommand("netsh http delete sslcert ipport=0.0.0.0:" + port);
                }

                // Server certificates are looked up in the local machine's Personal store, which
                // needs write access to remove entries.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);

                // The thumbprint stored under ServerHashKey at install time identifies which
                // certificate to remove; a failed read skips certificate removal.
                RegistryResponseData ServerSideCertificateResponse = WinRegHelper.Instance.GetRegistryData(new RegistryRequest
                {
                    ComponentName = registryBase,
                    KeyName = ServiceHelperConstant.ServerHashKey,
                });


                if (ServerSideCertificateResponse.ResponseCode == 0)
                {
                    // With validOnly set to true, Find returns only certificates that pass
                    // validation, so a stored thumbprint matching an expired or untrusted
                    // certificate removes nothing.
                    X509Certificate2Collection Serverfcollection = store.Certificates.Find(X509FindType.FindByThumbprint, ServerSideCertificateResponse.Value, true);
                    foreach (X509Certificate2 Serverf in Serverfcollection)
                    {
                        Console.WriteLine(Serverf.SubjectName.Name);
                        store.Remove(Serverf);
                    }
                    store.Close();

                    Logger.Instance.Info("certificate Removed");
                }

                Logger.Instance.Info("Removing firewall");

                // The firewall rule is looked up by the service name, so this removes a rule only
                // if it was created with that name as its rule name.
                if (IsValidPort(port) && IsSafeQuotedValue(serviceName))
                {
                    CommandExecutionHelper.ExecuteCMDCommand("netsh advfirewall firewall delete rule name=\"" + serviceName + "\" protocol=tcp localport=" + port);
                }

                Logger.Instance.Info("Firewall Removed");

                // Reports success once the steps ran without an exception, whatever the netsh
                // commands returned.
                response.ResponseCode = 0;
                response.ResponseMessage = "Successfully removed the certificate and firewall entry";
            }
            catch (Exception ex)
            {
                // Logged only; the response keeps code -1 and the initial invalid-input message.
                Logger.Instance.Error("UnInstallCertificate failed " + ex.Message + "\n" + ex.StackTrace);
            }
            return response;
        }

        #endregion
        #endregion
    }
}
