/*
 * Resolves which account owns a process through P/Invoke into advapi32 and kernel32. The process
 * token is opened for query, its TokenUser SID is converted to a string, and that string is looked
 * up as a DOMAIN\name pair. processHandle_2_OwnerName chains processHandle_2_SID and SID_2_Name,
 * and PID_2_SID runs the same SID step from a process ID.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace LogonTimerService
{
    public class Process2user
    {
        enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// The values must follow the Win32 numbering, since they are passed straight to
        /// GetTokenInformation; only TokenUser is used.
        /// </summary>
        enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        }

        /// <summary>
        /// Query access is enough for GetTokenInformation.
        /// </summary>
        public const int TOKEN_QUERY = 0X00000008;
        private const int ERROR_NO_MORE_ITEMS = 259;

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountSid(string lpSystemName, IntPtr Sid, StringBuilder name, ref int cbName, StringBuilder ReferencedDomainName, ref int cbReferencedDomainName, out int peUse);
        [DllImport("advapi32")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);
        [DllImport("kernel32")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokeInfoLength, ref int reqLength);
        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
                    IntPtr pSID,
                    out IntPtr ptrSid);
        [DllImport("advapi32", CharSet = CharSet.Auto)]
        extern static bool ConvertStringSidToSid(
                    [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
                    out IntPtr pSID);

        /// <summary>
        /// The layout matches the Win32 SID_AND_ATTRIBUTES, so PtrToStructure reads the SID pointer
        /// from the start of the TOKEN_USER buffer.
        /// </summary>
        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }
        struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }


        /// <summary>
        ///  get the user SID from a process handle, behind the scene, it opens process token, and extracts user SID
        /// </summary>
        /// <param name="pHandle"> the process handle, probably from processInfo structure, or Process class</param>
        /// <returns>true if the SID string was retrieved</returns>
        public static bool processHandle_2_SID(IntPtr pHandle, out string SID)
        {
            // If the token cannot be opened, the method returns false and SID keeps the literal
            // text "null".
            int access = TOKEN_QUERY;
            IntPtr procToken = IntPtr.Zero;
            bool returnValue = false;
            SID = "null";
            try
            {
                if (OpenProcessToken(pHandle, access, ref procToken))
                {
                    returnValue = ProcessTokenToSid(procToken, out SID);
                    // The token is closed once the SID string has been copied out.
                    CloseHandle(procToken);
                }
                return returnValue;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero if OpenProcessToken fails; otherwise the caller owns the token
        /// handle and must close it.
        /// </summary>
        public static void processHandle_2_Token(IntPtr pHandle, out IntPtr token)
        {
            int access = TOKEN_QUERY;
            IntPtr procToken = IntPtr.Zero;
            try
            {
                OpenProcessToken(pHandle, access, ref procToken);
            }
            catch (Exception)
            {
            }
            token = procToken;
        }

        /// <summary>
        /// Internal method, reads the user SID from a process token.
        /// </summary>
        /// <param name="pToken">the pointer to a process token</param>
        /// <returns>true if a string SID was retrieved from that token.</returns>
        private static bool ProcessTokenToSid(IntPtr pToken, out string stringSID)
        {
            TOKEN_USER tokenUser;
            int cb = 0;
            IntPtr _ptrUser = IntPtr.Zero;
            bool _result = false;
            stringSID = "null";
            try
            {
                // This call, with a zero-length buffer, only queries the size: it fails and sets
                // cb to the number of bytes needed.
                _result = GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, cb, ref cb);
            }
            catch
            {
                return false;
            }
            // If the size query leaves cb at 0, the next call fails and the method returns false.
            _ptrUser = Marshal.AllocHGlobal(cb);


            try
            {
                _result = GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenUser, _ptrUser, cb, ref cb);
                if (_result)
                {
                    // tokenUser.User.Sid points inside _ptrUser, so the conversion must finish
                    // before the finally block frees that buffer.
                    tokenUser = (TOKEN_USER)Marshal.PtrToStructure(_ptrUser, typeof(TOKEN_USER));
                    IntPtr pstr = IntPtr.Zero;
                    _result = ConvertSidToStringSid(tokenUser.User.Sid, out pstr);
                    stringSID = Marshal.PtrToStringAuto(pstr);
                    // ConvertSidToStringSid allocates the string with LocalAlloc, so LocalFree
                    // releases it after it is copied.
                    LocalFree(pstr);
                }

                return _result;

            }
            catch
            {
                return false;

            }

            finally
            {
                Marshal.FreeHGlobal(_ptrUser);
            }
        }




        /// <summary>
        /// Get the SID of the owner of the process ID.
        /// </summary>
        /// <param name="PID">The Process ID for which to get the owner</param>
        /// <returns>false if the process could not be opened</returns>
        public static bool PID_2_SID(int PID, out string SID)
        {
            SID = String.Empty;

            try
            {
                // The using block disposes the Process, and its handle, once the SID has been
                // read.
                using (Process pProcess = Process.GetProcessById(PID))
                    return processHandle_2_SID(pProcess.Handle, out SID);
            }
            catch
            {
                return false;
            }
        }


        public static string processHandle_2_OwnerName(IntPtr pHandle)
        {
            int use;
            string _tmpSID;

            if (processHandle_2_SID(pHandle, out _tmpSID))
            {
                return SID_2_Name(_tmpSID, out use);
            }

            else
            {
                return null;
            }

        }
        public static string SID_2_Name(String stringSID, out int _use)
        {
            // Both buffers hold 255 characters and are passed by reference as their capacities.
            int nameLength = 255;
            int refdomainLength = 255;
            StringBuilder refdomainName = new StringBuilder(refdomainLength);
            StringBuilder name;
            name = new StringBuilder(nameLength);
            IntPtr Sid;


            // Converted back to a binary SID because LookupAccountSid takes a pointer; LocalFree
            // releases it after the lookup.
            ConvertStringSidToSid(stringSID, out Sid);
            _use = 0;
            // A null system name looks the account up on the local computer.
            bool found = LookupAccountSid(null, Sid, name, ref nameLength, refdomainName, ref refdomainLength, out _use);
            LocalFree(Sid);
            // On success, the result is DOMAIN\name, which getOwnerNameFromSessionID splits on the
            // backslash. On failure, Win32Exception takes the error code saved by LookupAccountSid
            // through SetLastError.
            if (found)
            {
                return refdomainName.ToString() + @"\" + name.ToString();
            }
            else
                throw new Win32Exception();
        }
    }
}
