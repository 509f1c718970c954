using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using WatermarkHelper;
using Xunit;

namespace Security.Tests
{
    public class WatermarkHelperTests
    {
        private const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        private readonly Helper _helper = new Helper();

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs before each one.
        /// </summary>
        public WatermarkHelperTests()
        {
            // What Windows always has: %PUBLIC% and the Run keys
            string publicFolder = Path.Combine(Path.GetTempPath(), "security-tests", "Public");
            Directory.CreateDirectory(publicFolder);
            Environment.SetEnvironmentVariable("PUBLIC", publicFolder);
            Registry.LocalMachine.CreateSubKey(RunKey).Dispose();
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
        }

        [Fact]
        public void SettingsSurviveTheEncryptedFile()
        {
            var settings = _helper.ReadSettingFromFile();
            settings.TextInfo.WatermarkText = "Secret";
            settings.Opacity = 0.5;
            settings.ContentAlignment = WatermarkHelper.ContentAlignment.MiddleCenter;
            _helper.WriteSettingInFile(settings);

            var read = _helper.ReadSettingFromFile();

            // The raw file must not hold the text in plain form, yet reading it back must give
            // every value.
            Assert.DoesNotContain("Secret", File.ReadAllText(Helper.GetConfigFilePath));
            Assert.Equal("Secret", read.TextInfo.WatermarkText);
            Assert.Equal(0.5, read.Opacity);
            Assert.Equal(WatermarkHelper.ContentAlignment.MiddleCenter, read.ContentAlignment);
            Assert.Equal(settings.LastUpdatedToken, read.LastUpdatedToken);
        }

        [Fact]
        public void DefaultSettingsAndImageWhenThereIsNoFile()
        {
            // File.Delete does nothing when the file is absent, so this also works on a clean run.
            File.Delete(Helper.GetConfigFilePath);
            File.Delete(Path.Combine(Helper.AppliactionDirectory, "Logo.png"));

            var settings = _helper.ReadSettingFromFile();

            Assert.Equal("Confidential", settings.TextInfo.WatermarkText);
            Assert.Equal(250, settings.Height);
            Assert.Equal(RunMode.AllUsers, settings.RunMode);
            // With no file, the password falls back to the default.
            Assert.Equal(Helper.DefaultPassword, _helper.Password);
            Assert.True(File.Exists(Path.Combine(Helper.AppliactionDirectory, "Logo.png")));
        }

        [Fact]
        public void PasswordIsSavedInTheSettings()
        {
            // Only the property is set; the file must still end up holding the new password.
            _helper.Password = "new password";

            Assert.Equal("new password", _helper.ReadSettingFromFile().Password);
        }

        [Fact]
        public void StartupRegistrationIsSetAndRemoved()
        {
            _helper.SetStartupForAllUsers(true, true);
            _helper.SetStartupForCurrentUsers(true, true);

            Assert.Equal(_helper.GetEXEPath, Registry.LocalMachine.OpenSubKey(RunKey).GetValue(Helper.ApplicationEXEName));
            Assert.Equal(_helper.GetEXEPath, Registry.CurrentUser.OpenSubKey(RunKey).GetValue(Helper.ApplicationEXEName));

            _helper.SetStartupForAllUsers(false, true);
            _helper.SetStartupForCurrentUsers(false, true);

            // GetValue returns null for a missing value, so this shows the entries were deleted.
            Assert.Null(Registry.LocalMachine.OpenSubKey(RunKey).GetValue(Helper.ApplicationEXEName));
            Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey).GetValue(Helper.ApplicationEXEName));
        }

        [Fact]
        public void LogLinesGoToTheCommonLogFile()
        {
            _helper.WriteException("Something failed", new InvalidOperationException("inner detail"));

            string log = File.ReadAllText(Path.Combine(Helper.CommmonDirectory, "Log.txt"));
            // The message and the inner exception's Message are joined with ". Message: ".
            Assert.Contains("Something failed. Message: inner detail", log);
        }

        [Fact]
        public void StartingTheWatermarkServiceReportsItsFailure()
        {
            // This host has no service manager: the start can only fail
            Assert.ThrowsAny<Exception>(() => new ServiceManager().StartService());
        }

        [Fact]
        public void CipherHelpersRoundTripAndHash()
        {
            string cipher = CipherEncryptionHelper.Encrypt("plain text");
#pragma warning disable CS0618
            string oldCipher = CipherEncryptionHelper.OldEncrypt("plain text");

            Assert.NotEqual("plain text", cipher);
            Assert.Equal("plain text", CipherEncryptionHelper.Decrypt(cipher));
            Assert.Equal("plain text", CipherEncryptionHelper.OldDecrypt(oldCipher));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", string.Concat(CipherEncryptionHelper.GetMD5("abc").Select(x => ((int)x).ToString("X2"))));
#pragma warning restore CS0618
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", CipherEncryptionHelper.GetHash("abc"));

            // A file that is open for reading elsewhere
            string file = Path.Combine(Path.GetTempPath(), "security-tests", "abc.txt");
            File.WriteAllText(file, "abc");
            // The open handle checks that hashing works on a file that is open for reading
            // elsewhere.
            using (File.OpenRead(file))
            {
                // The file holding "abc" must hash to the same digest as the string itself.
                Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", CipherEncryptionHelper.GetSHA256SumStr(file));
                // A SHA-256 digest is 32 bytes.
                Assert.Equal(32, CipherEncryptionHelper.GetSHA256Sum(file).Length);
            }
            // Assert.Throws needs exactly Exception, not a subtype, for both malformed inputs.
            Assert.Throws<Exception>(() => CipherEncryptionHelper.Decrypt("ABC"));
            Assert.Throws<Exception>(() => CipherEncryptionHelper.Decrypt("ZZ"));
        }
    }
}
