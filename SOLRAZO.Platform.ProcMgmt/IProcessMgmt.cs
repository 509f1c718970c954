using SOLRAZO.Platform.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;


namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// As implemented by ProcMgmt, InitializeLibrary is idempotent: a second call returns SUCCESS
    /// without reinstalling. UnInitializeLibrary returns SUCCESS when nothing is initialized. The
    /// start, stop, rule, pause and resume calls return false before initialization. AddAppCtrlRule
    /// checks its list first: null gives false and an empty list gives true, even when
    /// uninitialized. A wtsID of -1 is accepted and means all non-system processes when running
    /// processes are closed, while values below -1 are rejected. GetProcesses and
    /// GetSystemAndUserProcesses do no initialization check.
    /// </summary>
    public interface IProcessMgmt
    {
        /// <summary>
        /// Load the ProcessMgmt library, registers for IOCTL, initializing required variables.
        /// Must be called first before carrying out any operations using ProcMgmt library file  
        /// </summary>
        /// <param name="serviceData">ServiceData instance, it specifies Operating System </param>
        /// <returns>LibInitStatus, ERROR or SUCCESS</returns>
        LibInitStatus InitializeLibrary(ServiceData serviceData);

        /// <summary>
        /// Must be called as last to unload the ProcessMgmt library.
        /// Must be call once every other operations related to library completed.
        /// It deregisters from IOCTL and free other resources used by library
        /// </summary>
        /// <returns>LibUnInitStatus, ERROR or SUCCESS</returns>
        LibUnInitStatus UnInitializeLibrary();

        /// <summary>
        /// When AppControl feature is enabled in Drivers, ProcessMgmt driver will start sending log info
        /// i.e., process launch information to users space library continously via IOCTL.
        /// So library should call 'StartAppCtrlLogCollection' continously to start IOCTL.
        /// Library will pass a blocking concurrent queue to which all the log info sent by driver need to add.
        /// Blocking concurrent queue introduced to increase performance. 
        /// Blocking concurrent queue has synchronization logic internally to handle concurrency issues.
        /// This blocking call will be unblocked when 'CancelAppCtrlLogCollection' method called.
        /// </summary>
        /// <returns>True, If app log collection start success</returns>
        bool StartAppCtrlLogCollection(BlockingCollection<AppCtrlLogInfo> appCtrlLogInfoBlock);

        /// <summary>
        /// When AppControl feature is enabled in Drivers, ProcessMgmt driver will stop sending log info
        /// i.e., process launch information to users space library. So driver will require
        /// the confirmation for evaluation to be carried out within driver in evaluation module.
        /// so library should call 'StartAppControlMgmt' to start registering IOCTL.
        /// Library will pass ioctl timeout options to driver while starting the operation.
        /// This blocking call will be unblocked when 'StopAppControlMgmt' method invoked.
        /// </summary>
        /// <returns>Success/Failure, based on the start operations in driver</returns>
        bool StartAppControlMgmt();

        /// <summary>
        /// This method raise an event via. IOCTL INVOKE_CANCEL to unblock
        /// 1) Any blocking call to 'GetAppEvalInfo' method invoked from driver evaluation module.
        /// 2) Unblock the blocking call to 'StartAppControlMgmt'
        /// 3) Deregister the IOCTL INVOKE_CANCEL.
        /// This method usually called during AppControlManagement driver disable or when user want to stop
        /// the application control functionality in driver.
        /// Apart from that, this method also invoked when 'UnInitializeLibrary' method called.
        /// So library should call 'StopAppControlMgmt' to stop registering IOCTL.
        /// </summary>
        /// <returns>Success/Failure, based on the stop operations in driver</returns>
        bool StopAppControlMgmt();

        /// <summary>
        /// Send AppControl Rule to driver to perform control, which Processes can start,
        /// i.e., executed in System
        /// </summary>
        /// <param name="wtsID">WTS session ID of process trying to execute</param>
        /// <param name="rules">List of white list rules </param>
        /// <returns>True, if add rule succeeds, sends rule to driver.
        /// Else returns false.</returns>
        bool AddAppCtrlRule(int wtsID, List<WhitelistRule> rules);

        /// <summary>
        /// Remove exiting already sent rule to driver
        /// </summary>
        /// <param name="wtsID">WTS session ID of process trying to execute</param>
        /// <returns>True, if remove rule succeeds, sends remove rule sig to driver.
        /// Else returns false.</returns>
        bool RemoveAppCtrlRule(int wtsID);

        /// <summary>
        /// Pause the application control functionality for particular session. 
        /// Processes can start normally for this session, evaluation won't be performed.
        /// </summary>
        /// <param name="wtsID">WTS session ID of process trying to execute</param>
        /// <returns>True, if pause app control succeeds, pause evaluation for session, 
        /// Else returns false.</returns>
        bool PauseAppControlMgmt(int wtsID);

        /// <summary>
        /// Resume the application control functionality for particular session which is paused
        /// before. Processes starting for this session, evaluation will be performed.
        /// </summary>
        /// <param name="wtsID">WTS session ID of process trying to execute</param>
        /// <returns>True, if resume app control succeeds, pause evaluation for session, 
        /// Else returns false.</returns>
        bool ResumeAppControlMgmt(int wtsID);

        /// <summary>
        /// When ProcessMonitoring feature is enabled in Drivers, ProcessMgmt driver will start sending
        /// all processes currently executing in system when invoked first time. And sends all 
        /// process which are started and sotpped after that instance.
        /// 
        /// So library should call 'StartProcMonitorLogCollection' continously to start IOCTL.
        /// Library will pass a blocking concurrent queue to which all the processes send by 
        /// driver need to be added. Blocking concurrent queue introduced to increase performance. 
        /// Blocking concurrent queue has synchronization logic internally to handle concurrency issues.
        /// This blocking call will be unblocked when 'StopProcMonitorLogCollection' method is called.
        /// </summary>
        /// <param name="procMonitorLogInfo">blocking concurrent queue is passed which will holds all 
        /// process info send by driver.</param>
        /// <returns>True, If app proc monitor log collection starts</returns>
        bool StartProcMonitorLogCollection(BlockingCollection<ProcMonitorLogInfo> procMonitorLogInfo);

        /// <summary>
        /// This method raise an event INVOKE_PROC_MONITOR_CANCEL via. IOCTL unblock the blocking call 
        /// 'StartProcMonitorLogCollection' method.
        /// So library should call 'StopProcMonitorLogCollection' to cancel process monitoring. 
        /// </summary>
        /// <returns>True, if StopProcMonitorLogCollection method success.</returns>
        bool StopProcMonitorLogCollection();

        /// <summary>
        /// Get the processes currently executing across all user sessions in System.
        /// </summary>
        List<ProcMonitorLogInfo> GetProcesses();

        /// <summary>
        /// Get the processes currently executing under System and user session matching with 
        /// userSessionID.
        /// </summary>
        /// <param name="userSessionID">session ID of users</param>
        /// <returns>if success returns list of processes info</returns>
        List<ProcMonitorLogInfo> GetSystemAndUserProcesses(int userSessionID);

    }
    
    /// <summary>
    /// ERROR is 0, so default(LibInitStatus) reads as ERROR. It is also what callers get when
    /// initialization throws before the driver install sets a status. SERVICE_DATA_NULL is the only
    /// other value set directly in ProcMgmt.
    /// </summary>
    public enum LibInitStatus
    {
        ERROR = 0,
        SUCCESS,
        SERVICE_DATA_NULL,
        SERVICE_DATA_INCORRECT,
        DRIVER_NOT_INSTALLED,
    }

    /// <summary>
    /// ERROR is 0 and is returned when uninitialization throws. SERVICE_DATA_NULL and
    /// DRIVER_FEATURE_NOT_DISABLED are set directly in ProcMgmt. Any other value is whatever the
    /// driver service uninstall returned.
    /// </summary>
    public enum LibUnInitStatus
    {
        ERROR = 0,
        SUCCESS,
        SERVICE_DATA_NULL,
        SERVICE_DATA_INCORRECT,
        DRIVER_NOT_UNINSTALLED,
        DRIVER_FEATURE_NOT_DISABLED,
    }

    /// <summary>
    /// ALLOWED_LIST is 0, so a default-initialized field of this type reads as ALLOWED_LIST.
    /// </summary>
    public enum RuleEvaluationOrder
    {
        ALLOWED_LIST = 0,
        BLOCKED_LIST,
    }


} 
