/*
 * Holds a Windows network connection to a share for the lifetime of the object. The connection is
 * made through the mpr.dll WNetAddConnection2 call with explicit credentials, so ordinary
 * System.IO calls on the share path run with those credentials. The constructor connects and
 * throws Win32Exception on a nonzero return code. Dispose cancels the connection under the same
 * name, and so does the finalizer if Dispose is never called. EnsureDirectory and UploadFile are
 * plain file-system calls that rely on the connection being open.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.IO
{
    internal class ShareFolderConnection : IDisposable
    {
        #region PInvoke

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// The exact name passed to WNetAddConnection2 is kept so that the same connection can be
        /// cancelled later.
        /// </summary>
        private readonly string _networkName;

        /// <summary>
        /// Field order and sequential layout must match the native NETRESOURCE structure, because
        /// it is marshalled by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        public enum ResourceScope
        {
            Connected = 1,
            GlobalNetwork,
            Remembered,
            Recent,
            Context
        };

        public enum ResourceType
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8,
        }

        public enum ResourceDisplaytype
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            Shareadmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            Ndscontainer = 0x0b
        }

        #endregion PInvoke

        #region Constructor

        /// <summary>Creates a new 'ShareFolderConnection' instance and establishes a connection to the remote share 'networkName'.</summary>
        /// <param name="networkName">The remote share.</param>
        /// <param name="credentials">Credentials for accessing the remote share 'networkName'.</param>
        public ShareFolderConnection(string networkName, NetworkCredential credentials)
        {
            _networkName = networkName;
            var netResource = new NetResource()
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = networkName
            };

            string userName = string.IsNullOrEmpty(credentials.Domain)
                ? credentials.UserName
                : $@"{credentials.Domain}\{credentials.UserName}";

            // LocalName stays null, so no drive letter is assigned. Flags 0 does not ask for the
            // connection to be remembered in the user profile.
            var result = WNetAddConnection2(netResource, credentials.Password, userName, 0);

            if (result != 0)
                throw new Win32Exception(result, "Error connecting to remote share");
        }

        #endregion Constructor

        #region Folder Actions

        /// <summary>
        /// Buffers the bytes in a MemoryStream and copies them into a newly created file.
        /// File.Create truncates an existing file of the same name, and a null array throws.
        /// </summary>
        internal void UploadFile(byte[] sourceFileBytes, string destFile)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(sourceFileBytes, 0, sourceFileBytes.Length);
                stream.Seek(0, SeekOrigin.Begin);
                using (var fsDest = File.Create(destFile))
                {
                    stream.CopyTo(fsDest);
                }
            }
        }

        /// <summary>Finalizes an instance of the <see cref="ShareFolderConnection"/> class.</summary>
        ~ShareFolderConnection()
        {
            Dispose(false);
        }

        #endregion Folder Actions

        #region Public Methods

        /// <summary>Ensures that the folder exists on the remote share. Creates the folder if it does not exist.</summary>
        /// <param name="dir">Full path to the directory on the remote folder.</param>
        public void EnsureDirectory(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        #endregion Public Methods

        #region IDisposable Members

        /// <summary>Tears down the connection to the remote share.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The force flag drops the connection even if files on it are still open. disposing is not
        /// consulted, so the finalizer makes the same native call, and Dispose suppresses
        /// finalization to avoid a second cancel.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            WNetCancelConnection2(_networkName, 0, true);
        }

        #endregion IDisposable Members

    }
}
