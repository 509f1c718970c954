/*
 * Reads information about running Windows processes and can close them: parent ids through
 * NtQueryInformationProcess, executable paths, and lists of processes filtered by terminal
 * services session. Each listing method takes one Process.GetProcesses snapshot, resolves each
 * entry's path with GetProcessPath and disposes each Process after inspecting it. A failure on one
 * process is logged and skipped instead of ending the list. GetProcessPath and
 * GetParentProcessId(Process) fall back to weaker kinds of access, so a process that refuses one
 * can still be read through another.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;

using SOLRAZO.Platform.Win32Helper;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SOLRAZO.Platform.ProcMgmt
{
    class ProcessHelper
    {
        /// <summary>
        /// Opens the process by id only to reach its handle. The child Process is disposed on
        /// return, while the parent comes back as a separate Process the caller must dispose. An id
        /// that is not running makes GetProcessById throw, and that is not caught here.
        /// </summary>
        public static Process GetParentProcess(int id)
        {
            using (Process proc = Process.GetProcessById(id))
            {
                return GetParentProcess(proc.Handle);
            }
        }

        public static Process GetParentProcess(IntPtr handle)
        {
            ProcessStructureData pbi = new ProcessStructureData();
            int returnLength;

            // Information class 0 fills the structure whose InheritedFromUniqueProcessId holds the
            // parent id. Any status other than zero means the query failed, and no parent is
            // reported.
            int status = Win32Methods.NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
            if (status != 0)
                return null;

            try
            {
                // The parent may already have exited, in which case GetProcessById throws
                // ArgumentException.
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                // not found
                return null;
            }
        }

        /// <summary>
        /// Runs the same query as GetParentProcess but returns only the id, with 0 standing for
        /// every failure: a bad status, a parent no longer running, or any exception. The parent is
        /// looked up only to check that it still runs; its Id equals the queried value.
        /// </summary>
        public static int GetParentProcessId(IntPtr handle)
        {
            ProcessStructureData pbi = new ProcessStructureData();

            try
            {
                int returnLength;

                int status = Win32Methods.NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
                if (status != 0)
                    return 0;

                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32()).Id;
            }
            catch (Exception)
            {
                // not found
            }

            return 0;
        }

        /// <summary>
        /// Falls back to a handle opened with PROCESS_QUERY_LIMITED_INFORMATION whenever the first
        /// attempt gives 0 or throws. If OpenProcess also fails, the zero handle makes the query
        /// fail, and 0 is returned.
        /// </summary>
        public static int GetParentProcessId(Process process)
        {
            int id = 0;
            try
            {
                id = GetParentProcessId(process.Handle);
            }
            catch (Exception)
            {
                // full access is refused, the limited access below is tried
            }

            if (id == 0)
            {
                IntPtr processHandle = IntPtr.Zero;
                try
                {
                    processHandle = Win32Methods.OpenProcess(Win32Methods.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)process.Id);
                    return GetParentProcessId(processHandle);
                }
                finally
                {
                    // Only the handle opened here is closed; the handle behind process.Handle
                    // belongs to the Process object.
                    if (processHandle != IntPtr.Zero)
                    {
                        Win32Methods.CloseHandle(processHandle);
                    }
                }
            }
            else
            {
                return id;
            }
        }

        /// <summary>
        /// Any failure, including a pid that is not running or a path no method in GetProcessPath
        /// can read, is logged and gives null.
        /// </summary>
        public static AppCtrlEvalInfo GetProcess(int processID)
        {
            try
            {
                LogHelper.Debug(string.Format("GetProcess() Extracting the process info for PID [{0}]", processID));
                Process proc = Process.GetProcessById(processID);

                if (proc == null)
                {
                    LogHelper.Error(string.Format("GetProcess() Process info is not extracted for PID [{0}]", processID));
                    return null;
                }

                return new AppCtrlEvalInfo()
                {
                    Pid = processID,
                    ProcessPath = GetProcessPath(proc),
                    WtsId = proc.SessionId
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error(string.Format("GetProcess() Error occured while getting the process info for PID [{0}] Error [{1}]", processID, ex.Message));
                LogHelper.Debug(string.Format("GetProcess() Error occured while getting the process info for PID [{0}] Error [{1}]", processID, ex));
            }

            return null;
        }

        /// <summary>
        /// Collects every process in session wtsID. A process that throws while its session or path
        /// is read is logged and left out, and the other processes stay in the list.
        /// </summary>
        public static List<AppCtrlEvalInfo> GetProcesses(int wtsID)
        {
            LogHelper.Info(string.Format("GetProcesses() Extracting the process infos for wts [{0}]", wtsID));
            List<AppCtrlEvalInfo> procList = new List<AppCtrlEvalInfo>();

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {
                    if (proc != null)
                    {
                        try
                        {
                            // The inner try keeps a throw from SessionId or GetProcessPath on one
                            // process from ending the loop.
                            if (proc.SessionId == wtsID)
                            {
                                procList.Add(new AppCtrlEvalInfo() { Pid = proc.Id, ProcessPath = GetProcessPath(proc), WtsId = proc.SessionId });
                            }
                        }
                        catch (Exception exp)
                        {
                            // These four names are logged at Warn and all other processes at
                            // Error; the full exception goes to Debug in both cases.
                            if (proc.ProcessName.Equals("Registry", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("System", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                            {
                                LogHelper.Warn(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, wtsID, proc.ProcessName, exp.Message));
                            }
                            else
                            {
                                LogHelper.Error(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, wtsID, proc.ProcessName, exp.Message));
                            }

                            LogHelper.Debug(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, wtsID, proc.ProcessName, exp));
                        }

                        // Each snapshot entry is disposed as soon as it is handled; the stored
                        // entry keeps no reference to the Process.
                        proc.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the snapshot itself fails or something throws inside the inner
                // catch, such as reading ProcessName. Either case ends the scan and returns the
                // entries gathered so far.
                LogHelper.Error(string.Format("GetProcesses() Error occured while getting the processes info for WTS ID [{0}] Error [{1}]", wtsID, ex.Message));
                LogHelper.Debug(string.Format("GetProcesses() Error occured while getting the processes info for WTS ID [{0}] Error [{1}]", wtsID, ex));
            }

            return procList;
        }

        /// <summary>
        /// Same scan as GetProcesses(int), but it keeps every process whose session is not 0.
        /// Per-process failures are always logged at Error, with no split by name.
        /// </summary>
        public static List<AppCtrlEvalInfo> GetNonSystemProcesses()
        {
            LogHelper.Info("GetProcesses() Extracting the non system processes");
            List<AppCtrlEvalInfo> procList = new List<AppCtrlEvalInfo>();

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {
                    if (proc != null)
                    {
                        try
                        {
                            if (proc.SessionId != 0)
                            {
                                procList.Add(new AppCtrlEvalInfo() { Pid = proc.Id, ProcessPath = GetProcessPath(proc), WtsId = proc.SessionId });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error(string.Format("GetNonSystemProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, ex.Message));
                            LogHelper.Debug(string.Format("GetNonSystemProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, ex));
                        }

                        proc.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetNonSystemProcesses() Error occured while getting the processes info Error [" + ex.Message + "]");
                LogHelper.Debug(string.Format("GetNonSystemProcesses() Error occured while getting the processes info Error [{0}]", ex));
            }

            return procList;
        }

        /// <summary>
        /// Sends a close message to the main window and kills the process only when CloseMainWindow
        /// returns false, for example when there is no main window. It does not wait for the exit,
        /// so true means the request was made, not that the process is gone.
        /// </summary>
        public static bool CloseProcess(int processID)
        {
            try
            {
                LogHelper.Warn(string.Format("CloseProcess() Extracting the process info for PID [{0}]", processID));
                Process proc = Process.GetProcessById(processID);

                if (proc == null)
                {
                    return true;
                }

                if (!proc.CloseMainWindow())
                {
                    proc.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException, thrown for instance when the process has already
                // exited, counts as success.
                return true;
            }
            catch (Exception ex)
            {
                // Other failures return false, including a pid that is not running (GetProcessById
                // throws ArgumentException) and a Kill that is denied.
                LogHelper.Error(string.Format("CloseProcess() Error occured while closing the PID [{0}] Error [{1}]", processID, ex.Message));
                LogHelper.Debug(string.Format("CloseProcess() Error occured while closing the PID [{0}] Error [{1}]", processID, ex));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the image path into a 2048-character buffer; flags 0 ask for the Win32 form, such
        /// as C:\Windows\System32\svchost.exe. A zero return is a failure and becomes an exception
        /// carrying the last Win32 error, so GetProcessPath moves on to its next method.
        /// </summary>
        private static string GetPathUsingQueryFullPath(IntPtr handle)
        {
            uint nSize = 2048;
            StringBuilder sb = new StringBuilder((int)nSize);

            if (Win32Methods.QueryFullProcessImageName(handle, 0, sb, out nSize) == 0)
            {
                throw new Exception(string.Format("Error occured while accessing the path error code [{0}]", Marshal.GetLastWin32Error()));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Opens its own handle with only PROCESS_QUERY_LIMITED_INFORMATION, which can be granted
        /// where the access behind Process.Handle is refused. The handle is closed in finally even
        /// when the path query throws.
        /// </summary>
        private static string GetProcessUsingLimitedQuery(int pid)
        {
            IntPtr processHandle = IntPtr.Zero;

            try
            {
                processHandle = Win32Methods.OpenProcess(Win32Methods.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
                return GetPathUsingQueryFullPath(processHandle);
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                {
                    Win32Methods.CloseHandle(processHandle);
                }
            }
        }

        /// <summary>
        /// Tries four methods in turn, each reached only when the one before it throws: the main
        /// module's file name, QueryFullProcessImageName on Process.Handle, the same call on a
        /// limited handle, and a WMI query of Win32_Process. When all four fail it throws, and
        /// every caller in this class catches that.
        /// </summary>
        private static string GetProcessPath(Process process)
        {
            try
            {
                // Reading MainModule requires access to the process's module list and throws when
                // that access is refused.
                return process.MainModule.FileName;
            }
            catch (Exception)
            {
                try
                {
                    return GetPathUsingQueryFullPath(process.Handle);
                }
                catch (Exception)
                {
                    try
                    {
                        return GetProcessUsingLimitedQuery(process.Id);
                    }
                    catch (Exception)
                    {
                        // The query is built from the integer pid, so only digits enter it. A row
                        // whose ExecutablePath is null is skipped, and with no usable row the
                        // method throws.
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = {0}", process.Id)))
                        using (ManagementObjectCollection processInformations = searcher.Get())
                            foreach (ManagementObject processInformation in processInformations)
                                if (processInformation["ExecutablePath"] != null)
                                {
                                    return processInformation["ExecutablePath"].ToString();
                                }

                        throw new Exception("Process path is not extracted using any method");
                    }
                }
            }
        }

        /// <summary>
        /// Lists every running process across all sessions as ProcMonitorLogInfo entries marked
        /// PROC_STARTED. It differs from GetProcesses(int) only in having no session filter and in
        /// its result type.
        /// </summary>
        public static List<ProcMonitorLogInfo> GetProcesses()
        {
            LogHelper.Info("GetProcesses() Extracting the running processes on system");
            List<ProcMonitorLogInfo> procList = new List<ProcMonitorLogInfo>();

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {
                    if (proc != null)
                    {
                        try
                        {
                            procList.Add(new ProcMonitorLogInfo()
                            {
                                Pid = proc.Id,
                                ProcessPath = GetProcessPath(proc),
                                State = PROCSTATE.PROC_STARTED,
                                SessionID = proc.SessionId
                            });
                        }
                        catch (Exception exp)
                        {
                            // Same split as in GetProcesses(int): these four names at Warn, all
                            // others at Error.
                            if( proc.ProcessName.Equals("Registry", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("System", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                            {
                                LogHelper.Warn(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp.Message));
                            } 
                            else
                            {
                                LogHelper.Error(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp.Message));
                            }

                            LogHelper.Debug(string.Format("GetProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp));
                        }

                        proc.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetProcesses() Error occured while getting the running proces info of system, Error [" + ex.Message + "]");
                LogHelper.Debug(string.Format("GetProcesses() Error occured while getting the running proces info of system, Error [{0}]", ex));
            }

            return procList;
        }

        /// <summary>
        /// Keeps processes of session 0 and of sessionID in one pass. With sessionID 0 the second
        /// test adds nothing, and only session 0 is listed.
        /// </summary>
        public static List<ProcMonitorLogInfo> GetSystemAndUserProcesses(int sessionID)
        {
            LogHelper.Info(string.Format("GetSystemAndUserProcesses() Extracting the running processes on system and user session [{0}]", sessionID));
            List<ProcMonitorLogInfo> procList = new List<ProcMonitorLogInfo>();

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {
                    if (proc != null)
                    {
                        try
                        {
                            if (proc.SessionId == 0 || proc.SessionId == sessionID)
                            {
                                procList.Add(new ProcMonitorLogInfo()
                                {
                                    Pid = proc.Id,
                                    ProcessPath = GetProcessPath(proc),
                                    State = PROCSTATE.PROC_STARTED,
                                    SessionID = proc.SessionId
                                });
                            }
                        }
                        catch (Exception exp)
                        {
                            if (proc.ProcessName.Equals("Registry", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("System", StringComparison.OrdinalIgnoreCase)
                                || proc.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                            {
                                LogHelper.Warn(string.Format("GetSystemAndUserProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp.Message));
                            }
                            else
                            {
                                LogHelper.Error(string.Format("GetSystemAndUserProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp.Message));
                            }

                            LogHelper.Debug(string.Format("GetSystemAndUserProcesses() Error occured while getting the processes info for PID [{0}] for session [{1}] name [{2}] Error [{3}]", proc.Id, proc.SessionId, proc.ProcessName, exp));
                        }

                        proc.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(string.Format("GetSystemAndUserProcesses() Error occured while getting the running proces info of system and user session [{0}], Error [{1}]", sessionID, ex.Message));
                LogHelper.Debug(string.Format("GetSystemAndUserProcesses() Error occured while getting the running proces info of system and user session [{0}], Error [{1}]", sessionID, ex));
            }

            return procList;
        }
    }
}
