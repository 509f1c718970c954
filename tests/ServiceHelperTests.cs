using SOLRAZO.Platform.ServiceHelper;
using SOLRAZO.Platform.ServiceHelper.Models;
using System;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    public class ServiceHelperTests
    {
        [Fact]
        public void CommandOutputAndExitCodeComeBack()
        {
            // On success the output is also returned as ResponseMessage.
            var response = CommandExecutionHelper.ExecuteCMDCommand("echo hello");

            Assert.Equal(0, response.ResponseCode);
            Assert.Equal(0, response.ExitCode);
            Assert.Equal("hello", response.Output.Trim());
            Assert.Equal(response.Output, response.ResponseMessage);

            // More output than a pipe holds
            ExecuteCMDResponse large = null;
            // The command runs on a background thread, so a hang on a full pipe fails the
            // 30-second Join instead of blocking the whole test run.
            var command = new Thread(() => large = CommandExecutionHelper.ExecuteCMDCommand("seq 100000")) { IsBackground = true };
            command.Start();
            Assert.True(command.Join(30000));
            // This checks that the output arrived right up to its last line.
            Assert.EndsWith("\n99999\n100000\n", large.Output);
        }

        [Fact]
        public void FailingAndEmptyCommandsAnswerFailure()
        {
            var failing = CommandExecutionHelper.ExecuteCMDCommand("exit 3");
            // Output on the error stream counts as failure even though echo exits with 0.
            var errorOutput = CommandExecutionHelper.ExecuteCMDCommand("echo oops >&2");
            // A command of only whitespace is refused before it runs.
            var empty = CommandExecutionHelper.ExecuteCMDCommand(" ");

            Assert.Equal(-1, failing.ResponseCode);
            Assert.Equal(3, failing.ExitCode);
            Assert.StartsWith("Execute CMD Command failed", failing.ResponseMessage);
            Assert.Equal(-1, errorOutput.ResponseCode);
            Assert.Equal(-1, empty.ResponseCode);
            Assert.Contains("Invalid input provided", empty.ResponseMessage);
        }

        [Fact]
        public void UnsignedProgramIsRefusedCertificateInstallAndUninstall()
        {
            var install = CertificateHelper.InstallCertificateBindPortAddFirewallRule("8443", "0a1b", "Rule", "Description", "SecurityTests", true);
            var uninstall = CertificateHelper.UnInstallCertificate("8443", "Rule", "SecurityTests");

            Assert.Equal(-1, install.ResponseCode);
            Assert.StartsWith("Not a valid request to install the certificate", install.ResponseMessage);
            Assert.Equal(-1, uninstall.ResponseCode);
            Assert.StartsWith("Not a valid request to un-install the certificate", uninstall.ResponseMessage);
        }

        [Fact]
        public void ServiceIsInstalledStartedStoppedAndRemoved()
        {
            const string name = "SecurityTestsService";

            ServiceOperation.InstallAndStartService(name, "Security tests", "/bin/true", false);
            Assert.Equal(ServiceState.Running, ServiceOperation.GetServiceStatus(name));
            // Installing a running service a second time must not throw.
            ServiceOperation.InstallAndStartService(name, "Security tests", "/bin/true", false);

            ServiceOperation.StopService(name);
            Assert.Equal(ServiceState.Stopped, ServiceOperation.GetServiceStatus(name));
            // Stopping a service that is already stopped must not throw either.
            ServiceOperation.StopService(name);

            ServiceOperation.Uninstall(name);
            Assert.False(ServiceOperation.ServiceIsInstalled(name));
            Assert.Equal(ServiceState.NotFound, ServiceOperation.GetServiceStatus(name));
            // Once the service is uninstalled, this throws exactly Exception, because
            // Assert.Throws will not accept a derived type.
            Assert.Throws<Exception>(() => ServiceOperation.StopAndUninstallService(name));
        }
    }
}
