// Stand-in for Windows PowerShell (System.Management.Automation), which this host lacks. The project runs
// only one command, Get-AuthenticodeSignature -FilePath F; this reads the file's Authenticode signer for
// real. Any other command fails as PowerShell does for a command it does not know.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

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
            if (_parameters.TryGetValue("FilePath", out filePath) && File.Exists(filePath as string))
            {
                var signature = new Signature();
                try
                {
                    signature.SignerCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile((string)filePath));
                }
                catch (CryptographicException)
                {
                    // Not signed: a signature with no signer, as PowerShell gives
                }
                results.Add(new PSObject(signature));
            }
            return results;
        }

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
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message)
        {
        }
    }
}
