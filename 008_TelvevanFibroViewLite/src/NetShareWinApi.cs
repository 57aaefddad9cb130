/*
 * Declares the P/Invoke entry points and struct layouts used to list network shares, read one
 * share's security descriptor, walk its DACL entries and turn each SID into a string or account
 * name. The Net* functions return status codes and allocate buffers that the caller releases with
 * NetApiBufferFree. The boolean advapi32 functions report failure through their return value, with
 * the error code in Marshal.GetLastWin32Error because SetLastError is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// The Windows share and security API (netapi32, advapi32) that NetShare calls.
    /// </summary>
    internal static class NetShareWinApi
    {
        /// <summary>
        /// Level selects which SHARE_INFO layout the buffer holds, matching the struct names below.
        /// resumeHandle carries the position between calls when one call does not return all
        /// totalEntries.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen, out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr bufPtr);

        /// <summary>
        /// Each buffer returned by NetShareEnum or NetShareGetInfo must be passed here once it has
        /// been read, or the memory stays allocated.
        /// </summary>
        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The DACL pointer points into the security descriptor, so it is valid only until that
        /// buffer is freed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetSecurityDescriptorDacl(IntPtr pSecurityDescriptor, [MarshalAs(UnmanagedType.Bool)] out bool bDaclPresent, ref IntPtr pDacl, [MarshalAs(UnmanagedType.Bool)] out bool bDaclDefaulted);

        /// <summary>
        /// With AclSizeInformation the ACL_SIZE_INFORMATION struct is filled, and its AceCount
        /// bounds the indexes passed to GetAce.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetAclInformation(IntPtr pAcl, ref ACL_SIZE_INFORMATION pAclInformation, uint nAclInformationLength, ACL_INFORMATION_CLASS dwAclInformationClass);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int GetAce(IntPtr aclPtr, int aceIndex, out IntPtr acePtr);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int GetLengthSid(IntPtr pSid);

        /// <summary>
        /// The string returned through ptrSid is allocated by the system and is released with
        /// LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSid, out IntPtr ptrSid);

        /// <summary>
        /// Both buffers are sized by the character counts passed in. When one is too small the call
        /// fails and the counts are set to the sizes needed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountSid(string lpSystemName, [MarshalAs(UnmanagedType.LPArray)] byte[] sid, StringBuilder lpName, ref uint cchName, StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;
            public int ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
            public int Permissions;
            public int MaxUsers;
            public int CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }

        /// <summary>
        /// The field order must match the native structure. shi502_security_descriptor points into
        /// the same buffer as the strings, so it is valid only while that buffer is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_netname;
            public int shi502_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_remark;
            public int shi502_permissions;
            public int shi502_max_uses;
            public int shi502_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi502_passwd;
            public int shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACL_SIZE_INFORMATION
        {
            public uint AceCount;
            public uint AclBytesInUse;
            public uint AclBytesFree;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACE_HEADER
        {
            public byte AceType;
            public byte AceFlags;
            public short AceSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACCESS_ALLOWED_ACE
        {
            public ACE_HEADER Header;
            public int Mask;
            /// <summary>
            /// This field holds only the first four bytes of the SID, which continues past the end
            /// of the struct. Its address is the ACE pointer plus the offset of SidStart, and
            /// GetLengthSid gives its full length.
            /// </summary>
            public int SidStart;
        }

        public enum ACL_INFORMATION_CLASS
        {
            AclRevisionInformation = 1,
            AclSizeInformation
        }

        public enum SID_NAME_USE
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
    }
}
