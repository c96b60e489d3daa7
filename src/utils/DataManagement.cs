/*
 * Holds the licence workflow state in one lazily created instance behind static properties, and
 * runs each licence action on a new thread. A License_* or Proxy_* call returns early if a run has
 * already flagged itself busy; otherwise it stores its inputs on the instance and starts
 * OnLicenseManagement with the action. That worker flags itself busy and raises
 * LicenseManagementEvent before the work and again with the final result. It calls
 * LicenseManagement and turns its return values into licence and key status. A licence about to
 * expire queues a balloon reason, which NextBalloon hands out once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System;
using System.Windows.Forms;
using System.Timers;

namespace dalnenix.lc.utils
{
    /// <summary>
    /// Payload for LicenseManagementEvent handlers: a result code plus an object. The code in this
    /// class leaves the object null.
    /// </summary>
    class NotificationEventArgs : EventArgs
    {
        private LCResult result;
        private object dataObject;

        /// <summary>
        /// Builds a new instance on every read, so a caller can set Result on it without touching
        /// anyone else's. Result starts as LCERR_SUCCESSFUL and DataObject as null.
        /// </summary>
        public static NotificationEventArgs Empty
        {
            get
            {
                NotificationEventArgs evt = new NotificationEventArgs();
                evt.Result = LCResult.LCERR_SUCCESSFUL;
                evt.DataObject = null;
                return evt;
            }
        }

        public LCResult Result
        {
            set
            {
                this.result = value;
            }

            get
            {
                return this.result;
            }
        }

        public object DataObject
        {
            set
            {
                this.dataObject = value;
            }
            get
            {
                return this.dataObject;
            }
        }
    }

    class DataManagement
    {
        /// <summary>
        /// Action codes for OnLicenseManagement. StartUp is 1 and each later member counts up by
        /// one from it. The value is also passed as the first argument when the event is raised.
        /// </summary>
        public enum eActionType
        {
            None = 0,
            StartUp = 1,
            VerifyLicense,
            ViewLicenseFile,
            Activate,
            Deactivate,
            Reactivate,
            ExportLicense,
            ImportLicense,
            ActivationKeyExists,
            ExportRequest,
            ImportResponse,
            ProxyProcessRequest,
            ProxyExportResponse
        };

        /// <summary>
        /// Progress of the current action: Activating while the worker runs and Activated once it
        /// has finished, whether or not it succeeded.
        /// </summary>
        public enum eActivateStatus
        {
            None = 0,
            Activating = 1,
            Activated = 2
        }

        public enum eLicenseStatus
        {
            None = 0,
            Invalid = 1,
            Valid = 2,
            AboutToExpired = 3,
            Expired = 4
        }

        /// <summary>
        /// Whether a key is recorded as present. The worker sets it from the result codes of the
        /// licence calls.
        /// </summary>
        public enum eLicenseKeyStatus
        {
            None = 0,
            With = 1,
            Without = 2
        }

        /// <summary>
        /// Raised on the worker thread, not the caller's, twice per action: once before the work
        /// with a success result and once after with the final result.
        /// </summary>
        public static event NotificationEventHandler LicenseManagementEvent;

        private static DataManagement inst = null;
        private static bool isInited = false;
        private static readonly object thisLock = new object();
        /// <summary>
        /// Every access takes thisLock, so only one instance is created even when several threads
        /// read this property first at the same moment.
        /// </summary>
        protected static DataManagement Inst
        {
            get
            {
                lock (DataManagement.thisLock)
                {
                    if (DataManagement.inst == null)
                    {
                        DataManagement.inst = new DataManagement();
                    }
                    return DataManagement.inst;
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. The ViewLicenseFile action clears and refills it on
        /// the worker thread.
        /// </summary>
        public static List<FeatureAttributes> FeatureList
        {
            get
            {
                return DataManagement.Inst.featureList;
            }

            set
            {
                DataManagement.Inst.featureList = value;
            }
        }

        /// <summary>
        /// The only property that reads and writes its field under licenseLock. The other
        /// properties access their fields without locking.
        /// </summary>
        public static bool IsManagingLicense
        {
            get
            {
                lock (DataManagement.Inst.licenseLock)
                {
                    return DataManagement.Inst.isManagingLicense;
                }
            }
            set
            {
                lock (DataManagement.Inst.licenseLock)
                {
                    DataManagement.Inst.isManagingLicense = value;
                }
            }
        }

        public static string ExportLicFileName
        {
            get
            {
                return DataManagement.Inst.exportLicFileName;
            }
            set
            {
                DataManagement.Inst.exportLicFileName = value;
            }
        }

        public static string ImportLicFileName
        {
            get
            {
                return DataManagement.Inst.importLicFileName;
            }
            set
            {
                DataManagement.Inst.importLicFileName = value;
            }
        }

        /// <summary>
        /// ExportRequest and ProxyProcessRequest both read this same field, so whichever call ran
        /// last decides its value.
        /// </summary>
        public static string ExportReqFileName
        {
            get
            {
                return DataManagement.Inst.exportReqFileName;
            }
            set
            {
                DataManagement.Inst.exportReqFileName = value;
            }
        }

        /// <summary>
        /// ImportResponse and ProxyExportResponse both read this same field.
        /// </summary>
        public static string ImportRspFileName
        {
            get
            {
                return DataManagement.Inst.importRspFileName;
            }
            set
            {
                DataManagement.Inst.importRspFileName = value;
            }
        }

        public static string ActivationKey
        {
            get
            {
                return DataManagement.Inst.activationKey;
            }
            set
            {
                DataManagement.Inst.activationKey = value;
            }
        }

        public static eActionType ActionType
        {
            get
            {
                return DataManagement.Inst.actionType;
            }
            set
            {
                DataManagement.Inst.actionType = value;
            }
        }

        public static object ActionSender
        {
            get
            {
                return DataManagement.Inst.actionSender;
            }
            set
            {
                DataManagement.Inst.actionSender = value;
            }
        }

        public static eActivateStatus ActivateStatus
        {
            get
            {
                return DataManagement.Inst.activateStatus;
            }
            set
            {
                DataManagement.Inst.activateStatus = value;
            }
        }

        /// <summary>
        /// Written only when a licence check reports a positive day count. Every other outcome
        /// leaves the previous value in place.
        /// </summary>
        public static uint DaysToExpire
        {
            get
            {
                return DataManagement.Inst.daysToExpire;
            }
            set
            {
                DataManagement.Inst.daysToExpire = value;
            }
        }

        public static LCResult ActivationResult
        {
            get
            {
                return DataManagement.Inst.activationResult;
            }
            set
            {
                DataManagement.Inst.activationResult = value;
            }
        }

        public static eLicenseStatus LicenseStatus
        {
            get
            {
                return DataManagement.Inst.licenseStatus;
            }
            set
            {
                DataManagement.Inst.licenseStatus = value;
            }
        }

        public static eLicenseKeyStatus LicenseKeyStatus
        {
            get
            {
                return DataManagement.Inst.licenseKeyStatus;
            }
            set
            {
                DataManagement.Inst.licenseKeyStatus = value;
            }
        }

        /// <summary>
        /// Set by ProxyProcessRequest when it returns a positive handle. ProxyExportResponse
        /// refuses to run while this is zero or below.
        /// </summary>
        public static int ProxyProcHandle
        {
            get
            {
                return DataManagement.Inst.proxyProcHandle;
            }
            set
            {
                DataManagement.Inst.proxyProcHandle = value;
            }

        }

        public static bool VerifyMode
        {
            get
            {
                return DataManagement.Inst.verifyMode;
            }
            set
            {
                DataManagement.Inst.verifyMode = value;
            }

        }

        public static int VerifyRetryMax
        {
            get
            {
                return DataManagement.Inst.verifyRetryMax;
            }
            set
            {
                DataManagement.Inst.verifyRetryMax = value;
            }

        }

        public static int VerifyRetryInterval
        {
            get
            {
                return DataManagement.Inst.verifyRetryInterval;
            }
            set
            {
                DataManagement.Inst.verifyRetryInterval = value;
            }

        }

        public static int VerifyRetryCount
        {
            get
            {
                return DataManagement.Inst.verifyRetryCount;
            }
            set
            {
                DataManagement.Inst.verifyRetryCount = value;
            }

        }

        /// <summary>
        /// Nothing in this class creates, starts or stops these timers; it only stores them.
        /// </summary>
        public static System.Timers.Timer VerifyRetryTimer
        {
            get
            {
                return DataManagement.Inst.verifyRetryTimer;
            }
            set
            {
                DataManagement.Inst.verifyRetryTimer = value;
            }
        }

        public static System.Timers.Timer StartupRetryTimer
        {
            get
            {
                return DataManagement.Inst.startupRetryTimer;
            }
            set
            {
                DataManagement.Inst.startupRetryTimer = value;
            }
        }

        /// <summary>
        /// Read once from AgentConfigEditor when the single instance is built. There is no setter,
        /// so a later config change is not reflected here.
        /// </summary>
        public static bool CombineKey
        {
            get
            {
                return DataManagement.Inst.combineKey;
            }
        }

        public static bool DisableDeactKey
        {
            get
            {
                return DataManagement.Inst.disableDeactKey;
            }
        }

        List<FeatureAttributes> featureList = new List<FeatureAttributes>();

        private bool isManagingLicense = false;
        private eActionType actionType = eActionType.None;
        private object actionSender = null;
        private eActivateStatus activateStatus = eActivateStatus.None;
        /// <summary>
        /// Reset to UNKNOWN at the start of each action, so readers see UNKNOWN until that action
        /// finishes.
        /// </summary>
        private LCResult activationResult = LCResult.LCERR_UNKNOWN;
        private eLicenseStatus licenseStatus = eLicenseStatus.None;
        private uint daysToExpire = 0;
        private eLicenseKeyStatus licenseKeyStatus = eLicenseKeyStatus.None;
        private string activationKey = "";
        private string exportLicFileName = "";
        private string importLicFileName = "";
        private string exportReqFileName = "";
        private string importRspFileName = "";
        private int proxyProcHandle = 0;
        private bool verifyMode = false;
        private int verifyRetryCount = 0;
        private int verifyRetryMax = 5;
        private int verifyRetryInterval = 120;
        /// <summary>
        /// Guards isManagingLicense only.
        /// </summary>
        private object licenseLock = new object();
        private System.Timers.Timer verifyRetryTimer;
        private System.Timers.Timer startupRetryTimer;
        private bool combineKey = AgentConfigEditor.GetInstance().getCombineKeyConfig();
        private bool disableDeactKey = AgentConfigEditor.GetInstance().getDisableDeactivate();

        /// <summary>
        /// OnLicenseManagement adds reasons to this queue and NextBalloon drains it.
        /// </summary>
        private BalloonManager balloonPolicy = new BalloonManager();

        /// <summary>
        /// Private, so the only instance is the one Inst creates.
        /// </summary>
        private DataManagement()
        {
        }

        /// <summary>
        /// Only sets isInited. The instance itself is created by the first Inst access, not here.
        /// </summary>
        public static void Initialize()
        {
            if (!isInited)
            {
                isInited = true;
            }
        }

        public static void License_StartUp()
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                // Only the check runs under the lock. The busy flag is set by the worker itself
                // once it starts, not here, and a refused call leaves only the trace.
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // The action is boxed as the thread argument and unboxed again by OnLicenseManagement.
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.StartUp);
        }

        public static void License_Verify()
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            Thread t = new Thread(OnLicenseManagement);
            t.Start((object)eActionType.VerifyLicense);
        }

        public static void License_ViewFile()
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ViewLicenseFile);
        }

        public static void License_ImportFile(string filename)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // inst is non-null here because reading Inst inside the lock above created it. The
            // name is stored before the thread starts, and the worker reads it back from the
            // instance.
            inst.importLicFileName = filename;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ImportLicense);
        }

        public static void License_ExportFile(string filename)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            inst.exportLicFileName = filename;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ExportLicense);
        }

        public static void License_Activation(string activationKey)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            inst.activationKey = activationKey;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.Activate);
        }

        public static void License_Reactivation()
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.Reactivate);
        }

        public static void License_Deactivation(string activationKey)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // Deactivate reads the same activationKey field that Activate and ExportRequest write.
            inst.activationKey = activationKey;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.Deactivate);
        }

        public static void License_ActivationKeyExists(Object sender)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // OnLicenseManagement does not read ActionSender; it is only stored here.
            ActionSender = sender;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ActivationKeyExists);
        }

        public static void License_ExportRequest(string activationKey, string reqFilePath)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // ExportRequest reads both the key and the request path from the instance.
            inst.activationKey = activationKey;
            inst.exportReqFileName = reqFilePath;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ExportRequest);
        }

        public static void License_ImportResponse(string rspFilePath)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            inst.importRspFileName = rspFilePath;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ImportResponse);
        }

        public static void Proxy_ProcessRequest(string reqFilePath)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            inst.exportReqFileName = reqFilePath;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ProxyProcessRequest);
        }

        public static void Proxy_ExportResponse(string rspFilePath)
        {
            // Non-blocking
            lock (DataManagement.Inst.licenseLock)
            {
                if (DataManagement.Inst.isManagingLicense == true)
                {
                    LogManagement.Trace("!No process");
                    return;
                }
            }
            // ProxyExportResponse passes this path to LicenseManagement together with the stored
            // ProxyProcHandle.
            inst.importRspFileName = rspFilePath;
            Thread t = new Thread(OnLicenseManagement);
            t.Start(eActionType.ProxyExportResponse);
        }

        public static void Uninitialize()
        {
            if (isInited)
            {
                isInited = false;
            }
        }

        /// <summary>
        /// Reading this property consumes the reason: it returns the earliest pending one and marks
        /// it handled. For example, with BR_DEVICE_STATUS pending, the first read returns it and
        /// the next read returns BR_NONE.
        /// </summary>
        public static BalloonManager.BalloonReason NextBalloon
        {
            get
            {
                BalloonManager.BalloonReason reason = DataManagement.Inst.balloonPolicy.GetCurrentBalloon();
                DataManagement.Inst.balloonPolicy.DisableBalloon(reason);
                return reason;
            }
        }
        /// <summary>
        /// Worker body for every action, run on its own thread with the boxed action as obj.
        /// </summary>
        private static void OnLicenseManagement(Object obj)
        {
            eActionType action = (eActionType)obj;
            // One args object serves both events. It starts as success, so any action that never
            // sets Result reports success, for example a VerifyLicense with a positive day count.
            NotificationEventArgs evt = NotificationEventArgs.Empty;

            try
            {
                lock (DataManagement.Inst.licenseLock)
                {
                    // From here until the finally block, License_* and Proxy_* calls return
                    // without starting another thread.
                    DataManagement.Inst.isManagingLicense = true;
                }
                // These are written without the lock, so readers of the static properties see them
                // change while the run is in progress.
                DataManagement.Inst.actionType = action;
                DataManagement.Inst.activateStatus = eActivateStatus.Activating;
                DataManagement.Inst.activationResult = LCResult.LCERR_UNKNOWN;

                if (DataManagement.LicenseManagementEvent != null)
                {
                    // First notification: handlers see the action with a success result before any
                    // work, with ActivateStatus already Activating. An exception thrown here is
                    // caught below and becomes the final result.
                    DataManagement.LicenseManagementEvent(action, evt);
                }

                switch (action)
                {
                    case eActionType.StartUp:
                        {
                            int isUpgrading = 0;
                            int activationStatus = 0;
                            int warrentyStatus = 0;
                            int remainDays = 0;
                            evt.Result = (LCResult)LicenseManagement.GetInstance().startUp(ref isUpgrading, ref activationStatus, ref warrentyStatus, ref remainDays);
                            // Defaults that the cases below overwrite. The default case keeps the
                            // key status at Without.
                            DataManagement.LicenseStatus = eLicenseStatus.Invalid;
                            DataManagement.LicenseKeyStatus = eLicenseKeyStatus.Without;
                            switch (evt.Result)
                            {
                                case LCResult.LCERR_SUCCESSFUL:
                                    // For example, remainDays 12 gives DaysToExpire 12 and status
                                    // AboutToExpired, which then queues a balloon after the outer
                                    // switch. A value of 0 or below gives Valid instead.
                                    if (remainDays > 0)
                                    {
                                        DataManagement.DaysToExpire = (uint)remainDays;
                                        DataManagement.LicenseStatus = eLicenseStatus.AboutToExpired;
                                    }
                                    else
                                    {
                                        DataManagement.LicenseStatus = eLicenseStatus.Valid;
                                    }
                                    DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                    break;
                                case LCResult.LCERR_NEED_ACTIVATION_KEY:
                                    DataManagement.LicenseStatus = eLicenseStatus.Invalid;
                                    DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                    break;
                                case LCResult.LCERR_EXPIRED_LICENSE:
                                    DataManagement.LicenseStatus = eLicenseStatus.Expired;
                                    DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                    break;
                                // Any other code is recorded as a Valid licence, while the key
                                // status stays at the Without default.
                                default:
                                    DataManagement.LicenseStatus = eLicenseStatus.Valid;
                                    break;
                            }
                            break;
                        }
                    case eActionType.VerifyLicense:
                        {
                            // One int carries two meanings: a positive value is a day count, and
                            // anything else is an LCResult code.
                            int remainDays = LicenseManagement.GetInstance().verifyLicenseFile();
                            // For example, 30 sets DaysToExpire to 30 and the status to
                            // AboutToExpired, and evt.Result keeps the success value it was
                            // created with.
                            if (remainDays > 0)
                            {
                                DataManagement.DaysToExpire = (uint)remainDays;
                                DataManagement.LicenseStatus = eLicenseStatus.AboutToExpired;
                                DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                            }
                            else
                            {
                                // A value of 0 or below is cast straight to LCResult, and the
                                // switch below decides the status from it.
                                evt.Result = (LCResult)remainDays;
                                DataManagement.LicenseStatus = eLicenseStatus.Invalid;
                                DataManagement.LicenseKeyStatus = eLicenseKeyStatus.Without;

                                switch (evt.Result)
                                {
                                    case LCResult.LCERR_NEED_ACTIVATION_KEY:
                                        DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                        break;
                                    case LCResult.LCERR_SUCCESSFUL:
                                        DataManagement.LicenseStatus = eLicenseStatus.Valid;
                                        DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                        break;
                                    // A missing licence file is recorded as Valid, with the key
                                    // left at Without.
                                    case LCResult.LCERR_NO_LICENSE_FILE:
                                        DataManagement.LicenseStatus = eLicenseStatus.Valid;
                                        break;
                                    // Every other code is recorded as Expired.
                                    default:
                                        DataManagement.LicenseStatus = eLicenseStatus.Expired;
                                        break;
                                }
                            }
                            break;
                        }
                    case eActionType.ViewLicenseFile:
                        {
                            int count = 0;
                            // One slot for the call to fill with the address of the first of count
                            // entries.
                            IntPtr[] attr = new IntPtr[1];
                            evt.Result = LicenseManagement.GetInstance().viewLicenseFile(ref count, attr);

                            // Cleared before the result is checked, so a failed call leaves the
                            // list empty rather than holding old entries.
                            DataManagement.FeatureList.Clear();
                            if (evt.Result == LCResult.LCERR_SUCCESSFUL)
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    FeatureAttributes item = new FeatureAttributes();
                                    // Marshal.SizeOf gives the unmanaged size of one entry, and
                                    // entry i is read at attr[0] plus i times that size. For
                                    // example, a 40-byte entry puts entry 2 at offset 80.
                                    int entrySize = Marshal.SizeOf(item);
                                    item = (FeatureAttributes)Marshal.PtrToStructure(attr[0] + (entrySize * i), typeof(FeatureAttributes));

                                    DataManagement.FeatureList.Add(item);
                                }
                                // Called once all count entries have been copied into managed
                                // structs. It is skipped when the view call does not succeed.
                                LicenseManagement.GetInstance().freeLicenseFileData();
                            }
                            break;
                        }
                    case eActionType.ImportLicense:
                        {
                            evt.Result = LicenseManagement.GetInstance().importLicenseFile(inst.importLicFileName);
                            break;
                        }
                    case eActionType.ExportLicense:
                        {
                            evt.Result = LicenseManagement.GetInstance().exportLicenseFile(inst.exportLicFileName);
                            break;
                        }
                    case eActionType.Activate:
                        {
                            evt.Result = LicenseManagement.GetInstance().activateDevice(inst.activationKey);
                            switch (evt.Result)
                            {
                                // These two results record that a key is present. Any other result
                                // leaves LicenseKeyStatus as it was.
                                case LCResult.LCERR_INVALID_KEY:
                                case LCResult.LCERR_NO_MORE_LICENSES:
                                    DataManagement.LicenseKeyStatus = eLicenseKeyStatus.With;
                                    break;
                            }
                            break;
                        }
                    case eActionType.Deactivate:
                        {
                            evt.Result = LicenseManagement.GetInstance().deactivateDevice(inst.activationKey);
                            break;
                        }
                    case eActionType.ActivationKeyExists:
                        {
                            // The result is set to success whatever the call returns; the outcome
                            // goes only into LicenseKeyStatus, with true mapped to Without and
                            // false to With.
                            DataManagement.LicenseKeyStatus = LicenseManagement.GetInstance().activationKeyExists() ? eLicenseKeyStatus.Without : eLicenseKeyStatus.With;
                            evt.Result = LCResult.LCERR_SUCCESSFUL;
                            break;
                        }
                    case eActionType.ImportResponse:
                        {
                            evt.Result = LicenseManagement.GetInstance().importResponse(inst.importRspFileName);
                            break;
                        }
                    case eActionType.ExportRequest:
                        {
                            evt.Result = LicenseManagement.GetInstance().exportRequest(inst.activationKey, inst.exportReqFileName);
                            break;
                        }
                    case eActionType.ProxyProcessRequest:
                        {
                            // A positive return is a handle kept for ProxyExportResponse, and zero
                            // or below is an LCResult code. A failure does not clear a handle
                            // saved by an earlier call.
                            int proxyProcHandle = LicenseManagement.GetInstance().proxyProcessRequest(inst.exportReqFileName);
                            if (proxyProcHandle > 0)
                            {
                                DataManagement.ProxyProcHandle = proxyProcHandle;
                                evt.Result = LCResult.LCERR_SUCCESSFUL;
                            }
                            else
                            {
                                evt.Result = (LCResult)proxyProcHandle;
                            }
                            break;
                        }
                    case eActionType.ProxyExportResponse:
                        {
                            // Needs a handle from an earlier successful ProxyProcessRequest.
                            // Without one, LicenseManagement is not called and the result is
                            // INVALID_HANDLE.
                            if (DataManagement.ProxyProcHandle > 0)
                            {
                                evt.Result = LicenseManagement.GetInstance().proxyExportResponse(DataManagement.ProxyProcHandle, inst.importRspFileName);
                            }
                            else
                            {
                                evt.Result = LCResult.LCERR_INVALID_HANDLE;
                            }
                            break;
                        }
                }
                // A licence about to expire queues the tray's notice, once.
                if (DataManagement.LicenseStatus == eLicenseStatus.AboutToExpired)
                {
                    // force is false and entries are never removed, so once NextBalloon has marked
                    // this reason handled, later runs do not queue it again. The check reads the
                    // stored status, so actions that leave it untouched, such as ExportLicense,
                    // also reach here after an earlier AboutToExpired result.
                    DataManagement.Inst.balloonPolicy.EnableBalloon(BalloonManager.BalloonReason.BR_DEVICE_STATUS, false);
                }
            }
            catch (DllNotFoundException ex)
            {
                // A DllNotFoundException, raised when a platform-invoke library cannot be found,
                // gets its own code so that the finally block skips getError.
                evt.Result = LCResult.LCERR_DLL_NOT_LOADED;
                LogManagement.Warning(Utilities.ToFullString(ex));
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by a first-event handler, ends the
                // action as UNKNOWN with the details logged.
                evt.Result = LCResult.LCERR_UNKNOWN;
                LogManagement.Warning(Utilities.ToFullString(ex));
            }
            finally
            {
                // getError runs for every failure except DLL_NOT_LOADED, and its return value is
                // not used here.
                if (evt.Result != LCResult.LCERR_SUCCESSFUL && evt.Result != LCResult.LCERR_DLL_NOT_LOADED)
                {
                    LicenseManagement.GetInstance().getError();
                }
                // Written again so that the final state names this action, even if the public
                // ActionType setter changed it during the run.
                DataManagement.Inst.actionType = action;
                DataManagement.Inst.activateStatus = eActivateStatus.Activated;
                DataManagement.Inst.activationResult = evt.Result;
                // Cleared before the final event, so a handler can start the next action straight
                // away without being refused.
                lock (DataManagement.Inst.licenseLock)
                {
                    DataManagement.Inst.isManagingLicense = false;
                }
            }
            // Final notification, raised outside the try, so an exception thrown by a handler here
            // is not caught by this method.
            if (DataManagement.LicenseManagementEvent != null)
            {
                DataManagement.LicenseManagementEvent(action, evt);
            }
        }
    }
}
