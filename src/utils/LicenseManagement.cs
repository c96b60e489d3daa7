/*
 * Wraps the functions exported by IESLCRT.dll in one shared object and logs the result of every
 * call before returning it. Each public method calls its matching import once, writes the return
 * code through LogManagement.Error, and returns it either as a raw Int32 or cast to LCResult. The
 * class keeps no state of its own, and callers reach it through GetInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace dalnenix.lc.utils
{
    public class LicenseManagement
    {
        #region APIs to IESLCRT

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the native error code right after any
        /// of these calls.
        /// </summary>
        [DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        protected static extern Int32 LC_StartUp(ref Int32 numPermanent,
		                        				 ref Int32 numTrials,
		                        				 ref Int32 numExpired,
		                        				 ref Int32 numDaysLeft);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		protected static extern Int32 LC_VerifyLicenseFile();
		
		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		protected static extern Int32 LC_ViewLicenseFile(ref Int32 featureCount, IntPtr[] ptrArray);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		protected static extern void LC_FreeLicenseFileData();

		/// <summary>
		/// CharSet.Auto marshals these string arguments as UTF-16 on Windows NT-based systems. The
		/// imports marked Ansi use the system code page instead.
		/// </summary>
		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_Activate(string activationKey);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		protected static extern Int32 LC_Deactivate();

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_DeactivateWithKey(string activationKey);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_ExportLicenseFile(string licFilePath);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_ImportLicenseFile(string licFilePath);

		/// <summary>
		/// The one-byte marshaling matches a native single-byte bool. A bool return would otherwise
		/// be read as a four-byte value.
		/// </summary>
		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.I1)]
		protected static extern bool LC_ActivationKeyExists();

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_ExportRequest(string activationKey, string reqFilePath);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_ImportResponse(string rspFilePath);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_Proxy_ProcessRequest(string reqFilePath);

		[DllImport("IESLCRT.dll", CharSet = CharSet.Auto, SetLastError = true)]
		protected static extern Int32 LC_Proxy_ExportResponse(Int32 handle, string rspFilePath);

		/// <summary>
		/// Passing the first element by reference gives the native function a pointer to the start
		/// of a byte buffer that the caller owns. getError supplies 128 bytes.
		/// </summary>
		[DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		protected static extern void LC_GetError(ref Byte prtString); 

		#endregion
		
		/// <summary>
		/// The private constructor makes Nested the only place an instance is created.
		/// </summary>
		private LicenseManagement()
        {
        }

		public static LicenseManagement GetInstance()
		{
			return Nested.instance;
		}

		/// <summary>
		/// The explicit static constructor keeps the type from being marked beforefieldinit, so
		/// instance is built on the first GetInstance call and not earlier. The runtime runs the
		/// initializer once, even with concurrent callers.
		/// </summary>
		private class Nested
        {
            static Nested()
            {
            }

            internal static readonly LicenseManagement instance = new LicenseManagement();
        }

		#region APIs to LicenseManagement

		/// <summary>
		/// The counts go to native code by reference and come back filled in. They are logged after
		/// the call, so the log shows the returned values, not the ones passed in.
		/// </summary>
		public Int32 startUp(ref Int32 numPermanent, ref Int32 numTrials, ref Int32 numExpired, ref Int32 numDaysLeft)
		{
			int retCode = (int)LC_StartUp(ref numPermanent, ref numTrials, ref numExpired, ref numDaysLeft);
			LogManagement.Error("LC_StartUp return {0}, numPermanent={1}, numTrials={2}, numExpired={3}, numDaysLeft={4};", retCode, numPermanent, numTrials, numExpired, numDaysLeft);
			return retCode;
		}

		public Int32 verifyLicenseFile()
		{
			Int32 retCode = LC_VerifyLicenseFile();
			LogManagement.Error("LC_VerifyLicenseFile return {0};", retCode);
			return retCode;
		}

		/// <summary>
		/// The code is cast to LCResult, so a value with no named member still comes through as its
		/// number.
		/// </summary>
		public LCResult viewLicenseFile(ref Int32 featureCount, IntPtr[] ptrArray)
		{
			Int32 retCode = LC_ViewLicenseFile(ref featureCount, ptrArray);
			LogManagement.Error("LC_ViewLicenseFile return {0};", retCode);
			return (LCResult)retCode;
		}

		public void freeLicenseFileData()
		{
			LC_FreeLicenseFileData();
		}

		public LCResult activateDevice(string activationKey)
		{
			Int32 retCode = LC_Activate(activationKey);
			LogManagement.Error("LC_Activate return {0};", retCode);
			return (LCResult)retCode;
		}

		public LCResult deactivateDevice(string activationKey)
		{
			Int32 retCode = LC_DeactivateWithKey(activationKey);
			LogManagement.Error("LC_Deactivate return {0};", retCode);
			return (LCResult)retCode;
		}

		public LCResult exportLicenseFile(string licFilePath)
		{
			Int32 retCode = LC_ExportLicenseFile(licFilePath);
			LogManagement.Error("LC_ExportLicenseFile return {0};", retCode);
			return (LCResult)retCode;
		}

		public LCResult importLicenseFile(string licFilePath)
		{
			Int32 retCode = LC_ImportLicenseFile(licFilePath);
			LogManagement.Error("LC_ImportLicenseFile return {0};", retCode);
			return (LCResult)retCode;
		}

		public bool activationKeyExists()
		{
			bool retCode = LC_ActivationKeyExists();
			LogManagement.Error("LC_ActivationKeyExists return {0};", retCode);
			return retCode;
		}

		public LCResult exportRequest(string activationKey, string reqFilePath)
		{
			Int32 retCode = LC_ExportRequest(activationKey, reqFilePath);
			LogManagement.Error("LC_ExportRequest return {0};", retCode);
			return (LCResult)retCode;
		}

		public LCResult importResponse(string rspFilePath)
		{
			Int32 retCode = LC_ImportResponse(rspFilePath);
			LogManagement.Error("LC_ImportResponse return {0};", retCode);
			return (LCResult)retCode;
		}

		public Int32 proxyProcessRequest(string reqFilePath)
		{
			Int32 retCode = LC_Proxy_ProcessRequest(reqFilePath);
			LogManagement.Error("LC_Proxy_ProcessRequest return {0};", retCode);
			return retCode;
		}

		public LCResult proxyExportResponse(Int32 handle, string rspFilePath)
		{
			Int32 retCode = LC_Proxy_ExportResponse(handle, rspFilePath);
			LogManagement.Error("LC_Proxy_ExportResponse return {0};", retCode);
			return (LCResult)retCode;
		}

		public string getError()
		{
			// The buffer is zero-filled when created. The native call writes into it in place
			// through the reference to element 0, and Encoding.Default then decodes it.
			byte[] result = new byte[128];
			LC_GetError(ref result[0]);
			string result_buf = Encoding.Default.GetString(result);
			LogManagement.Error("LC_GetError = " + result_buf);
			return result_buf;
		}

		#endregion
		
	}
}
