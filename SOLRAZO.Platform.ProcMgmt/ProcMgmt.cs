/*
 * Implements the IProcessMgmt entry points that install the driver service, switch its features on
 * and off, and start background threads that pull logs and evaluation data from it. All state
 * lives in static LibData: IsLibraryInitialized gates most calls, the stop flags signal the worker
 * threads, and AppWhitelistRules holds one rule set per session ID. InitializeLibrary must succeed
 * first. StartAppControlMgmt then starts the evaluation thread and enables launch control, and
 * AddAppCtrlRule stores a session's rules and, while launch control is on, closes running
 * processes those rules do not allow.
 */
using SOLRAZO.Platform.Logging;
using SOLRAZO.Platform.ServiceHelper;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SOLRAZO.Platform.ProcMgmt
{
    /// <summary>
    /// The methods are explicit interface implementations, so they can only be reached through an
    /// IProcessMgmt reference, such as the one ProcMgmtFactory.LibInstance returns.
    /// </summary>
    class ProcMgmt : IProcessMgmt
    {
        #region [Library Initialization]
        /// <summary>
        /// A second call after success returns SUCCESS without touching the driver. ServiceDataObj
        /// is stored before the install attempt, so it stays set even when installation fails;
        /// UnInitializeLibrary needs it later to remove the service. The return value is the
        /// install result, or ERROR if an exception is thrown before that result is assigned.
        /// </summary>
        LibInitStatus IProcessMgmt.InitializeLibrary(ServiceData serviceData)
        {
            LogHelper.Info("Initialize() : Started initializing the ProcMgmt library");
            LibInitStatus initStatus = LibInitStatus.ERROR;
            try
            {
                // Initialize the driver only once calling second time return status as success.
                if (LibData.IsLibraryInitialized == true)
                {
                    LogHelper.Info("Initialize() : ProcMgmt Library is already initialize not re-initializing the library");
                    return LibInitStatus.SUCCESS;
                }

                // Check if serviceData is null then return error
                if (serviceData == null)
                {
                    LogHelper.Error("Initialize() : initializing of ProcMgmt library not done as service data is null");
                    return LibInitStatus.SERVICE_DATA_NULL;
                }

                // Copy the serviceData for future use
                LibData.ServiceDataObj = serviceData;

                // Everything after this depends on the install result: only SUCCESS marks the
                // library as initialized.
                initStatus = DriverServiceHelper.InstallAndStartDriverService(LibData.ServiceDataObj);

                if (initStatus == LibInitStatus.SUCCESS)
                {
                    // The flag is set before DriverControlInfoHandler runs, and that step's
                    // outcome does not change the returned status. If the step throws, the catch
                    // below still returns SUCCESS with the flag already true.
                    LibData.IsLibraryInitialized = true;

                    DriverControlInfoHandler driverControlInfoHandler = new DriverControlInfoHandler();
                    driverControlInfoHandler.ExecuteOperation();
                    LogHelper.Info("Initialize() : Finished initializing the ProcMgmt library");
                }
                else
                {
                    LogHelper.Error("Initialize() : ProcMgmt library is not initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Initialize() Error occured while initializing the library [" + ex.Message + "]");
                LogHelper.Debug(string.Format("Initialize() Error occured while initializing the library [{0}]", ex));
            }

            return initStatus;
        }

        /// <summary>
        /// Returns SUCCESS at once when the library is not initialized. Otherwise the three stop
        /// flags are raised before the driver features are disabled. If disabling fails, the flags
        /// stay raised, IsLibraryInitialized remains true and DRIVER_FEATURE_NOT_DISABLED is
        /// returned.
        /// </summary>
        LibUnInitStatus IProcessMgmt.UnInitializeLibrary()
        {
            LogHelper.Info("UnInitialize() : Started un-initializing the ProcMgmt library");
            LibUnInitStatus status = LibUnInitStatus.ERROR;

            try
            {
                // Check if library is not initialized then return success
                if (LibData.IsLibraryInitialized == true)
                {
                    // Check if serviceData is null then return error
                    if (LibData.ServiceDataObj == null)
                    {
                        LogHelper.Error("UnInitialize() : un-initializing of ProcMgmt library not done as no service data present.");
                        return LibUnInitStatus.SERVICE_DATA_NULL;
                    }

                    // Disable all the feature of ProcMgmt driver
                    FeatureControlHandler featureControlHandler = new FeatureControlHandler();

                    // Stop log download event
                    LibData.IsStopLogEvent = true;

                    // Stop App ctrl eval info event
                    LibData.IsStopAppCtrlEvalEvent = true;

                    // Stop process monitoring event
                    LibData.IsStopProcMonitorLogEvent = true;

                    // The driver service is removed only after every feature has been disabled.
                    if (featureControlHandler.ExecuteOperation(FeaturesEnum.DISABLE_ALL))
                    {
                        // Sleep and stop driver service
                        System.Threading.Thread.Sleep(5000);

                        // If removal does not report SUCCESS, the library stays marked as
                        // initialized and the session rules are kept, so a later call runs the
                        // whole sequence again.
                        status = DriverServiceHelper.UnInstallDriverService(LibData.ServiceDataObj);

                        if (status == LibUnInitStatus.SUCCESS)
                        {
                            LibData.IsLibraryInitialized = false;

                            // Dropping all session rules means a re-initialized library starts
                            // with an empty AppWhitelistRules, and each session needs
                            // AddAppCtrlRule again.
                            LibData.AppWhitelistRules.Clear();

                            LogHelper.Info("UnInitialize() : Finished un-initializing the ProcMgmt library");
                        }
                    }
                    else
                    {
                        LogHelper.Error("UnInitialize() : Error occured while disabling the all feature of ProcMgmt driver");
                        return LibUnInitStatus.DRIVER_FEATURE_NOT_DISABLED;
                    }
                }
                else
                {
                    LogHelper.Info("UnInitialize() : ProcMgmt library is already uninitialized");
                    return LibUnInitStatus.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("UnInitialize() Error occured while un-initializing the library " + ex.Message);
                LogHelper.Debug(string.Format("UnInitialize() Error occured while un-initializing the library {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Unlike most entry points, this one has no try/catch, so exceptions from the handler or
        /// from starting the thread reach the caller. IsStopLogEvent is cleared first, which
        /// withdraws any stop request left by an earlier UnInitializeLibrary before the new thread
        /// starts.
        /// </summary>
        bool IProcessMgmt.StartAppCtrlLogCollection(BlockingCollection<AppCtrlLogInfo> appCtrlLogInfoBlock)
        {
            LogHelper.Info("StartAppCtrlLogCollection() : Starting the application control log collection feature...");
            bool status = false;

            // Check if library is not initialized then return fail
            if (LibData.IsLibraryInitialized == true)
            {
                LibData.IsStopLogEvent = false;

                int trialCount = 0;

                // Makes up to TRIAL_NUMBER (10) attempts. Each failure calls UnInitialize on the
                // handler and sleeps TRIAL_SLEEP_TIME (3000 ms), including after the tenth
                // attempt, so a complete failure takes about 30 s before returning false.
                do
                {
                    trialCount++;

                    if (AppCtrlLogInfoHandler.Initialize())
                    {
                        // Enable the log collection flag
                        LibData.IsLogCollectionEnabled = true;

                        // Set blocking collection object as global for future referrence
                        LibData.AppCtrlLogInfoBlock = appCtrlLogInfoBlock;

                        LogHelper.Info("StartAppCtrlLogCollection() : Starting the app ctrl log collection thread");
                        // Start the thread to download the log
                        System.Threading.Thread thrLogGet = new System.Threading.Thread(() => new AppCtrlLogInfoHandler().DownloadAppCtrlLogInfo())
                        {
                            Priority = System.Threading.ThreadPriority.Highest,
                            IsBackground = true
                        };

                        // A background thread does not keep the host process alive. Each
                        // successful call starts one more download thread with its own handler
                        // instance.
                        thrLogGet.Start();

                        status = true;

                        return status;
                    }

                    // Finish the app ctrl log info handle 
                    AppCtrlLogInfoHandler.UnInitialize();
                    LogHelper.Info(string.Format("StartAppCtrlLogCollection() : Trial-[{0}]: Sleeping for next [{1} sec]. Failed to start app ctrl log collection.",
                        trialCount, Constants.TRIAL_SLEEP_TIME / 1000));
                    System.Threading.Thread.Sleep(Constants.TRIAL_SLEEP_TIME);

                } while (trialCount < Constants.TRIAL_NUMBER);

            }
            else
            {
                LogHelper.Error("StartAppCtrlLogCollection() : ProcMgmt Library is not initialized");
            }
            return status;
        }

        /// <summary>
        /// The evaluation thread is started before the driver feature is enabled, and the method
        /// returns true only when both steps succeed. If enabling the feature fails,
        /// IsStopAppCtrlEvalEvent is raised to wind down the thread just started, and false is
        /// returned.
        /// </summary>
        bool IProcessMgmt.StartAppControlMgmt()
        {
            LogHelper.Info("StartAppControlMgmt() : Started the enabling the process launch control mgmt");
            bool status = false;

            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    // StartAppCtrlEvalInfo can block for about 30 s. False here means all ten
                    // attempts failed, and the driver feature is never touched.
                    if (StartAppCtrlEvalInfo() == true)
                    {

                        // Enable the process launch control feature of driver
                        FeatureControlHandler featureControlHandler = new FeatureControlHandler();

                        if (featureControlHandler.ExecuteOperation(FeaturesEnum.ENABLE_PROCESS_LAUNCH_CONTROL))
                        {
                            // AddAppCtrlRule reads this flag to decide whether to close running
                            // processes that its new rules do not allow.
                            LibData.IsProcessLaunchControlEnabled = true;
                            LogHelper.Info("StartAppControlMgmt() : Finshed the enabling the process launch control mgmt");
                            return true;
                        }
                        else
                        {
                            LogHelper.Error("StartAppControlMgmt() : Error occured while enabling the process contoral feature of driver");

                            LibData.IsStopAppCtrlEvalEvent = true;
                        }
                    }
                }
                else
                {
                    LogHelper.Error("StartAppControlMgmt() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("StartAppControlMgmt() Error occured while enabling the process control managament " + ex.Message);
                LogHelper.Debug(string.Format("StartAppControlMgmt() Error occured while enabling the process control managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// The flags change only after the driver confirms the feature is off; on failure both keep
        /// their values and false is returned. Session rules are kept, so a later
        /// StartAppControlMgmt works with the existing AppWhitelistRules.
        /// </summary>
        bool IProcessMgmt.StopAppControlMgmt()
        {
            LogHelper.Info("StopAppControlMgmt() : Started the disabling the process launch control mgmt");
            bool status = false;

            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    // Disable the process launch control feature of driver
                    FeatureControlHandler featureControlHandler = new FeatureControlHandler();

                    if (featureControlHandler.ExecuteOperation(FeaturesEnum.DISABLE_PROCESS_LAUNCH_CONTROL))
                    {
                        LibData.IsProcessLaunchControlEnabled = false;
                        LibData.IsStopAppCtrlEvalEvent = true;
                        LogHelper.Info("StopAppControlMgmt() : Finshed the disabling the process launch control mgmt");
                        return true;
                    }
                    else
                    {
                        LogHelper.Error("StopAppControlMgmt() : Error occured while disabling the process contoral feature of driver");
                    }
                }
                else
                {
                    LogHelper.Info("StopAppControlMgmt() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("StopAppControlMgmt() Error occured while disabling the process control managament " + ex.Message);
                LogHelper.Debug(string.Format("StopAppControlMgmt() Error occured while disabling the process control managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Replaces, rather than merges, the rule set for one session ID; -1 is accepted and, in
        /// CloseRunningProcess, covers all non-system processes. A null list returns false and an
        /// empty list returns true. Both cases return before the initialization check and leave
        /// stored rules unchanged, so an empty list cannot clear a session; RemoveAppCtrlRule does
        /// that.
        /// </summary>
        bool IProcessMgmt.AddAppCtrlRule(int wtsID, System.Collections.Generic.List<WhitelistRule> rules)
        {
            LogHelper.Info(string.Format("AddAppCtrlRule() : Started syncying the rule for the session ID [{0}]", wtsID));
            // If rule is null then error
            if (rules == null)
            {
                LogHelper.Warn(string.Format("AddAppCtrlRule() : Rule is null for the session ID [{0}]", wtsID));
                return false;
            }

            // If rules count is less than or equal to zero then return true no work to do.
            if (rules.Count <= 0)
            {
                LogHelper.Warn(string.Format("AddAppCtrlRule() : No rule defined for the session ID [{0}]", wtsID));
                return true;
            }

            bool status = false;
            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    // Only values below -1 are refused, so both 0 and -1 pass.
                    if (wtsID < -1)
                    {
                        LogHelper.Error(string.Format("AddAppCtrlRule() : WTS ID is not valid [{0}] it should be positive value.", wtsID));
                        return status;
                    }

                    // The rules are still stored when launch control is off; only the closing of
                    // running processes further down is skipped.
                    if (LibData.IsProcessLaunchControlEnabled == false)
                    {
                        LogHelper.Error(string.Format("AddAppCtrlRule() : process launch control is not enabled, whitelist rule will be saved for WTS ID [{0}] but not applied", wtsID));
                    }

                    // The remove and the TryAdd below are separate operations on the
                    // ConcurrentDictionary. If another thread inserts the same key between them,
                    // TryAdd fails and false is returned.
                    if (LibData.AppWhitelistRules.ContainsKey(wtsID))
                    {
                        AppWhitelistRule whitelistRule;
                        if (LibData.AppWhitelistRules.TryRemove(wtsID, out whitelistRule) == false)
                        {
                            LogHelper.Error(string.Format("AddAppCtrlRule() : Error occured while removing the existing rule for the WTS ID [{0}]", wtsID));
                            return status;
                        }
                    }

                    // A fresh object with EvaluateRule set to true replaces the old one, so
                    // re-adding rules also undoes an earlier PauseAppControlMgmt for that session.
                    AppWhitelistRule whitelistRuleObj = new AppWhitelistRule()
                    {
                        Rules = new System.Collections.Generic.List<WhitelistRule>(),
                        EvaluateRule = true,
                        WtsID = wtsID
                    };

                    // The caller's list is copied into a new list, so later changes to that list
                    // do not alter the stored set. The WhitelistRule objects themselves are shared
                    // references.
                    whitelistRuleObj.Rules.AddRange(rules);

                    if (LibData.AppWhitelistRules.TryAdd(wtsID, whitelistRuleObj))
                    {
                        LogHelper.Info(string.Format("AddAppCtrlRule() : Successfully added the whitelist rule for the WTS ID [{0}]", wtsID));

                        // CloseRunningProcess runs inside the try block. An exception there is
                        // logged and the method returns false, even though the rules have already
                        // been stored.
                        if (LibData.IsProcessLaunchControlEnabled == true)
                        {
                            // If rule added successfully then start closing the running process which are not evaluated previously
                            CloseRunningProcess(wtsID, whitelistRuleObj);
                        }

                        return true;
                    }
                    else
                    {
                        LogHelper.Error(string.Format("AddAppCtrlRule() : Error occured while adding the rule for the WTS ID [{0}]", wtsID));
                    }
                }
                else
                {
                    LogHelper.Error("AddAppCtrlRule() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("AddAppCtrlRule() Error occured while adding the process control managament " + ex.Message);
                LogHelper.Debug(string.Format("AddAppCtrlRule() Error occured while adding the process control managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Removes the stored rule set for the session and returns false when no set exists for
        /// that ID. Processes that are already running are left alone.
        /// </summary>
        bool IProcessMgmt.RemoveAppCtrlRule(int wtsID)
        {
            LogHelper.Info(string.Format("RemoveAppCtrlRule() : Started syncying the rule for the session ID [{0}]", wtsID));

            bool status = false;

            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    if (wtsID < -1)
                    {
                        LogHelper.Error(string.Format("RemoveAppCtrlRule() : WTS ID is not valid [{0}] it should be positive value.", wtsID));
                        return status;
                    }

                    AppWhitelistRule ruleObj;
                    if (LibData.AppWhitelistRules.TryRemove(wtsID, out ruleObj))
                    {
                        LogHelper.Info(string.Format("RemoveAppCtrlRule() : Successfully removed the whitelist rule for the WTS ID [{0}]", wtsID));
                        return true;
                    }
                    else
                    {
                        LogHelper.Error(string.Format("RemoveAppCtrlRule() : Error occured while removing the rule for the WTS ID [{0}]", wtsID));
                    }
                }
                else
                {
                    LogHelper.Error("RemoveAppCtrlRule() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("RemoveAppCtrlRule() Error occured while adding the process control managament " + ex.Message);
                LogHelper.Debug(string.Format("RemoveAppCtrlRule() Error occured while adding the process control managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Sets EvaluateRule to false on the stored object in place instead of replacing it, and
        /// returns false when the session has no entry. Only the exact key given is affected, so
        /// pausing -1 leaves entries stored under real session IDs unchanged.
        /// </summary>
        bool IProcessMgmt.PauseAppControlMgmt(int wtsID)
        {
            LogHelper.Info(string.Format("PauseAppControlMgmt() : Started pausing the application whitelist evaluation for the session ID [{0}]", wtsID));

            bool status = false;

            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    if (wtsID < -1)
                    {
                        LogHelper.Error(string.Format("PauseAppControlMgmt() : WTS ID is not valid [{0}] it should be positive value.", wtsID));
                        return status;
                    }

                    AppWhitelistRule ruleObj;
                    if (LibData.AppWhitelistRules.TryGetValue(wtsID, out ruleObj))
                    {
                        if (ruleObj == null)
                        {
                            LogHelper.Error(string.Format("PauseAppControlMgmt() : App whitelist rule is null for WTS ID [{0}]", wtsID));
                        }
                        else
                        {
                            ruleObj.EvaluateRule = false;
                            status = true;
                            LogHelper.Info(string.Format("PauseAppControlMgmt() : App whitelist is paused for WTS ID [{0}]", wtsID));
                        }
                    }
                    else
                    {
                        LogHelper.Error(string.Format("PauseAppControlMgmt() : Appwhitelist rule not exist for the WTS ID [{0}]", wtsID));
                    }
                }
                else
                {
                    LogHelper.Error("PauseAppControlMgmt() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PauseAppControlMgmt() Error occured while pausing the app whitelist managament " + ex.Message);
                LogHelper.Debug(string.Format("PauseAppControlMgmt() Error occured while pausing the app whitelist managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Works like PauseAppControlMgmt, setting EvaluateRule back to true on the existing
        /// object. It does not run CloseRunningProcess again for processes started while the
        /// session was paused.
        /// </summary>
        bool IProcessMgmt.ResumeAppControlMgmt(int wtsID)
        {
            LogHelper.Info(string.Format("ResumeAppControlMgmt() : Started resuming the application whitelist evaluation for the session ID [{0}]", wtsID));

            bool status = false;

            try
            {
                // Check if library is initialized
                if (LibData.IsLibraryInitialized == true)
                {
                    if (wtsID < -1)
                    {
                        LogHelper.Error(string.Format("ResumeAppControlMgmt() : WTS ID is not valid [{0}] it should be positive value.", wtsID));
                        return status;
                    }

                    AppWhitelistRule ruleObj;
                    if (LibData.AppWhitelistRules.TryGetValue(wtsID, out ruleObj))
                    {
                        if (ruleObj == null)
                        {
                            LogHelper.Error(string.Format("ResumeAppControlMgmt() : App whitelist rule is null for WTS ID [{0}]", wtsID));
                        }
                        else
                        {
                            ruleObj.EvaluateRule = true;
                            status = true;
                            LogHelper.Info(string.Format("ResumeAppControlMgmt() : App whitelist is resumed for WTS ID [{0}]", wtsID));
                        }
                    }
                    else
                    {
                        LogHelper.Error(string.Format("ResumeAppControlMgmt() :Appwhitelist rule not exist for the WTS ID [{0}]", wtsID));
                    }
                }
                else
                {
                    LogHelper.Error("ResumeAppControlMgmt() : ProcMgmt library is noy initialized");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("ResumeAppControlMgmt() Error occured while resuming the app whitelist managament " + ex.Message);
                LogHelper.Debug(string.Format("ResumeAppControlMgmt() Error occured while resuming the app whitelist managament {0}", ex));
            }

            return status;
        }

        /// <summary>
        /// Evaluates each running process in scope against the given rule set and closes those it
        /// does not allow. Session -1 covers all non-system processes; any other ID covers only
        /// that session's processes. It is called only from AddAppCtrlRule, and only while launch
        /// control is enabled.
        /// </summary>
        void CloseRunningProcess(int wtsID, AppWhitelistRule appWhitelistRule)
        {
            System.Collections.Generic.List<AppCtrlEvalInfo> appCtrlEvalInfo = null;
            if (wtsID == -1)
            {
                appCtrlEvalInfo = ProcessHelper.GetNonSystemProcesses();
                if (appCtrlEvalInfo != null)
                    appCtrlEvalInfo = appCtrlEvalInfo.OrderByDescending(x => x.WtsId).ToList();
            }
            else
            {
                appCtrlEvalInfo = ProcessHelper.GetProcesses(wtsID);
            }

            if (appCtrlEvalInfo == null || appCtrlEvalInfo.Count <= 0)
            {
                LogHelper.Info(string.Format("No process information is extracted based on the wts id [{0}]", wtsID));
            }

            // prevWtsId caches the last session looked up, so the username query runs once for
            // each run of equal WtsId values. For sessions 3, 3, 1, 1 it runs twice: 3 differs
            // from the initial -1, and 1 differs from 3.
            int prevWtsId = -1;
            UserInfo userInfo = null;

            // One evaluator serves every process; it only turns a matched rule into an action and
            // a reason code.
            IRuleEvaluator ruleEvaluator = new AppPathEvaluator();

            foreach (AppCtrlEvalInfo appCtrlEvalInfoObj in appCtrlEvalInfo)
            {
                if (prevWtsId != appCtrlEvalInfoObj.WtsId)
                {
                    userInfo = GenericHelper.GetUsernameBySessionId(appCtrlEvalInfoObj.WtsId, false);
                    prevWtsId = appCtrlEvalInfoObj.WtsId;
                }

                // AppCtrlEvalHelper chooses the matching rule for the process; null means no rule
                // in the set matched.
                WhitelistRule whiteListRule = AppCtrlEvalHelper.GetWhitelistRule(appWhitelistRule, appCtrlEvalInfoObj);

                RuleResult ruleResult = null;
                // When no rule matches, the process is blocked with NO_RULE_MATCHED, so anything
                // not explicitly allowed gets closed.
                if (whiteListRule == null)
                {
                    ruleResult = new RuleResult()
                    {
                        Action = ACTION.BLOCK_EXECUTION,
                        ReasonCode = REASONCODE.NO_RULE_MATCHED
                    };
                }
                else
                {
                    ruleResult = ruleEvaluator.EvaluateResult(whiteListRule, appCtrlEvalInfoObj);
                }


                // Only ALLOW_EXECUTION skips the process; BLOCK_EXECUTION and REPORTED_MODE both
                // reach the close branch.
                if (ruleResult.Action == ACTION.ALLOW_EXECUTION)
                {
                    LogHelper.Debug(string.Format("ALLOWED process from execution [{0}] [{1}]", appCtrlEvalInfoObj.WtsId, appCtrlEvalInfoObj.ProcessPath));
                    continue;
                }
                else
                {
                    LogHelper.Info(string.Format("BLOCKED process from execution [{0}] [{1}] [{2}]", appCtrlEvalInfoObj.WtsId, userInfo.Username, appCtrlEvalInfoObj.ProcessPath));
                    // A log entry is queued only when the close succeeds and log collection has
                    // been started. AppCtrlLogInfoBlock is the collection that was passed to
                    // StartAppCtrlLogCollection.
                    if (ProcessHelper.CloseProcess(appCtrlEvalInfoObj.Pid))
                    {
                        // If log collection is enabled the do add logInfo to queue
                        if (LibData.IsLogCollectionEnabled == true)
                        {
                            // Datetime comes from DateTime.Now.ToString(), so its format follows
                            // the current culture.
                            LibData.AppCtrlLogInfoBlock.Add(new AppCtrlLogInfo()
                            {
                                Datetime = DateTime.Now.ToString(),
                                Pid = appCtrlEvalInfoObj.Pid,
                                ReasonCode = ruleResult.ReasonCode,
                                Action = ruleResult.Action,
                                ProcessPath = appCtrlEvalInfoObj.ProcessPath,
                                Wtsid = appCtrlEvalInfoObj.WtsId,
                                Username = userInfo.Username,
                                Domain = userInfo.DomainName,
                                ParentPID = appCtrlEvalInfoObj.ParentPID
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same retry pattern as StartAppCtrlLogCollection: it clears the stop flag, tries
        /// AppCtrlEvalInfoHandler.Initialize up to 10 times with a 3000 ms sleep after each
        /// failure, and starts one background download thread on the first success. If every
        /// attempt fails, it returns false after about 30 s.
        /// </summary>
        bool StartAppCtrlEvalInfo()
        {
            LibData.IsStopAppCtrlEvalEvent = false;

            int trialCount = 0;
            do
            {
                trialCount++;

                if (AppCtrlEvalInfoHandler.Initialize())
                {
                    LogHelper.Info("StartAppCtrlEvalInfo() : Starting the app ctrl eval info collection thread");
                    // Start the thread to download the info for further procssing
                    System.Threading.Thread thr = new System.Threading.Thread(() => new AppCtrlEvalInfoHandler().DownloadAppCtrlEvalInfo())
                    {
                        Priority = System.Threading.ThreadPriority.Highest,
                        IsBackground = true
                    };

                    thr.Start();

                    return true;
                }

                AppCtrlEvalInfoHandler.UnInitialize();
                LogHelper.Info(string.Format("StartAppCtrlEvalInfo() : Trial-[{0}]: Sleeping for next [{1} sec]. Failed to start app ctrl evaluation info collection.",
                    trialCount, Constants.TRIAL_SLEEP_TIME / 1000));
                System.Threading.Thread.Sleep(Constants.TRIAL_SLEEP_TIME);

            } while (trialCount < Constants.TRIAL_NUMBER);

            return false;
        }

        /// <summary>
        /// Enables the driver's process-monitoring feature first, then retries
        /// ProcMonitorLogInfoHandler.Initialize in the same way as the other start methods. The
        /// caller's collection is stored in LibData only after a successful Initialize, and there
        /// is no try/catch around any of it.
        /// </summary>
        bool IProcessMgmt.StartProcMonitorLogCollection(BlockingCollection<ProcMonitorLogInfo> procMonitorLogInfo)
        {
            LogHelper.Info("StartProcMonitorLogCollection() : Starting the process monitoring log collection feature...");
            bool status = false;

            // Check if library is not initialized then return fail
            if (LibData.IsLibraryInitialized == true)
            {
                // Enable the proc monitoring collection
                FeatureControlHandler featureControlHandler = new FeatureControlHandler();

                if (featureControlHandler.ExecuteOperation(FeaturesEnum.ENABLE_PROCESS_MONITORING))
                {
                    // The stop flag is cleared only once the feature is enabled; a failed enable
                    // raises it in the else branch instead.
                    LibData.IsStopProcMonitorLogEvent = false;

                    int trialCount = 0;

                    do
                    {
                        trialCount++;

                        if (ProcMonitorLogInfoHandler.Initialize())
                        {
                            // Set blocking collection object as global for future referrence
                            LibData.ProcMonitorLogInfoBlock = procMonitorLogInfo;

                            LogHelper.Info("StartProcMonitorLogCollection() : Starting the process monitor log collection thread");
                            // Start the thread to download the log
                            System.Threading.Thread thrProcLogGet = new System.Threading.Thread(() => new ProcMonitorLogInfoHandler().DownloadProcMonitorLogInfo())
                            {
                                Priority = System.Threading.ThreadPriority.Highest,
                                IsBackground = true
                            };

                            thrProcLogGet.Start();

                            status = true;

                            return status;
                        }

                        // Finish the proc monitor log info handle 
                        ProcMonitorLogInfoHandler.UnInitialize();
                        LogHelper.Info(string.Format("StartProcMonitorLogCollection() : Trial-[{0}]: Sleeping for next [{1} sec]. Failed to start process monitor log collection.",
                            trialCount, Constants.TRIAL_SLEEP_TIME / 1000));
                        System.Threading.Thread.Sleep(Constants.TRIAL_SLEEP_TIME);

                    } while (trialCount < Constants.TRIAL_NUMBER);
                }
                else
                {
                    LogHelper.Error("StartAppControlMgmt() : Error occured while enabling the process monitoring feature of driver");

                    LibData.IsStopProcMonitorLogEvent = true;
                }
            }
            else
            {
                LogHelper.Error("StartProcMonitorLogCollection() : ProcMgmt Library is not initialized");
            }
            return status;
        }

        /// <summary>
        /// IsStopProcMonitorLogEvent is raised only after the driver confirms the feature is
        /// disabled; on failure the flag is left as it was and false is returned.
        /// </summary>
        bool IProcessMgmt.StopProcMonitorLogCollection()
        {
            LogHelper.Info("StopProcMonitorLogCollection() : Stopping the process monitoring log collection feature...");
            bool status = false;

            // Check if library is not initialized then return fail
            if (LibData.IsLibraryInitialized == true)
            {
                // Disable the proc monitoring collection
                FeatureControlHandler featureControlHandler = new FeatureControlHandler();

                if (featureControlHandler.ExecuteOperation(FeaturesEnum.DISABLE_PROCESS_MONITORING))
                {
                    LibData.IsStopProcMonitorLogEvent = true;
                    LogHelper.Info("StopProcMonitorLogCollection() : Finshed the disabling the process launch control mgmt");
                    return true;
                }
                else
                {
                    LogHelper.Error("StopProcMonitorLogCollection() : Error occured while disabling the process monitoring feature of driver");
                }
            }
            else
            {
                LogHelper.Error("StopProcMonitorLogCollection() : ProcMgmt Library is not initialized");
            }
            return status;
        }

        /// <summary>
        /// Passes straight through to ProcessHelper and, unlike most entry points, does not check
        /// IsLibraryInitialized.
        /// </summary>
        System.Collections.Generic.List<ProcMonitorLogInfo> IProcessMgmt.GetProcesses()
        {
            return ProcessHelper.GetProcesses();
        }

        /// <summary>
        /// Also has no initialization check; ProcessHelper does the selection by session ID.
        /// </summary>
        System.Collections.Generic.List<ProcMonitorLogInfo> IProcessMgmt.GetSystemAndUserProcesses(int userSessionID)
        {
            return ProcessHelper.GetSystemAndUserProcesses(userSessionID);
        }

        #endregion
    }
}
