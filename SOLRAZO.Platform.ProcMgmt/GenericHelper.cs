/*
 * Static helpers for native interop: they move data between managed values and fixed-size,
 * zero-terminated buffers, read the user and domain of a terminal services session through
 * WTSQuerySessionInformation, serialize objects to JSON and read the current process id. The
 * methods share no state and can be called in any order. Most of them catch every exception, log
 * the message at Error and the full exception at Debug through LogHelper, and return a fallback
 * value (an empty string, a default UserInfo or -1) instead of throwing.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Runtime.InteropServices;
using SOLRAZO.Platform.Win32Helper;

namespace SOLRAZO.Platform.ProcMgmt
{
    class GenericHelper
    {
        /// <summary>
        /// A null argument gives an empty array. A string is encoded as ASCII with one zero byte
        /// appended, so "ab" becomes 0x61, 0x62, 0x00, and any character outside ASCII becomes '?'.
        /// Any other value is marshalled at its Marshal.SizeOf size and copied back into a managed
        /// array, so its type must have a layout the marshaller accepts. Exceptions are not caught
        /// here.
        /// </summary>
        public static byte[] ObjectToByteArray<T>(T obj)
        {
            if (obj == null)
            {
                return new byte[0];
            }

            // special case, no need to copy more than the strings
            if (obj.GetType() == typeof(string))
            {
                return Encoding.ASCII.GetBytes(obj as string + "\0");
            }

            int rawsize = Marshal.SizeOf(obj);
            byte[] rawdatas = new byte[rawsize];
            IntPtr handle = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(obj, handle, true);
            Marshal.Copy(handle, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(handle);
            return rawdatas;
        }

        /// <summary>
        /// Builds a string from the whole array and cuts it at the first '\0', so
        /// {'a','b','\0','x'} gives "ab". With no '\0', IndexOf gives -1 and Substring throws. The
        /// catch logs the error, but str still holds the full uncut text, and that is what is
        /// returned.
        /// </summary>
        public static string UnicodeCharToString(char[] chars)
        {
            string str = "";
             
            try
            {
                str = new string(chars);
                str = str.Substring(0, str.IndexOf('\0'));
            }
            catch (Exception ex)
            {
                LogHelper.Error("UnicodeCharToString() failed with error: " + ex.Message);
                LogHelper.Debug(string.Format("UnicodeCharToString() failed with error: {0}", ex));
            }

            return str;
        }

        /// <summary>
        /// Copies characters up to the first zero, so an array with no zero comes back whole
        /// without an error. A null array makes the foreach throw, which is logged, and an empty
        /// string is returned.
        /// </summary>
        public static string CharToString(char [] chars)
        {
            string str = "";

            try
            {
                StringBuilder strBuilder = new StringBuilder();
                foreach (char c in chars)
                {
                    // Treat Special Character 0 (Blank) as End of String.
                    if (c == 0)
                    {
                        break;
                    }

                    strBuilder.Append(c);
                }

                return strBuilder.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Error("CharToString() failed with error: " + ex.Message);
                LogHelper.Debug(string.Format("CharToString() failed with error: {0}", ex));
            }

            return str;
        }

        public static UserInfo GetUsernameBySessionId(int sessionId, bool prependDomain = false)
        {
            UserInfo info = new UserInfo { wtsid = sessionId, Username = "NA", DomainName = "localhost" };

            // special case for logging purpose Session 0 is a systemcontext.
            if (sessionId == 0)
            {
                info.Username = "system";
            }

            try
            {
                IntPtr buffer;
                uint strLen;
                var result = WtsApi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsApi32.WtsInfoClass.WTSUserName, out buffer, out strLen);
                if (result && strLen > 1)
                {
                    info.Username = Marshal.PtrToStringAnsi(buffer);
                    info.Username = info.Username.ToLower();

                    // The user-name buffer is released before the same variable receives the
                    // domain buffer. The free after the if then releases whichever buffer is held
                    // last.
                    WtsApi32.WTSFreeMemoryWrapper(ref buffer);
                    result = WtsApi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsApi32.WtsInfoClass.WTSDomainName, out buffer, out strLen);
                    if (result && strLen > 1)
                    {
                        info.DomainName = Marshal.PtrToStringAnsi(buffer);
                    }

                    if (prependDomain)
                    {
                        info.Username = info.DomainName + @"\" + info.Username;
                    }
                }
                WtsApi32.WTSFreeMemoryWrapper(ref buffer);
            }
            catch (Exception ex)
            {
                LogHelper.Error(string.Format("GetUsernameBySessionId() Error occured for Session {0} error : {1}", sessionId, ex.Message));
                LogHelper.Debug(string.Format("GetUsernameBySessionId() Error occured for Session {0} error : {1}", sessionId, ex));
            }

            return info;
            
        }

        /// <summary>
        /// Serializes t for the static type T into a memory stream and decodes the bytes as UTF-8.
        /// Any failure yields an empty string.
        /// </summary>
        public static string JsonSerializer<T>(T t)
        {
            string str = "";

            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                MemoryStream ms = new MemoryStream();
                ser.WriteObject(ms, t);
                string jsonString = Encoding.UTF8.GetString(ms.ToArray());
                ms.Close();
                str = jsonString;
            }
            catch (Exception ex)
            {
                LogHelper.Error("JsonSerializer() failed with error: " + ex.Message);
                LogHelper.Debug(string.Format("JsonSerializer() failed with error: {0}", ex));
            }

            return str;
        }

        /// <summary>
        /// Copies at most array.Length - 1 characters, so the last slot is never written and a zero
        /// there keeps the text terminated for CharToString. For five slots and "abcdef", only
        /// "abcd" is copied. Slots after the copied text keep their previous contents.
        /// </summary>
        public static void UpdateCharArray(char[] array, string value)
        {
            char[] valuearr = value.ToCharArray();

            for (int i = 0; i < valuearr.Length && i < array.Length - 1; i++)
            {
                array[i] = valuearr[i];
            }
        }

        public static int GetCurrentProcessID()
        {
            int nPID = -1;

            try
            {
                using (System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess())
                {
                    nPID = proc.Id;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error occured while extracting the process ID : " + ex.Message);
            }

            return nPID;
        }
    }
}
