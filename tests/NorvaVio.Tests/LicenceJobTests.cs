/*
 * Starts each licence job through DataManagement and waits on LicenseManagementEvent until
 * ActivateStatus reaches Activated. Then it checks ActivationResult and the licence, key, action
 * and balloon state. That state lives in static members of DataManagement and carries over from
 * test to test. For this reason each test sets the fields it depends on, such as LicenseStatus,
 * LicenseKeyStatus or ProxyProcHandle, before it starts the job. Files the jobs read or write go
 * in a folder under the temp path and are deleted before use, so a previous run leaves nothing
 * that changes the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using dalnenix.lc.utils;
using Xunit;
using Status = dalnenix.lc.utils.DataManagement.eActivateStatus;

namespace NorvaVio.Tests
{
    /// <summary>
    /// The licence jobs through DataManagement as the windows start them, answered by the
    /// runtime's stand-in: a device without a licence whose server refuses every request.
    /// </summary>
    public class LicenceJobTests : KnownConf
    {
        /// <summary>
        /// The key has the shape that validate_activecode accepts: groups of 5, 5, 5, 5 and 6
        /// characters.
        /// </summary>
        private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXYZ";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "norvavio-tests");

        public LicenceJobTests()
        {
            Directory.CreateDirectory(dir);
            // Clears any proxy handle an earlier test left in the static property, so each test
            // starts with no handle.
            DataManagement.ProxyProcHandle = 0;
        }

        /// <summary>
        /// Starts an action and waits for its Activated event; returns every event it raised.
        /// </summary>
        private static List<(Status, LCResult)> Run(Action start)
        {
            // The handler locks this list because it may run on whichever thread raises the event.
            var events = new List<(Status, LCResult)>();
            using (var done = new ManualResetEventSlim())
            {
                NotificationEventHandler handler = (sender, e) =>
                {
                    // The status is read from DataManagement when the event fires, because the
                    // sender carries only the action type.
                    lock (events) events.Add((DataManagement.ActivateStatus, e.Result));
                    if (DataManagement.ActivateStatus == Status.Activated) done.Set();
                };
                DataManagement.LicenseManagementEvent += handler;
                try
                {
                    start();
                    // The wait is capped at 10 seconds, so a job that never reaches Activated
                    // fails the test instead of hanging it.
                    Assert.True(done.Wait(10000), "no Activated event");
                }
                finally
                {
                    // The event is static, so the handler is removed in finally to keep it from
                    // counting the events of later tests.
                    DataManagement.LicenseManagementEvent -= handler;
                }
            }
            return events;
        }

        private string FileIn(string name, string content = null)
        {
            string path = Path.Combine(dir, name);
            // The file is deleted first and written only when content is given. A test therefore
            // gets either a file with known contents or a path that does not exist.
            File.Delete(path);
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void Verify_WithoutLicenceFile_IsValidWithoutKey()
        {
            Run(DataManagement.License_Verify);
            // Without a licence file the job reports that file as missing, yet the licence still
            // ends Valid and the key status ends Without.
            Assert.Equal(LCResult.LCERR_NO_LICENSE_FILE, DataManagement.ActivationResult);
            Assert.Equal(DataManagement.eLicenseStatus.Valid, DataManagement.LicenseStatus);
            Assert.Equal(DataManagement.eLicenseKeyStatus.Without, DataManagement.LicenseKeyStatus);
        }

        [Fact]
        public void StartUp_WithoutLicenceFile_IsValidWithoutKey()
        {
            // LicenseStatus is reset to None first, so the Valid below must come from StartUp and
            // not from an earlier test.
            DataManagement.LicenseStatus = DataManagement.eLicenseStatus.None;
            Run(DataManagement.License_StartUp);
            Assert.Equal(LCResult.LCERR_NO_LICENSE_FILE, DataManagement.ActivationResult);
            Assert.Equal(DataManagement.eLicenseStatus.Valid, DataManagement.LicenseStatus);
            Assert.Equal(DataManagement.eLicenseKeyStatus.Without, DataManagement.LicenseKeyStatus);
        }

        [Fact]
        public void ViewLicenceFile_Failing_LeavesNoStaleFeatures()
        {
            // An entry is added first to show that the failed view empties FeatureList instead of
            // keeping the old list.
            DataManagement.FeatureList.Add(new FeatureAttributes { name = "stale" });
            Run(DataManagement.License_ViewFile);
            Assert.Equal(LCResult.LCERR_NO_LICENSE_FILE, DataManagement.ActivationResult);
            Assert.Empty(DataManagement.FeatureList);
        }

        [Fact]
        public void Activate_RefusedKey_RaisesActivatingThenActivatedAndMarksKey()
        {
            DataManagement.LicenseKeyStatus = DataManagement.eLicenseKeyStatus.Without;
            var events = Run(() => DataManagement.License_Activation(Key));
            // Exactly two events are raised: Activating with success, then Activated carrying the
            // refusal.
            Assert.Equal(new[] { (Status.Activating, LCResult.LCERR_SUCCESSFUL), (Status.Activated, LCResult.LCERR_INVALID_KEY) }, events);
            Assert.Equal(LCResult.LCERR_INVALID_KEY, DataManagement.ActivationResult);
            // The key status becomes With even though the key was refused.
            Assert.Equal(DataManagement.eLicenseKeyStatus.With, DataManagement.LicenseKeyStatus);
            Assert.Equal(DataManagement.eActionType.Activate, DataManagement.ActionType);
        }

        [Fact]
        public void Deactivate_WithoutLicence_CannotDeactivate()
        {
            Run(() => DataManagement.License_Deactivation(Key));
            Assert.Equal(LCResult.LCERR_CANNOT_DEACTIVATE, DataManagement.ActivationResult);
        }

        [Fact]
        public void ActivationKeyExists_NoKeyOnDevice_AsksForKey()
        {
            DataManagement.LicenseKeyStatus = DataManagement.eLicenseKeyStatus.None;
            // Starting from None, the job succeeds and sets LicenseKeyStatus to With.
            Run(() => DataManagement.License_ActivationKeyExists(null));
            Assert.Equal(LCResult.LCERR_SUCCESSFUL, DataManagement.ActivationResult);
            Assert.Equal(DataManagement.eLicenseKeyStatus.With, DataManagement.LicenseKeyStatus);
        }

        [Fact]
        public void BackUpLicenceFile_WithoutLicence_NoLicenceFile()
        {
            string backup = FileIn("backup.lic");
            Run(() => DataManagement.License_ExportFile(backup));
            Assert.Equal(LCResult.LCERR_NO_LICENSE_FILE, DataManagement.ActivationResult);
            // A failed backup must not leave a file at the target path.
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public void RestoreLicenceFile_UnverifiableOrMissingFile_Fails()
        {
            string backup = FileIn("restore.lic", "not a licence");
            Run(() => DataManagement.License_ImportFile(backup));
            // A file that exists but cannot be verified gives RESTORE_FAIL. A missing file, below,
            // gives CANNOT_READ_FILE instead.
            Assert.Equal(LCResult.LCERR_RESTORE_FAIL, DataManagement.ActivationResult);

            Run(() => DataManagement.License_ImportFile(FileIn("missing.lic")));
            Assert.Equal(LCResult.LCERR_CANNOT_READ_FILE, DataManagement.ActivationResult);
        }

        [Fact]
        public void ExportRequest_WritesKeyToFile_OrFailsToCreate()
        {
            string request = FileIn("ActivationRequest.bin");
            Run(() => DataManagement.License_ExportRequest(Key, request));
            Assert.Equal(LCResult.LCERR_SUCCESSFUL, DataManagement.ActivationResult);
            // The request file is expected to contain the key as text.
            Assert.Contains(Key, File.ReadAllText(request));

            // A target inside a folder that does not exist gives CANNOT_CREATE_FILE.
            Run(() => DataManagement.License_ExportRequest(Key, Path.Combine(dir, "no-such-dir", "request.bin")));
            Assert.Equal(LCResult.LCERR_CANNOT_CREATE_FILE, DataManagement.ActivationResult);
        }

        [Fact]
        public void ImportResponse_RefusedOrUnreadable()
        {
            Run(() => DataManagement.License_ImportResponse(FileIn("ActivationResponse.bin", "response")));
            Assert.Equal(LCResult.LCERR_INVALID_KEY, DataManagement.ActivationResult);

            Run(() => DataManagement.License_ImportResponse(FileIn("missing.bin")));
            Assert.Equal(LCResult.LCERR_CANNOT_READ_FILE, DataManagement.ActivationResult);
        }

        [Fact]
        public void ProxyProcessRequest_RefusesRequestAndRejectsOtherFiles_KeepingNoHandle()
        {
            string request = FileIn("proxy-request.bin");
            // ExportRequest writes the request first, so Proxy_ProcessRequest gets a file of the
            // right kind. It is still refused, and no handle is kept.
            Run(() => DataManagement.License_ExportRequest(Key, request));
            Run(() => DataManagement.Proxy_ProcessRequest(request));
            Assert.Equal(LCResult.LCERR_INVALID_KEY, DataManagement.ActivationResult);
            Assert.Equal(0, DataManagement.ProxyProcHandle);

            // A file that ExportRequest did not write is rejected with GENERAL_FAILURE, and again
            // the handle stays 0.
            Run(() => DataManagement.Proxy_ProcessRequest(FileIn("other.bin", "key=" + Key)));
            Assert.Equal(LCResult.LCERR_GENERAL_FAILURE, DataManagement.ActivationResult);
            Assert.Equal(0, DataManagement.ProxyProcHandle);
        }

        [Fact]
        public void ProxyExportResponse_WithoutIssuedHandle_InvalidHandle()
        {
            string log = AppDataFile(LogName);
            // The log is deleted so the checks below see only lines from this test.
            File.Delete(log);
            // No handle from an earlier request: refused before the runtime is asked.
            Run(() => DataManagement.Proxy_ExportResponse(FileIn("response.bin")));
            Assert.Equal(LCResult.LCERR_INVALID_HANDLE, DataManagement.ActivationResult);
            // The log has no LC_Proxy_ExportResponse line, which shows the refusal came before the
            // runtime call.
            Assert.DoesNotContain("LC_Proxy_ExportResponse", File.ReadAllText(log));

            // A handle the runtime never issued: the runtime refuses it.
            DataManagement.ProxyProcHandle = 7;
            Run(() => DataManagement.Proxy_ExportResponse(FileIn("response.bin")));
            Assert.Equal(LCResult.LCERR_INVALID_HANDLE, DataManagement.ActivationResult);
            // The runtime's -13 is LCERR_INVALID_HANDLE in LCResult, and it appears in the log as
            // the return value of that call.
            Assert.Contains("LC_Proxy_ExportResponse return -13", File.ReadAllText(log));
        }

        [Fact]
        public void LicenceAboutToExpire_QueuesTrayNoticeOnce()
        {
            // With the licence about to expire, a job, here a deactivation, queues
            // BR_DEVICE_STATUS as the next balloon.
            DataManagement.LicenseStatus = DataManagement.eLicenseStatus.AboutToExpired;
            Run(() => DataManagement.License_Deactivation(Key));
            Assert.Equal(BalloonManager.BalloonReason.BR_DEVICE_STATUS, DataManagement.NextBalloon);

            // A second job with the same status gives BR_NONE, so the notice is queued only once.
            Run(() => DataManagement.License_Deactivation(Key));
            Assert.Equal(BalloonManager.BalloonReason.BR_NONE, DataManagement.NextBalloon);
        }

        [Fact]
        public void ActionAskedWhileOneRuns_IsDroppedWithoutEvent()
        {
            int events = 0;
            NotificationEventHandler handler = (sender, e) => Interlocked.Increment(ref events);
            DataManagement.LicenseManagementEvent += handler;
            // Setting IsManagingLicense by hand makes both calls below behave as if a job were
            // already running.
            DataManagement.IsManagingLicense = true;
            try
            {
                DataManagement.License_Verify();
                DataManagement.License_Activation(Key);
                // The pause gives any started job time to raise an event, so a count of zero shows
                // that neither call ran.
                Thread.Sleep(500);
            }
            finally
            {
                // The flag is reset in finally so that later tests can start jobs.
                DataManagement.IsManagingLicense = false;
                DataManagement.LicenseManagementEvent -= handler;
            }
            Assert.Equal(0, events);
        }
    }
}
