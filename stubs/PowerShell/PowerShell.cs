// Stand-in for Windows PowerShell (System.Management.Automation), which this host lacks. The project runs
// only one command, Get-AuthenticodeSignature -FilePath F; this reads the file's Authenticode signer and
// checks its signature for real, against Mono's trusted roots. Any other command fails as PowerShell does
// for a command it does not know.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private string _command;
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// useLocalScope is ignored here; PowerShell uses it to choose a local scope.
        /// </summary>
        public PowerShell AddCommand(string cmdlet, bool useLocalScope)
        {
            _command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            _parameters[parameterName] = value;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (!string.Equals(_command, "Get-AuthenticodeSignature", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommandNotFoundException("The term '" + _command + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }

            var results = new Collection<PSObject>();
            object filePath;
            // A missing or nonexistent FilePath gives an empty collection and no error here;
            // PowerShell reports an error.
            if (_parameters.TryGetValue("FilePath", out filePath) && File.Exists(filePath as string))
            {
                // The trusted roots as they are now, as on Windows, not as Mono read them first
                Mono.Security.X509.X509StoreManager.CurrentUser.TrustedRoot.Clear();
                Mono.Security.X509.X509StoreManager.LocalMachine.TrustedRoot.Clear();

                var authenticode = new AuthenticodeDeformatter((string)filePath);
                var signature = new Signature() { Status = GetStatus(authenticode.Reason) };
                if (authenticode.SigningCertificate != null)
                {
                    signature.SignerCertificate = new X509Certificate2(authenticode.SigningCertificate.RawData);
                }
                results.Add(new PSObject(signature));
            }
            return results;
        }

        private static SignatureStatus GetStatus(int reason)
        {
            // Mono's reason: 0 valid, 1 not signed, 2 hash mismatch, 6 root not trusted
            switch (reason)
            {
                case 0:
                    return SignatureStatus.Valid;
                case 1:
                    return SignatureStatus.NotSigned;
                case 2:
                    return SignatureStatus.HashMismatch;
                case 6:
                    return SignatureStatus.NotTrusted;
                default:
                    return SignatureStatus.UnknownError;
            }
        }

        /// <summary>
        /// Empty here; PowerShell's Dispose releases its runspace.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }
    }

    public sealed class Signature
    {
        public X509Certificate2 SignerCertificate { get; internal set; }

        public SignatureStatus Status { get; internal set; }
    }

    public enum SignatureStatus
    {
        Valid,
        UnknownError,
        NotSigned,
        HashMismatch,
        NotTrusted
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message)
        {
        }
    }
}
