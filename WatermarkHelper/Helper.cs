/*
 * Supplies the shared plumbing for a watermark application: it resolves folders, reads and writes
 * an encrypted XML settings file, registers the executable to run at logon, and writes a rotating
 * log. On save, a WatermarkSettings object goes through SerializeObject to XML, then through
 * CipherEncryptionHelper.Encrypt to a hex string, which is written to disk as ASCII. On load,
 * ReadSettingFromFile runs the same steps in reverse. The static IsUserTempMode flag decides,
 * through GetDirectory, whether that file sits next to the assembly or under the roaming
 * application data folder, so it must be set before any settings call. Errors caught in several
 * members are recorded through WriteException and WriteLog.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Reflection;
using System.Windows;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Linq.Expressions;
using System.Drawing.Imaging;

namespace WatermarkHelper
{
    public class Helper
    {
        /// <summary>
        /// When true, GetDirectory resolves to UserTempDirectory and GetDefaultSettings stores an
        /// %appdata%-relative image path. When false (the default), the assembly directory is used.
        /// </summary>
        public static bool IsUserTempMode { get; set; }

        /// <summary>
        /// Holds one XmlSerializer per type and is shared by all Helper instances. SerializeObject
        /// and DeSerializeObject both lock on this dictionary, so each type's serializer is created
        /// once and then reused.
        /// </summary>
        static Dictionary<Type, XmlSerializer> _serializer = new Dictionary<Type, XmlSerializer>();

        public static string CustomeMessage { get; set; }
        public static string ApplicationName { get { return "SOLRAZOWatermark"; } }
        public static string ApplicationEXEName { get { return "SOLRAZOWatermark.exe"; } }
        /// <summary>
        /// GetDefaultSettings uses this value when it is called with no password or an empty one.
        /// </summary>
        public static string DefaultPassword { get { return "DEFAULT_PASSWORD_PLACEHOLDER"; } }
        public static string DialogHeader { get { return "SOLRAZO Watermark"; } }
        public static string ConfigFileName { get { return "Watermarksettings.conf"; } }
        public string batFileName { get { return "Watermark.bat"; } }



        /// <summary>
        /// Folder of the executing assembly's file, not the process's working directory. It is used
        /// for the executable path, the older config location and non-temp-mode settings.
        /// </summary>
        public static string AppliactionDirectory
        {
            get
            {
                return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Reads the PUBLIC environment variable and creates an ApplicationName subfolder the first
        /// time it is needed. This folder holds the log. If PUBLIC is unset, Path.Combine receives
        /// null and throws, and WriteLog swallows that.
        /// </summary>
        public static string CommmonDirectory
        {
            get
            {
                string commonDataFolder = Environment.GetEnvironmentVariable("PUBLIC");
                string dialogFolder = Path.Combine(commonDataFolder, ApplicationName);
                if (!Directory.Exists(dialogFolder))
                {
                    Directory.CreateDirectory(dialogFolder);
                }
                return dialogFolder;
            }
        }

        #region IpAdress

        /// <summary>
        /// The folder name comes from the UserProfileFolder app setting, with a fixed fallback name
        /// when the setting is missing or empty. It is combined with the roaming ApplicationData
        /// folder and created if absent, so callers can write into it straight away.
        /// </summary>
        public static string UserTempDirectory
        {
            get
            {
                string userProfileFolder = ConfigurationManager.AppSettings["UserProfileFolder"];
                if (String.IsNullOrEmpty(userProfileFolder))
                {
                    userProfileFolder = "WelnetorWatermark";
                }

                string usertempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), userProfileFolder);

                if (!Directory.Exists(usertempDirectory))
                {
                    Directory.CreateDirectory(usertempDirectory);
                }
                return usertempDirectory;
            }
        }

        /// <summary>
        /// Chooses the base folder for the settings file. If resolving the user folder throws, for
        /// example because the folder cannot be created, it falls back to the assembly directory
        /// instead of failing.
        /// </summary>
        public static string GetDirectory
        {
            get
            {
                string directory = string.Empty;
                try
                {
                    if (IsUserTempMode)
                    {
                        directory = UserTempDirectory;
                    }
                    else
                    {
                        directory = AppliactionDirectory;
                    }
                }
                catch { directory = AppliactionDirectory; }
                return directory;
            }
        }

        public static string GetConfigFilePath
        {
            get
            {
                // For example, with IsUserTempMode false and the assembly in C:\App, this yields
                // C:\App\Watermarksettings.conf.
                string extFilePath = Path.Combine(GetDirectory, ConfigFileName);
                return extFilePath;
            }
        }

        public string GetEXEPath
        {
            get
            {
                // Passing the path through Uri and reading LocalPath back gives a normalized local
                // file path. This is the value written into the Run registry keys.
                Uri uri = new Uri(Path.Combine(AppliactionDirectory, ApplicationEXEName));
                return uri.LocalPath;
            }
        }

        public string GetDate
        {
            get
            {
                // Formatted with the current culture's short date pattern, so the text differs
                // between locales.
                return DateTime.Now.ToShortDateString();
            }
        }

        public string GetHotsName
        {
            get
            {
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in the local host entry, or an empty string when no
        /// network is available. If the host has no IPv4 address, FirstOrDefault yields null and
        /// ToString throws; the catch logs that and returns an empty string.
        /// </summary>
        public string GetIpAddress
        {
            get
            {
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        var host = Dns.GetHostEntry(Dns.GetHostName());
                        return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
                    }
                    else
                        return string.Empty;
                }
                catch (Exception exception)
                {
                    WriteException("Exception in GetIpAddress", exception);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Adds or removes a value named after the executable under the machine-wide Run key, which
        /// affects logon for every user. Failures are always logged and are rethrown only when
        /// throwException is true.
        /// </summary>
        public void SetStartupForAllUsers(bool chkStartUp, bool throwException)
        {
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (chkStartUp)
                    {
                        key.SetValue(ApplicationEXEName, GetEXEPath);
                    }
                    else
                    {
                        // Passing false for throwOnMissingValue makes the removal a no-op when the
                        // value was never set.
                        key.DeleteValue(ApplicationEXEName, false);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteException("Exception in SetStartupForCurrentUsers", exception);
                if (throwException)
                    throw;
            }
        }

        /// <summary>
        /// Does the same as SetStartupForAllUsers but under the current user's Run key, so only
        /// that user's logon is affected.
        /// </summary>
        public void SetStartupForCurrentUsers(bool chkStartUp, bool throwException)
        {
            try
            {

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (chkStartUp)
                    {
                        key.SetValue(ApplicationEXEName, GetEXEPath);
                    }
                    else
                    {
                        key.DeleteValue(ApplicationEXEName, false);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteException("Exception in SetStartupForCurrentUsers", exception);
                if (throwException)
                    throw;
            }
        }

        #endregion

        #region Serialize and Deserialize
        public string SerializeObject(object pObject, Type objType = null)
        {
            try
            {
                // When no type is given, the runtime type of pObject is used. A null pObject with
                // no type therefore throws NullReferenceException, which is rethrown to the
                // caller.
                if (objType == null)
                {
                    objType = pObject.GetType();
                }

                lock (_serializer)
                {
                    // When no entry matches, FirstOrDefault returns a default KeyValuePair whose
                    // Value is null. That null makes the block below create a serializer and cache
                    // it.
                    var serializer = (from k in _serializer where k.Key == objType select k).FirstOrDefault().Value;

                    if (serializer == null)
                    {
                        serializer = new XmlSerializer(objType);
                        _serializer.Add(objType, serializer);
                    }

                    // Mapping the empty prefix to the empty namespace keeps the xsi and xsd xmlns
                    // attributes off the root element. OmitXmlDeclaration drops the XML header, so
                    // the text starts directly with the root element.
                    var emptyNamepsaces = new XmlSerializerNamespaces();
                    emptyNamepsaces.Add("", "");
                    StringBuilder builder = new StringBuilder();
                    System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(builder, settings))
                    {
                        serializer.Serialize(xw, pObject, emptyNamepsaces);
                        return builder.ToString();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the same cache and lock as SerializeObject. Deserialization itself runs inside the
        /// lock, so concurrent calls for any types run one at a time. The caller casts the returned
        /// object to objType.
        /// </summary>
        public object DeSerializeObject(string r_strXML, Type objType)
        {
            object pObject = null;
            try
            {
                using (var reader = new StringReader(r_strXML))
                {
                    lock (_serializer)
                    {
                        var serializer = (from k in _serializer where k.Key == objType select k).FirstOrDefault().Value;

                        if (serializer == null)
                        {
                            serializer = new XmlSerializer(objType);
                            _serializer.Add(objType, serializer);
                        }

                        pObject = serializer.Deserialize(reader);
                    }
                }
                return pObject;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Get Settings
        public static string GetCurrentUserName()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only the lowercase token %appdata% is replaced with the roaming folder, because Contains
        /// and Replace compare case-sensitively. Other %VAR% patterns go to
        /// ExpandEnvironmentVariables. For example, "%appdata%\X\Logo.png" becomes "&lt;roaming
        /// folder&gt;\X\Logo.png". A null path throws inside the try and is returned unchanged.
        /// </summary>
        public static string GetImagePath(string path)
        {
            string tempPath = path;
            try
            {
                if (path.Contains("%appdata%"))
                {
                    tempPath = path.Replace("%appdata%", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                }
                else
                    if (path.Contains("%"))
                    {
                        tempPath = System.Environment.ExpandEnvironmentVariables(path);
                    }
            }
            catch
            {
            }
            return tempPath;
        }

        /// <summary>
        /// Resolves the settings path and makes sure a file exists there, then reads its whole
        /// contents as ASCII hex, decrypts the text and deserializes it. Any exception from the
        /// outer block is rethrown.
        /// </summary>
        public WatermarkSettings ReadSettingFromFile()
        {
            WatermarkSettings watermarkSettings = new WatermarkSettings();
            try
            {
                string filePath = new Uri(GetConfigFilePath).LocalPath;
                FileInfo finfo = new FileInfo(filePath);

                // When the chosen folder has no settings file, a copy next to the assembly is
                // brought over. Otherwise GetDefaultSettings writes a new default file at this
                // same path through WriteSettingInFile.
                if (!File.Exists(filePath))
                {
                    string oldFilePath = Path.Combine(AppliactionDirectory, ConfigFileName);
                    if (File.Exists(oldFilePath))
                    {
                        try
                        {
                            File.Copy(oldFilePath, filePath);
                            finfo = new FileInfo(filePath);
                        }
                        catch (Exception ex)
                        {
                            WriteException("Error while coping file from exe location to user app data", ex);
                            GetDefaultSettings();
                        }
                    }
                    else
                        GetDefaultSettings();
                }
                try
                {
                    using (FileStream fStream = new FileStream(finfo.FullName, FileMode.Open, FileAccess.Read))
                    {
                        int length = (int)fStream.Length;
                        Byte[] binaryData = new Byte[length];
                        int count;
                        int sum = 0;
                        // Stream.Read may return fewer bytes than requested, so the loop keeps
                        // reading until Read returns 0 and sum holds the total number of bytes
                        // read.
                        while ((count = fStream.Read(binaryData, sum, length - sum)) > 0)
                            sum += count;
                        // The file holds the uppercase hex text produced by Encrypt. Decoding it
                        // as ASCII recovers that hex string, and Decrypt turns it back into UTF-8
                        // XML.
                        string plainText = CipherEncryptionHelper.Decrypt(Encoding.ASCII.GetString(binaryData, 0, sum));
                        watermarkSettings = (WatermarkSettings)DeSerializeObject(plainText, typeof(WatermarkSettings));
                    }
                }
                catch
                {
                    // If decrypting or deserializing throws, the file is read again as plain text
                    // and its first line is deserialized directly. This lets an unencrypted
                    // single-line XML file load as well.
                    string[] lines = File.ReadAllLines(filePath);
                    watermarkSettings = (WatermarkSettings)DeSerializeObject(lines[0], typeof(WatermarkSettings));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return watermarkSettings;
        }
        #endregion
        #region Set and Write Setting
        public void WriteSettingInFile(WatermarkSettings settings)
        {
            try
            {
                // Each save stamps a new token, so every stored version carries a distinct value.
                // The caller's object is changed in place.
                settings.LastUpdatedToken = Guid.NewGuid();

                string plainTextSettings = SerializeObject(settings, typeof(WatermarkSettings));

                string filePath = new Uri(GetConfigFilePath).LocalPath;
                FileInfo finfo = new FileInfo(filePath);
                // A missing file gets its parent folder created. An existing file is deleted first
                // and then recreated below with FileMode.Create.
                if (!finfo.Exists)
                    Directory.CreateDirectory(finfo.Directory.FullName);
                else
                {
                    File.Delete(filePath);
                }

                using (FileStream fStream = new FileStream(finfo.FullName, FileMode.Create, FileAccess.Write))
                {

                    // Encrypt returns two hex characters per ciphertext byte, so ASCII gives one
                    // byte per character. For example, 20 bytes of XML pad to 32 bytes of
                    // ciphertext, giving 64 characters and a 64-byte file. The bytes are written
                    // straight to the base stream, bypassing the writer's encoder.
                    string cipherText = CipherEncryptionHelper.Encrypt(plainTextSettings);
                    var fileBytes = Encoding.ASCII.GetBytes(cipherText);
                    UTF8Encoding encoding = new UTF8Encoding(false);
                    StreamWriter writer = new StreamWriter(fStream, encoding);
                    writer.BaseStream.Write(fileBytes, 0, fileBytes.Length);
                    writer.Flush();
                    writer.Close();
                    fStream.Close();
                }
                WriteLog("Watermark settings updated successfully.");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds a fixed default configuration and saves it through WriteSettingInFile, replacing
        /// any existing settings file. In temp mode the image path stays %appdata%-relative, so
        /// GetImagePath expands it per user.
        /// </summary>
        public void GetDefaultSettings(string password = "")
        {
            try
            {
                WriteLog("In get default settings");
                WatermarkSettings settings = new WatermarkSettings();

                settings.Height = 250;
                settings.Width = 600;
                settings.NoOfSqaureOfTiles = 1;
                if (IsUserTempMode)
                {
                    settings.WatermarkImagePath = "%appdata%\\SOLRAZOWatermark\\Logo.png";
                }
                else
                {
                    settings.WatermarkImagePath = Path.Combine(AppliactionDirectory, "Logo.png");
                }

                // The embedded logo is extracted only when the resolved image file does not exist,
                // so a logo the user has already placed there is kept.
                if (!File.Exists(GetImagePath(settings.WatermarkImagePath)))
                {
                    SaveDefaultImage(GetImagePath(settings.WatermarkImagePath));
                }

                settings.TextInfo = new TextProperties();
                settings.TextInfo.WatermarkText = "Confidential";
                settings.TextInfo.Position = TextPosition.Top;
                settings.TextInfo.FontSize = 20;
                // The color is stored as a ConsoleColor member name string, not as a numeric color
                // value.
                settings.TextInfo.Color = System.ConsoleColor.Gray.ToString();
                settings.TextInfo.FontName = "Courier New";


                settings.RotationAngle = 0;
                settings.Opacity = 0.1;
                if (string.IsNullOrEmpty(password))
                {
                    settings.Password = DefaultPassword;
                }
                else
                {
                    settings.Password = password;
                }
                settings.ContentAlignment = ContentAlignment.BottomRight;
                settings.LastUpdatedToken = Guid.NewGuid();
                settings.SessionType = SessionType.All;
                settings.RunMode = RunMode.AllUsers;
                settings.AppStartEnbled = true;
                settings.ShowImage = true;
                settings.AutoRect = false;
                settings.AspectRatio = true;
                WriteSettingInFile(settings);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the embedded logo resource to the given path. If the resource name does not
        /// match, the stream is null and nothing is written. Failures are logged through a new
        /// Helper instance because this method is static and WriteException is an instance method.
        /// </summary>
        public static void SaveDefaultImage(string path)
        {
            try
            {
                using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WatermarkHelper.Resources.Logo.png"))
                {
                    if (stream != null)
                    {
                        using (Bitmap image = new Bitmap(stream))
                        {
                            image.Save(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new Helper().WriteException("Error in creating default image", ex);
            }
        }
        #endregion

        /// <summary>
        /// Every get and every set performs a full ReadSettingFromFile, which may itself create the
        /// default file. Every set rewrites the whole file with a new LastUpdatedToken.
        /// </summary>
        public string Password
        {
            set
            {
                try
                {
                    WatermarkSettings settings = ReadSettingFromFile();
                    if (settings != null)
                    {
                        settings.Password = value;
                        WriteSettingInFile(settings);
                    }
                }
                catch
                {
                    throw;
                }
            }
            get
            {
                WatermarkSettings settings = ReadSettingFromFile();
                string password = string.Empty;
                if (settings != null)
                {
                    password = settings.Password;
                }

                return password;

            }
        }

        #region Log
        public void WriteLog(string msg)
        {
            try
            {
                string userName = GetCurrentUserName();
                string date = DateTime.Now.ToString();
                string log = "[" + date + "] [" + userName + "] " + msg;

                string logFileLocation = Path.Combine(CommmonDirectory, "Log.txt");
                using (StreamWriter writer = new StreamWriter(logFileLocation, true))
                {
                    writer.WriteLine(log);
                }
                try
                {
                    FileInfo finfo = new FileInfo(logFileLocation);
                    if (finfo.Exists)
                    {
                        // Once the file reaches 524380 bytes, it is renamed to "Log" plus a
                        // yyyyMMddHHmmss timestamp plus ".txt", and the next write starts a new
                        // Log.txt.
                        if (finfo.Length >= 524380)
                        {
                            string renameFileTo = logFileLocation.Replace(".txt", DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                            if (File.Exists(renameFileTo))
                            {
                                File.Delete(renameFileTo);
                            }
                            File.Move(logFileLocation, renameFileTo);
                            if (File.Exists(logFileLocation))
                            {
                                File.Delete(logFileLocation);
                            }

                            try
                            {
                                DirectoryInfo dinfo = new DirectoryInfo(finfo.DirectoryName);
                                if (dinfo != null)
                                {
                                    // Keeps at most five older logs. The timestamps are
                                    // zero-padded, so sorting names in descending order puts the
                                    // newest first, and every file after the first five is
                                    // deleted.
                                    FileInfo[] fileInfo = dinfo.GetFiles("log*");
                                    if (fileInfo != null && fileInfo.Count() > 5)
                                    {
                                        foreach (var item in fileInfo.OrderByDescending(x => x.Name).Skip(5).ToList())
                                        {
                                            item.Delete();
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // Do nothing.
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }

        /// <summary>
        /// Combines the title, message, stack trace and inner exception message (or "NA" when there
        /// is none) into a single log line.
        /// </summary>
        public void WriteException(string title, Exception ex)
        {
            try
            {
                WriteLog(string.Format("{0}. Message: {1}, Trace {2}, InnerMessage: {3}", title, ex.Message, ex.StackTrace, ex.InnerException == null ? "NA" : ex.InnerException.Message));
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }
        #endregion
        /// <summary>
        /// Returns the value's position in the declared enum values, which GetEnumValues sorts by
        /// numeric value. For example, BottomRight (1024) gives 8 and MiddleLeft (16) gives 3. A
        /// combination of flags is not in that array, so it gives -1.
        /// </summary>
        public int GetIndex(ContentAlignment e)
        {
            Array values = e.GetType().GetEnumValues();
            // return the enums array's index
            return Array.IndexOf(values, e);
        }
    }
    public enum TextPosition
    {
        Top,
        Bottom
    }

    /// <summary>
    /// Each member is a single bit, so values can be combined. Inside this namespace this type
    /// takes precedence over System.Drawing.ContentAlignment, which has the same members.
    /// </summary>
    [FlagsAttribute]
    public enum ContentAlignment
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 4,
        MiddleLeft = 16,
        MiddleCenter = 32,
        MiddleRight = 64,
        BottomLeft = 256,
        BottomCenter = 512,
        BottomRight = 1024
    }

    /// <summary>
    /// Inside this namespace the unqualified name FontStyle refers to this enum.
    /// TextProperties.Style names System.Drawing.FontStyle in full to reach the library type.
    /// </summary>
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8,
    }
}
