using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using ObnoRo.Properties;
using SharedAll.Util;

namespace ObnoRo.TA
{
    public static class TurboActivate
    {
        /// <summary>
        /// Keyed by the TA_ codes below. A duplicate key makes this initializer throw when the
        /// class is first used, so each code may appear only once. Entry order does not matter,
        /// which is why 13 can come before 11.
        /// </summary>
        private static Dictionary<Int32, String> ErrorMessages = new Dictionary<Int32, String>
        {
            { 0, "OK!" },
            { 1, "FAIL (probably a wrong key)" },
            { 2, "Invalid product key" },
            { 3, "The product needs to be activated." },
            { 4, "Connection to the server failed." },
            { 5, "The product key has already been activated with the maximum number of computers." },
            { 6, "The product key has been revoked." },
            { 7, "The version GUID doesn't match that of the product details file." },
            { 8, "The product details file TurboActivate.dat failed to load." },
            { 9, "The trial data has been corrupted, using the oldest date possible." },
            { 12, "The trial extension has already been used." },
            { 13, "The activation has expired or the system time has been tampered with.\nEnsure your time, timezone, and date settings are correct."},
            { 11, "The hardware id couldn't be generated due to an error in the COM setup.\nRe-enable Windows Management Instrumentation (WMI) in your group policy\neditor or reset the local group policy to the default values. Contact\nyour system admin for more information.\nThis error is Windows only.\nThis error can also be caused by the user (or another program) disabling\nthe Windows Management Instrumentation service. Make sure the Startup type\nis set to Automatic and then start the service.\nTo further debug WMI problems open the Computer Management (compmgmt.msc),\nexpand the Services and Applications, right click WMI Control click\nProperties and view the status of the WMI."},
            { 14, "The the buffer size was too small. Create a larger buffer and try again."},
            { 15, "Insufficient system permission. Either start your process as an\nadmin / elevated user or call the function again with the\nTA_USER flag instead of the TA_SYSTEM flag."},
            { 16, "MessageId: TA_E_INVALID_FLAGS"},
            { 17, "The function failed because this instance of your program\nif running inside a virtual machine / hypervisor and you've\nprevented the function from running inside a VM."},
            { 18, "TA_E_EDATA_LONG"},
            { 19, "TA_E_INVALID_ARGS"},
            { 20, "TA_E_KEY_FOR_TURBOFLOAT"},
            { 21, "TA_E_INET_DELAYED"},
            { 22, "TA_E_FEATURES_CHANGED"},
            { 23, "TA_E_ANDROID_NOT_INIT"},
            { 24, "This product key had a limited number of allowed deactivations.\nNo more deactivations are allowed for the product key. This product\nis still activated on this computer."},
            { 25, "TA_E_ACCOUNT_CANCELED"},
            { 26, "You can't use a product key because your app is already activated\nwith a product key."},
            { 27, "TA_E_INVALID_HANDLE "},
            { 28, "TA_E_ENABLE_NETWORK_ADAPTERS"},
            { 29, "TA_E_ALREADY_VERIFIED_TRIAL"},
            { 30, "TA_E_TRIAL_EXPIRED"},
            { 31, "TA_E_MUST_SPECIFY_TRIAL_TYPE "},
            { 32, "TA_E_MUST_USE_TRIAL"},
            { 33, "TA_E_NO_MORE_TRIALS_ALLOWED"},
            { 34, "The WMI repository on the computer is broken. To fix the WMI repository see the instructions here: https://wyday.com/limelm/help/faq/#fix-broken-wmi"},
            { 35, "TA_E_INET_TIMEOUT"},
            { 36, "TA_E_INET_TLS"},
        };
        /// <summary>
        /// Return codes of the native functions. TA_E_TRIAL_EEXP and TA_E_EXPIRED share the value
        /// 13, so one switch cannot list both as cases. Code 10 has no entry in ErrorMessages, so
        /// GetErrorMessage uses its unknown-code text for it.
        /// </summary>
        public const Int32 TA_OK = 0;
        public const Int32 TA_FAIL = 1;
        public const Int32 TA_E_PKEY = 2;
        public const Int32 TA_E_ACTIVATE = 3;
        public const Int32 TA_E_INET = 4;
        public const Int32 TA_E_INUSE = 5;
        public const Int32 TA_E_REVOKED = 6;
        public const Int32 TA_E_GUID = 7;
        public const Int32 TA_E_PDETS = 8;
        public const Int32 TA_E_TRIAL = 9;
        public const Int32 TA_E_REACTIVATE = 10;
        public const Int32 TA_E_COM = 11;
        public const Int32 TA_E_TRIAL_EUSED = 12;
        public const Int32 TA_E_TRIAL_EEXP = 13;
        public const Int32 TA_E_EXPIRED = 13;
        public const Int32 TA_E_INSUFFICIENT_BUFFER = 14;
        public const Int32 TA_E_PERMISSION = 15;
        public const Int32 TA_E_INVALID_FLAGS = 16;
        public const Int32 TA_E_IN_VM = 17;
        public const Int32 TA_E_EDATA_LONG = 18;
        public const Int32 TA_E_INVALID_ARGS = 19;
        public const Int32 TA_E_KEY_FOR_TURBOFLOAT = 20;
        public const Int32 TA_E_INET_DELAYED = 21;
        public const Int32 TA_E_FEATURES_CHANGED = 22;
        public const Int32 TA_E_NO_MORE_DEACTIVATIONS = 24;
        public const Int32 TA_E_ACCOUNT_CANCELED = 25;
        public const Int32 TA_E_ALREADY_ACTIVATED = 26;
        public const Int32 TA_E_INVALID_HANDLE = 27;
        public const Int32 TA_E_ENABLE_NETWORK_ADAPTERS = 28;
        public const Int32 TA_E_ALREADY_VERIFIED_TRIAL = 29;
        public const Int32 TA_E_TRIAL_EXPIRED = 30;
        public const Int32 TA_E_MUST_SPECIFY_TRIAL_TYPE = 31;
        public const Int32 TA_E_MUST_USE_TRIAL = 32;
        public const Int32 TA_E_NO_MORE_TRIALS_ALLOWED = 33;
        public const Int32 TA_E_BROKEN_WMI = 34;
        public const Int32 TA_E_INET_TIMEOUT = 35;
        public const Int32 TA_E_INET_TLS = 36;
        private static class Native64
        {
            /// <summary>
            /// Every import below binds to this file name, and UnpackDllAndLoad writes the bundled
            /// copy under the same name "t41.dll". The two must be changed together, or the
            /// unpacked file is never found.
            /// </summary>
            public const string TurboactivateDll = "t41.dll";

            /// <summary>
            /// Sequential Unicode layout mirrors the native struct. Field order and types must stay
            /// as they are. nLength is filled with Marshal.SizeOf of this struct before the call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct ACTIVATE_OPTIONS
            {
                public uint nLength;

                /* Extra data is metadata for your own program. */
                [MarshalAs(UnmanagedType.LPWStr)]
                public String sExtraData;
            }

            /// <summary>
            /// Bit flags, so values can be combined with | in GENUINE_OPTIONS.flags.
            /// </summary>
            [Flags]
            public enum GenuineFlags : uint
            {
                TA_SKIP_OFFLINE = 0x1,
                TA_OFFLINE_SHOW_INET_ERR = 0x2 // offline checks will return TA_E_INET if offline days was exceeded or a server error occurred
            }

            /// <summary>
            /// Same layout rule as ACTIVATE_OPTIONS. flags is backed by uint, so it keeps the
            /// native four-byte size between the two uint fields.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct GENUINE_OPTIONS
            {
                public uint nLength;
                public GenuineFlags flags;
                public uint nDaysBetweenChecks;

                // the number of "grace days" that is allowed if in offline mode
                public uint nGraceDaysOnInetErr;
            }

            /// Return Type: uint
            /// versionGUID: PCWSTR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_GetHandle", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern uint TA_GetHandle(
                            [In] [MarshalAs(UnmanagedType.LPWStr)] String versionGUID);


            /// Return Type: int
            /// handle: unsigned int
            /// options: ACTIVATE_OPTIONS*
            [DllImport(TurboactivateDll, EntryPoint = "TA_Activate", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_Activate(
                            [In] uint handle,
                            [In] ref ACTIVATE_OPTIONS options);


            /// Return Type: int
            [DllImport(TurboactivateDll, EntryPoint = "TA_Cleanup", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_Cleanup();


            /// Return Type: int
            /// handle: unsigned int
            /// options: ACTIVATE_OPTIONS*
            [DllImport(TurboactivateDll, EntryPoint = "TA_Activate", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_Activate(
                            [In] uint handle,
                            [In] System.IntPtr options);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PCWSTR->WCHAR*
            /// options: ACTIVATE_OPTIONS*
            [DllImport(TurboactivateDll, EntryPoint = "TA_ActivationRequestToFile", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_ActivationRequestToFile(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename,
                            [In] ref ACTIVATE_OPTIONS options);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PCWSTR->WCHAR*
            /// options: ACTIVATE_OPTIONS*
            [DllImport(TurboactivateDll, EntryPoint = "TA_ActivationRequestToFile", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_ActivationRequestToFile(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename,
                            [In] System.IntPtr options);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PWCHAR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_ActivateFromFile", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_ActivateFromFile(
                            [In] uint handle,
                            [In] [Out] [MarshalAs(UnmanagedType.LPWStr)] string filename);


            /// Return Type: int
            /// handle: unsigned int
            /// productKey: PCWSTR->WCHAR*
            /// flags: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_CheckAndSavePKey", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_CheckAndSavePKey(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string productKey,
                            [In] TA_Flags flags);


            /// Return Type: int
            /// handle: unsigned int
            /// erasePkey: BYTE->unsigned char
            [DllImport(TurboactivateDll, EntryPoint = "TA_Deactivate", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_Deactivate(
                            [In] uint handle,
                            [In] byte erasePkey);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PCWSTR->WCHAR*
            /// erasePkey: BYTE->unsigned char
            [DllImport(TurboactivateDll, EntryPoint = "TA_DeactivationRequestToFile", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_DeactivationRequestToFile(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename,
                            [In] byte erasePkey);


            /// <summary>
            /// Retrieves the extra data that is offline-signed in the activation, use this to call GetExtraDataW in C/C++
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="lpValueStr">A pointer to a string buffer</param>
            /// <param name="cchValue">The size of the buffer.</param>
            /// <returns>Return Type: int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_GetExtraData", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_GetExtraData(
                            [In] uint handle,
                            [Out] StringBuilder lpValueStr,
                            [In] int cchValue);


            /// <summary>
            ///  Retrieves the value of a feature stored in the activation
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="featureName">The name of the feature value</param>
            /// <param name="lpValueStr">A pointer to a string buffer</param>
            /// <param name="cchValue">The size of the buffer.</param>
            /// <returns>Return Type: int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_GetFeatureValue", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_GetFeatureValue(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string featureName,
                            [Out] StringBuilder lpValueStr,
                            [In] int cchValue);

            /// <summary>
            /// Returns the current activation's product key.
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="lpPKeyStr">The product key string.</param>
            /// <param name="cchPKey">The size of the buffer.</param>
            /// <returns>int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_GetPKey", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_GetPKey(
                            [In] uint handle,
                            [Out] StringBuilder lpPKeyStr,
                            [In] int cchPKey);


            /// Return Type: int
            /// handle: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_IsActivated", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_IsActivated(
                            [In] uint handle);


            /// Return Type: int
            /// handle: unsigned int
            /// date_time: PCWSTR->WCHAR*
            /// flags: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_IsDateValid", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_IsDateValid(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string date_time,
                            [In] TA_DateCheckFlags flags);


            /// Return Type: int
            /// handle: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_IsGenuine", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_IsGenuine(
                            [In] uint handle);


            /// Return Type: int
            /// handle: unsigned int
            /// options: GENUINE_OPTIONS*
            [DllImport(TurboactivateDll, EntryPoint = "TA_IsGenuineEx", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_IsGenuineEx(
                            [In] uint handle,
                            [In] ref GENUINE_OPTIONS options);


            /// <summary>
            /// Check if the activation is genuine, and if not, how many more days the app should work
            /// without being activated. This won't go to the network if the app is already activated.
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="nDaysBetweenChecks">The number of days between when the app should go online to check if the activation is still genuine</param>
            /// <param name="nGraceDaysOnInetErr">The number of "offline grace days," that if an Internet error occurs, will allow the app to work, instead of deactivating itself</param>
            /// <param name="DaysRemaining">The number of days the app should work without being activated</param>
            /// <param name="inGracePeriod">If TRUE, only nGraceDaysOnInetErr is used instead of nDaysBetweenChecks</param>
            /// <returns>Return Type: int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_GenuineDays", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_GenuineDays(
                            [In] uint handle,
                            [In] uint nDaysBetweenChecks,
                            [In] uint nGraceDaysOnInetErr,
                            [In] [Out] ref uint DaysRemaining,
                            [In] [Out] ref char inGracePeriod);


            /// Return Type: int
            /// handle: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_IsProductKeyValid", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_IsProductKeyValid(
                            [In] uint handle);


            /// Return Type: int
            /// proxy: PCWSTR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_SetCustomProxy", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_SetCustomProxy(
                            [In] [MarshalAs(UnmanagedType.LPWStr)] String proxy);


            /// <summary>
            /// Returns the number of days remaining in the trial
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="useTrialFlags">Can be TA_SYSTEM, TA_USER</param>
            /// <param name="DaysRemaining">Pointer to unsigned int that receives the number of days remaining</param>
            /// <returns>TA_OK, TA_FAIL, TA_E_TRIAL_E*</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_TrialDaysRemaining", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_TrialDaysRemaining(
                            [In] uint handle,
                            [In] TA_Flags useTrialFlags,
                            [In] [Out] ref uint DaysRemaining);


            /// <summary>
            /// Starts the trial
            /// </summary>
            /// <param name="handle">The TurboActivate handle</param>
            /// <param name="flags">Can be TA_USER or TA_SYSTEM</param>
            /// <param name="extra_data">Extra offline-signed data</param>
            /// <returns>int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_UseTrial", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_UseTrial(
                            [In] uint handle,
                            [In] TA_Flags flags,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string extra_data);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PCWSTR->WCHAR*
            /// extra_data: PCWSTR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_UseTrialVerifiedRequest", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_UseTrialVerifiedRequest(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string extra_data);


            /// Return Type: int
            /// handle: unsigned int
            /// filename: PCWSTR->WCHAR*
            /// flags: unsigned int
            [DllImport(TurboactivateDll, EntryPoint = "TA_UseTrialVerifiedFromFile", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_UseTrialVerifiedFromFile(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename,
                            [In] TA_Flags flags);


            /// Return Type: int
            /// handle: unsigned int
            /// flags: unsigned int
            /// trialExtension: PCWSTR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_ExtendTrial", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_ExtendTrial(
                            [In] uint handle,
                            [In] TA_Flags flags,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string trialExtension);


            /// <summary>
            /// Reads the product details file from a file path
            /// </summary>
            /// <param name="filename">The path to the product details file</param>
            /// <returns>int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_PDetsFromPath", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_PDetsFromPath(
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string filename);


            /// <summary>
            /// Reads the product details file as a resource. Embed the TurboActivate.dat product details file as a Binary resource in your executable.
            /// </summary>
            /// <param name="pArray">The TurboActivate.dat resource as a byte[]</param>
            /// <param name="nSize">The size of the byte[]</param>
            /// <returns>int</returns>
            [DllImport(TurboactivateDll, EntryPoint = "TA_PDetsFromByteArray", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_PDetsFromByteArray(
                            [In] [MarshalAs(UnmanagedType.LPArray)] byte[] pArray,
                            [In] int nSize);


            /// Return Type: int
            /// handle: unsigned int
            /// directory: PCWSTR->WCHAR*
            [DllImport(TurboactivateDll, EntryPoint = "TA_SetCustomActDataPath", CallingConvention = CallingConvention.Cdecl,
                CharSet = CharSet.Unicode)]
            public static extern int TA_SetCustomActDataPath(
                            [In] uint handle,
                            [In] [MarshalAs(UnmanagedType.LPWStr)] string directory);
        }

        /// <summary>
        /// Bit flags passed to TA_IsDateValid.
        /// </summary>
        [Flags]
        public enum TA_DateCheckFlags : uint
        {
            TA_HAS_NOT_EXPIRED = 1
        }

        /// <summary>
        /// Bit flags. Per the message for code 15, TA_SYSTEM can fail without an elevated process,
        /// and TA_USER avoids that.
        /// </summary>
        [Flags]
        public enum TA_Flags : uint
        {
            TA_SYSTEM = 0x0001,

            TA_USER = 0x0002,

            TA_DISALLOW_VM = 0x0004,
        }

        /// <summary>
        /// Thrown by LoadTurboActivateLibrary once every attempt has failed. The message lists one
        /// line per failed attempt.
        /// </summary>
        public class TurboActivateLoadException : Exception
        {
            public TurboActivateLoadException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Sets the extra directory the Windows loader searches for DLLs in this process. A later
        /// call replaces the earlier directory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Makes t41.dll loadable, or throws TurboActivateLoadException. It first tries the normal
        /// search path, then a bundled copy in a temp folder, and then that unpack once more. Each
        /// failed step adds a line to errors and moves on to the next attempt through goto case.
        /// </summary>
        public static void LoadTurboActivateLibrary()
        {
            List<string> errors = new List<string>();
            // The first attempt only probes whatever t41.dll the normal search path finds, and
            // writes nothing to disk.
            var checkResult = CheckTAWorks();
            switch (checkResult.ResultCode)
            {
                case TurboActivateCheckOperationResultEnum.OK: return;//okay, we are done
                // A DLL that is found but fails to start is recorded, and then the bundled copy is
                // tried as well.
                case TurboActivateCheckOperationResultEnum.OtherFailure: errors.Add("The local TurboActivate.dll exists but an error happened when trying to initialize: " + checkResult.ExceptionMessage);
                    goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                case TurboActivateCheckOperationResultEnum.DllNofFound:
                // CheckTAWorks never returns these two values. They share the unpack path with
                // DllNofFound.
                case TurboActivateCheckOperationResultEnum.CantCreateDirectory:
                case TurboActivateCheckOperationResultEnum.CantWriteToDestination:
                    // The folder name is the SHA-1 of the bundled DLL bytes. Each distinct build
                    // gets its own folder under the temp path, and reruns of the same build reuse
                    // it.
                    string tempDirName = HashingUtil.Sha1FromBytes(Resources.TurboActivate41Dll);
                    String tempDir = Path.Combine(Path.GetTempPath(), tempDirName);
                    checkResult = UnpackDllAndLoad(tempDir);
                    switch (checkResult.ResultCode)
                    {
                        case TurboActivateCheckOperationResultEnum.OK: return; //File was already extracted and loaded and complete
                        case TurboActivateCheckOperationResultEnum.CantCreateDirectory: errors.Add("Operating system seems to be malfunctioning. Updater failed to create directory in a user Temp directory.: " + checkResult.ExceptionMessage);
                            goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                        case TurboActivateCheckOperationResultEnum.CantWriteToDestination: errors.Add("Updater failed to write TurboActivate.dll into a user Temp directory.: " + checkResult.ExceptionMessage);
                            goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                        case TurboActivateCheckOperationResultEnum.OtherFailure: errors.Add("The TurboActivate.dll has been downloaded to user Temp directory but an error happened when trying to initialize: " + checkResult.ExceptionMessage);
                            goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                        case TurboActivateCheckOperationResultEnum.DllNofFound:
                            string dllName = tempDirName;

                            // The second attempt repeats the unpack and load into the same temp
                            // folder.
                            checkResult = UnpackDllAndLoad(tempDir);
                            switch (checkResult.ResultCode)
                            {
                                case TurboActivateCheckOperationResultEnum.OK: return;//one of the checks passed, we are done
                                case TurboActivateCheckOperationResultEnum.CantCreateDirectory: errors.Add("Updater failed to create directory a directory " + Path.GetFullPath(dllName) + ": " + checkResult.ExceptionMessage);
                                    goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                                case TurboActivateCheckOperationResultEnum.CantWriteToDestination: errors.Add("Updater failed to write TurboActivate.dll into a directory " + Path.GetFullPath(dllName) + ": " + checkResult.ExceptionMessage);
                                    goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                                case TurboActivateCheckOperationResultEnum.OtherFailure: errors.Add("The TurboActivate.dll has been saved tp to " + Path.GetFullPath(dllName) + " but an error happened when trying to initialize: " + checkResult.ExceptionMessage);
                                    goto case TurboActivateCheckOperationResultEnum.DllNofFound;
                                // Every attempt failed. All collected messages go into one
                                // exception, each on its own line prefixed with "   -  ".
                                case TurboActivateCheckOperationResultEnum.DllNofFound:
                                    string errorDesc = string.Join("\n", errors.Select(s => "\n   -  " + s));
                                    throw new TurboActivateLoadException("Failed to initialize TurboActivate library\n" + errorDesc);
                                // These defaults can only be reached if a new enum member is added
                                // without a matching case in these switches.
                                default: throw new ArgumentOutOfRangeException();
                            }
                        default: throw new ArgumentOutOfRangeException();
                    }
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Outcome of one load attempt. LoadTurboActivateLibrary handles every member in three
        /// nested switches, so a new member needs a case in each of them.
        /// </summary>
        private enum TurboActivateCheckOperationResultEnum
        {
            OK,
            DllNofFound,
            CantCreateDirectory,
            CantWriteToDestination,
            OtherFailure
        }
        private class TurboActivateCheckOperationResult
        {
            public TurboActivateCheckOperationResultEnum ResultCode { get;} 
            public string ExceptionMessage { get; } 
            public Exception Exception { get; } 

            public TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum resultCode, Exception x)
            {
                ResultCode = resultCode;
                // For example, an UnauthorizedAccessException with the message "Access denied."
                // gives "Access denied.(UnauthorizedAccessException)". A null exception gives "".
                ExceptionMessage = x==null? "" : x.Message + "(" + x.GetType().Name + ")";
                Exception = x;
            }
        }
        /// <summary>
        /// Loads the TurboActivate dll
        /// </summary>
        /// <returns>An TurboActivateCheckOperationResult instance with ResultCode is one of these values:
        /// OK - no problem
        /// DllNofFound - There is not TurboActivate.dll in the load path
        /// OtherFailure - If the type of exception which occured during the check/load is none of the above
        /// </returns>
        private static TurboActivateCheckOperationResult CheckTAWorks()
        {
            // Calling any import makes the runtime load t41.dll and bind its export. The returned
            // handle is discarded, because only loading is being tested here.
            try
            {
                Native64.TA_GetHandle("test");

                return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.OK, null);
            }
            catch (Exception x)
            {
                // A DLL without the expected export counts as not found, so the bundled copy is
                // tried as well.
                if (x is DllNotFoundException || x is EntryPointNotFoundException)
                {
                    return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.DllNofFound, x);
                }
                return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.OtherFailure, x);
            }
        }

        /// <summary>
        /// Unpacks TurboActivate.dll from the updater executable into a directory, then loads it
        /// </summary>
        /// <param name="dllPath"></param>
        /// <returns>An TurboActivateCheckOperationResult instance with ResultCode is one of these values:
        /// OK - no problem
        /// DllNofFound - There is not TurboActivate.dll in the load path
        /// CantCreateDirectory - The directory cannot be created 
        /// CantWriteToDestination - The file cannot be saved into this location (disk issue or no permissions etc)
        /// OtherFailure - If the type of exception which occured during the check/load is none of the above
        /// </returns>
        private static TurboActivateCheckOperationResult UnpackDllAndLoad(string dllPath)
        {
            // Each stage has its own catch, so the caller can tell directory, write and load
            // failures apart.
            try
            {
                DirectoryUtil.CreateDirectory(dllPath);
            }
            catch (Exception x)
            {
                return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.CantCreateDirectory, x);
            }

            try
            {
                string newDllFile = System.IO.Path.Combine(dllPath, "t41.dll");
                byte[] bundledDll = Resources.TurboActivate41Dll;
                // The file is written only when it is missing or its bytes differ from the bundled
                // ones. A copy left by an earlier run is reused unchanged, and an altered copy is
                // overwritten.
                if (!File.Exists(newDllFile) || !File.ReadAllBytes(newDllFile).SequenceEqual(bundledDll))
                    File.WriteAllBytes(newDllFile, bundledDll);
            }
            catch(Exception x)
            {
                return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.CantWriteToDestination, x);
            }

            try
            {
                // This must run before CheckTAWorks, so that the load also searches dllPath.
                SetDllDirectory(dllPath);
            }
            catch (Exception x)
            {
                // The original exception is wrapped so the message names the call that failed.
                return new TurboActivateCheckOperationResult(TurboActivateCheckOperationResultEnum.OtherFailure, new Exception("kernel32 call to SetDllDirectory failed. " + x.Message));
            }
            return CheckTAWorks();

        }


        /// <summary>
        /// Loads the TurboActivate.dat file
        /// </summary>
        /// <param name="file">The TurboActivate.dat as a binary resource in your executable</param>
        /// <returns>TA_OK, TA_FAIL, TA_E_GUID, TA_E_PDETS</returns>
        public static int LoadTurboActivateDatFile(byte[] file)
        {
            // The whole array length is passed as nSize. A null array throws
            // NullReferenceException before the native call.
            return Native64.TA_PDetsFromByteArray(file, file.Length);
        }

        /// <summary>
        /// Deactivate a product key
        /// </summary>
        /// <param name="versionGuid">The version guid associated with the product</param>
        /// <returns>TA_OK, TA_FAIL, TA_E_INVALID_FLAGS, TA_E_GUID, TA_E_PDETS, TA_E_PKEY, TA_E_INET, TA_E_REVOKED</returns>
        public static int Deactivate(String versionGuid)
        {
            // Debug.Assert checks only in Debug builds. In Release a null GUID is passed on to
            // TA_GetHandle.
            Debug.Assert(versionGuid != null);
            // 1 is passed for erasePkey.
            return Native64.TA_Deactivate(Native64.TA_GetHandle(versionGuid), 1);
        }


        /// <summary>
        /// Checks the product key using TurboActivate.dll and then activates it.
        /// </summary>
        /// <param name="versionGuid">The version guid associated with the product</param>
        /// <param name="key">The product key</param>
        /// <returns>TA_OK, TA_FAIL, TA_E_PKEY, TA_E_GUID, TA_E_INUSE, TA_E_INET, TA_E_ALREADY_ACTIVATED, TA_E_COM</returns>
        public static int CheckKeyAndActivate(String versionGuid, String key)
        {
            Debug.Assert(versionGuid != null);

            Debug.Assert(key != null);
            uint handle = Native64.TA_GetHandle(versionGuid);

            // Only COM and Internet errors stop here. Any other state, including an existing
            // activation, goes on to saving the key.
            var activated = Native64.TA_IsActivated(handle);
            // Stop on a COM (WMI) error or when the server can't be reached
            if (activated == TA_E_COM || activated == TA_E_INET)
                return activated;
            
            // Check product key with TurboActivate.dll
            int rc = Native64.TA_CheckAndSavePKey(handle, key, TA_Flags.TA_USER);
            // A failure from saving the key is returned as-is, and TA_Activate is then never
            // called.
            if (rc != TA_OK)
                    return rc;

            var lpActivateExtraData = new Native64.ACTIVATE_OPTIONS
            {
                // The version of the structure passed, allows us to increment the structure in the future
                nLength = (uint)Marshal.SizeOf(typeof(Native64.ACTIVATE_OPTIONS)),
                // Extra data is just metadata for your own use
                sExtraData = "ObnoRo " + Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
            return Native64.TA_Activate(handle, ref lpActivateExtraData);
        }

        /// <summary>
        /// Checks if the app is activated
        /// </summary>
        /// <param name="versionGuid">The version guid associated with the product</param>
        /// <returns>TA_OK (0) if the app is activated, TA_E_COM(11) wmi malfunctioned, TA_E_INET(4) error connecting to the internet,
        /// TA_FAIL if not activated, TA_E_EXPIRED(13) if trial expired</returns>
        public static int IsActivated(String versionGuid)
        {
            // Like Deactivate, this checks only in Debug builds.
            Debug.Assert(versionGuid != null);
            return Native64.TA_IsActivated(Native64.TA_GetHandle(versionGuid));
        }

        /// <summary>
        /// Try parse the YYYY-MM-DD date
        /// </summary>
        /// <param name="dateString">The date string</param>
        /// <param name="dateTime">The result DateTime</param>
        /// <returns>True if parsed, False otherwise</returns>
        public static bool TryParseDateIso(string dateString, out DateTime dateTime)
        {
            // Requires exactly the "yyyy-MM-dd" pattern under the invariant culture. Surrounding
            // spaces, other separators or a time part make it fail. On failure dateTime is
            // DateTime.MinValue, and on success its Kind is Unspecified.
            return DateTime.TryParseExact(dateString, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
        }


        /// <summary>
        /// Checks if a user has an activation which contains the feature named 'updates_expire_date'. This feature value has to be assigned in Limelm to the at least one of the product keys which should be accepted for this product, ensuring
        /// time-lmited ability to download updates (matching the date) and correctitly activating the product with it's older versions.
        /// </summary>
        /// <param name="versionGuid">The version guid associated with the product</param>
        /// <param name="errors">A list of error messages. It may contain both Turboactivate errors (incl "Product not activated" code) or
        /// problem with absence or malformatted updates_expire_date value</param>
        /// <param name="updateExpireDateTime">The parsed update_expire_date. For trial users/activations the value will be missing.</param>
        /// <returns></returns>
        public static bool IsActivatedAndDateFeature(String versionGuid, out List<string> errors,
            out DateTime updateExpireDateTime)
        {
            // This stays MinValue unless the feature date parses, so callers must check the return
            // value before using the date.
            updateExpireDateTime = DateTime.MinValue;
            var messages = new List<string>();
            uint handle = Native64.TA_GetHandle(versionGuid);

            var taState = Native64.TA_IsActivated(handle);
            Native64.TA_IsGenuine(handle);

            switch (taState)
            {
                case TA_E_PDETS: messages.Add($"TurboActivate Error: No dll found"); break;
                case TA_E_COM: messages.Add($"TurboActivate Error: ComException"); break;
                case TA_E_IN_VM: messages.Add($"TurboActivate Error: Is Virtual Machine"); break;
                case TA_FAIL: messages.Add($"TurboActivate Error: Fail. ({taState})"); break;
                case TA_OK:
                // TA_E_FEATURES_CHANGED is handled like TA_OK, so the feature value is still read.
                case TA_E_FEATURES_CHANGED:
                    // The StringBuilder capacity and the cch argument are both 255 and must stay
                    // equal.
                    StringBuilder featureValue = new StringBuilder(255);
                    if (Native64.TA_GetFeatureValue(handle, "updates_expire_date", featureValue, 255) == TA_OK)
                    {
                        DateTime uedt = DateTime.MinValue;
                        string featureText = featureValue.ToString();
                        // Only the first 10 characters are parsed, so anything after "yyyy-MM-dd"
                        // is ignored. Values shorter than 10 characters fail without being parsed.
                        bool success = featureText.Length >= 10 && TryParseDateIso(featureText.Substring(0, 10), out uedt);
                        // On a failed parse uedt is still MinValue, so the out value is MinValue
                        // as well.
                        updateExpireDateTime = uedt;
                        if (!success)
                        {
                            messages.Add($"TurboActivate Error: Invalid date format in a feature value updates_expire_date.");
                        }
                    }
                    else
                    {
                        messages.Add($"TurboActivate Error: Product has no feature value updates_expire_date ");
                    }

                    break;
                // Any code not listed above is reported by its number.
                default: messages.Add($"Other TurboActivate Error: {taState}"); break;
            }
            errors = messages;
            // Returns true exactly when no message was added. errors is never null.
            return errors.Count == 0;
        }

        /// <summary>
        /// Call this function on exit or when you want the TurboActivate library to clean itself up.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                // Exceptions are swallowed, so this can be called on exit even when t41.dll was
                // never loaded.
                Native64.TA_Cleanup();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a friendly error message.
        /// </summary>
        /// <param name="taErrorCode">The error code that TurboActivate returned.</param>
        /// <returns>A human friendly error message.</returns>
        public static string GetErrorMessage(int taErrorCode)
        {

            // Unknown codes show hex, then decimal. For example, 10 gives "Unknown Error code A
            // 10".
            return ErrorMessages.ContainsKey(taErrorCode) ? ErrorMessages[taErrorCode] : $"Unknown Error code {taErrorCode:X} {taErrorCode}";
        }
    }
}
