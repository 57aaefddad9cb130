/*
 * Reads Windows file shares, and who may use them, through native calls. GetShares enumerates the
 * shares on a server in one call, walks the returned buffer as an array of fixed-size structures,
 * and keeps those whose type equals the requested one. For each kept share it asks
 * GetShareTrustees for its access list. GetShareTrustees fetches the share's security descriptor,
 * walks the access-allowed entries of its DACL, resolves each SID to a name and domain, and maps
 * the entry's access mask to a SharePermission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// Helper class for the management of Windows network shares.
    /// Provides static methods to enumerate network shares and their trustees. 
    /// </summary>
    /// <remarks>
    /// Uses the Windows SHARE API for all underlying operations.
    /// </remarks>
    internal class NetShare
    {
        /// <summary>
        /// Share permission level
        /// </summary>
        public enum SharePermission : int
        {
            /// <summary>
            /// Numbering starts at 1, so a trustee whose mask matches none of the known levels
            /// keeps the default value 0, which is no named member.
            /// </summary>
            FullControl = 1,
            ReadWrite,
            ReadOnly
        }

        public class ShareTrustee
        {
            public string Name { get; set; }

            public string Domain { get; set; }

            public SharePermission Permission { get; set; }
        }

        public class ShareInfo
        {
            public string NetName;

            public int ShareType;

            public string Path;

            public ShareTrustee[] Trustees;
        }

        /// <summary>
        /// Returns information about the shares of the given type in a list
        /// </summary>
        /// <param name="serverName">the service to retrieve the information from</param>
        /// <param name="shareType">The type of the shares to list</param>
        /// <returns>The shares of the given type</returns>
        /// <remarks>This call executes on the server.  The user must therefore have administrative
        /// control over the remote machine.</remarks>
        [HandleProcessCorruptedStateExceptions]
        public static IEnumerable<ShareInfo> GetShares(string serverName, int shareType)
        {
            var list = new List<ShareInfo>();
            
            int entriesRead, totalEntries;
            var offresume = 0;
            IntPtr ptrShareInfo;

            //Call method
            var result = NetShareWinApi.NetShareEnum(serverName, 2, out ptrShareInfo, -1, out entriesRead, out totalEntries, ref offresume);
            // Entries are read only when the call returns 0 and reports at least one entry;
            // otherwise the list stays empty.
            if (result == 0 && entriesRead > 0)
            {
                //Define a type as starting point for Pointer arithmetics
                var shareInfoStructureType = typeof(NetShareWinApi.SHARE_INFO_2);
                //Retrieve the size of the structure
                var shareInfoStructInterval = Marshal.SizeOf(shareInfoStructureType);

                // Entries lie back to back, so each one is found by stepping the address by the
                // structure size; for example, with three entries at address B they are read at B,
                // B plus size, and B plus twice the size.
                for (long i = 0, ptrInt = ptrShareInfo.ToInt64();
                    i < entriesRead;
                    i++, ptrInt += shareInfoStructInterval)
                {
                    //Unmarshal next structure from pointervalue
                    var nextShareInfoStruct = (NetShareWinApi.SHARE_INFO_2)
                        System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(ptrInt),
                                    shareInfoStructureType);

                    if (nextShareInfoStruct.ShareType == shareType)
                    {
                        // One extra native lookup is made per share, and only for shares that pass
                        // the type filter.
                        var trustees = GetShareTrustees(serverName, nextShareInfoStruct.NetName);
                        var ssi = new ShareInfo
                        {
                            NetName = nextShareInfoStruct.NetName,
                            Path = nextShareInfoStruct.Path,
                            ShareType = nextShareInfoStruct.ShareType,
                            Trustees= (trustees != null? trustees.ToArray(): null)
                        };
                        list.Add(ssi);
                    }
                }
            }
            //Free memory buffer
            NetShareWinApi.NetApiBufferFree(ptrShareInfo);

            // Never null: an empty list comes back when enumeration fails or no share has the
            // requested type.
            return list;
        }

        /// <summary>
        /// Returns the trustees named by access-allowed entries in the share's DACL, using level
        /// 502, which carries the security descriptor; the list is empty when the share lookup
        /// fails or no DACL is present.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static IEnumerable<ShareTrustee> GetShareTrustees(string serverName, string netName)
        {
            IList<ShareTrustee> shareTrustees = new List<ShareTrustee>();
            IntPtr ptrShareInfo = IntPtr.Zero;
            int err = NetShareWinApi.NetShareGetInfo(serverName, netName, 502, out ptrShareInfo);
            if(err == 0)
            {
                var shareInfo = (NetShareWinApi.SHARE_INFO_502)Marshal.PtrToStructure(ptrShareInfo, typeof(NetShareWinApi.SHARE_INFO_502));

                bool bDaclPresent;
                bool bDaclDefaulted;
                IntPtr daclPtr = IntPtr.Zero;
                NetShareWinApi.GetSecurityDescriptorDacl(shareInfo.shi502_security_descriptor, out bDaclPresent, ref daclPtr, out bDaclDefaulted);
                if(bDaclPresent)
                {
                    var structAcl = new NetShareWinApi.ACL_SIZE_INFORMATION();
                    // Only AceCount is needed from the size information, to bound the loop over
                    // entries.
                    NetShareWinApi.GetAclInformation(daclPtr, ref structAcl, (uint)Marshal.SizeOf(typeof(NetShareWinApi.ACL_SIZE_INFORMATION)), NetShareWinApi.ACL_INFORMATION_CLASS.AclSizeInformation);
                    for (var i = 0; i < structAcl.AceCount; i++)
                    {
                        IntPtr nextAcePointer;
                        err = NetShareWinApi.GetAce(daclPtr, i, out nextAcePointer);
                        // Only access-allowed entries (AceType 0, first byte of the header) grant permissions.
                        if (Marshal.ReadByte(nextAcePointer) != 0) continue;
                        var nextAce = (NetShareWinApi.ACCESS_ALLOWED_ACE)Marshal.PtrToStructure(nextAcePointer, typeof(NetShareWinApi.ACCESS_ALLOWED_ACE));

                        // The SID starts inside the entry at the offset of the SidStart field, so
                        // its address is the entry address plus that offset.
                        IntPtr SidPtr = (IntPtr)((long)nextAcePointer + Marshal.OffsetOf(typeof(NetShareWinApi.ACCESS_ALLOWED_ACE), "SidStart").ToInt64());
                        
                        byte[] sidbyte = null;
                        // The SID is copied into a managed array of its exact length because the
                        // name lookup takes it as bytes.
                        var sidlen = NetShareWinApi.GetLengthSid(SidPtr);
                        sidbyte = new byte[sidlen];
                        Marshal.Copy(SidPtr, sidbyte, 0, sidlen);
                        IntPtr PtrSid;
                        var err2 = NetShareWinApi.ConvertSidToStringSid(sidbyte, out PtrSid);
                        System.Runtime.InteropServices.Marshal.PtrToStringAuto(PtrSid);

                        var strName = new System.Text.StringBuilder();
                        uint cchName = (uint)strName.Capacity;
                        var strDomain = new System.Text.StringBuilder();
                        uint cchDomain = (uint)strDomain.Capacity;

                        NetShareWinApi.SID_NAME_USE peUse;
                        var retapi = NetShareWinApi.LookupAccountSid(null, sidbyte, strName, ref cchName, strDomain, ref cchDomain, out peUse);
                        // When the buffers are too small, the lookup reports the sizes it needs in
                        // cchName and cchDomain; both buffers are grown and the lookup is retried
                        // once. For example, a name needing 21 characters against the default
                        // capacity of 16 grows the name buffer to hold at least 21.
                        if (cchName > (uint)strName.Capacity || cchDomain > (uint)strDomain.Capacity)
                        {
                            strName.EnsureCapacity((int)cchName);
                            strDomain.EnsureCapacity((int)cchDomain);
                            cchName = (uint)strName.Capacity;
                            cchDomain = (uint)strDomain.Capacity;
                            retapi = NetShareWinApi.LookupAccountSid(null, sidbyte, strName, ref cchName, strDomain, ref cchDomain, out peUse);
                        }
                        
                        var shareTrustee = new ShareTrustee
                        {
                            Name = strName.ToString(),
                            Domain = strDomain.ToString()
                        };

                        // Checks run from the widest mask down: each mask contains all the bits of
                        // the next, so a full-control mask would also pass the read-write and
                        // read-only tests if those came first.
                        if ((nextAce.Mask & 2032127) == 2032127) shareTrustee.Permission = SharePermission.FullControl;                        
                        else if ((nextAce.Mask & 1245631) == 1245631) shareTrustee.Permission = SharePermission.ReadWrite;
                        else if ((nextAce.Mask & 1179817) == 1179817) shareTrustee.Permission = SharePermission.ReadOnly;

                        // Added even when no level matched, with Permission left at 0.
                        shareTrustees.Add(shareTrustee);
                    }
                }
                //Free memory buffer
                err = NetShareWinApi.NetApiBufferFree(ptrShareInfo);
            }
            return shareTrustees;
        }
    }
}
