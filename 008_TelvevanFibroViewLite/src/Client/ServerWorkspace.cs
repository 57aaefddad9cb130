/*
 * Lays out the server's folder tree on disk. The constructor first settles a config folder and a
 * root folder, then creates fixed subfolders under the root and exposes each one as a read-only
 * property. The config folder comes from the Server.ConfigRoot app setting, or else defaults to a
 * conf folder beside the default root, whatever root is passed in. The root falls back to the
 * default whenever the given path cannot be resolved.
 */
using log4net.Config;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Hosting;
using System;
using System.Configuration;
using System.IO;
using Telvevan.Core.Data;
using Telvevan.Core;
using System.Net.Sockets;
using log4net;
using Autofac;
using Microsoft.AspNet.SignalR.Infrastructure;
using Telvevan.Core.Modularity;
using Telvevan.Core.Acl;
using Telvevan.Core.Licensing;
using Telvevan.Core.SystemInfo;
using Telvevan.Core.Common;
using ICSharpCode.SharpZipLib.Zip;

namespace Telvevan.FibroViewLite.Client
{
    public class ServerWorkspace : Workspace, IServerWorkspace
    {
        /// <summary>
        /// Serves both as the fallback workspace root and as the parent of the default conf folder.
        /// </summary>
        private const string DEFAULT_ROOT = @"C:\telvevan\velmetecconnect\server";
        private readonly ILogger _log;

        public ServerWorkspace(ILogger log, string serverWorkspaceRoot = null) : base(log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));

            // ConfigRoot is appSettings "Server.ConfigRoot" (the folder of config.json, as 032
            // DBSqlLiteConfig reads it), by default conf under the default root, whatever the
            // configured workspace root.
            ConfigRoot = EnsureDirectory(ConfigurationManager.AppSettings["Server.ConfigRoot"] ?? DEFAULT_ROOT + @"\conf");

            // Root must be set before the subfolders below, since each is created with
            // CreateSubdirectory on it; that call also succeeds when the folder already exists.
            Root = EnsureRoot(serverWorkspaceRoot, DEFAULT_ROOT);
            ContentRoot = Root.CreateSubdirectory("content");
            BackupRoot = Root.CreateSubdirectory("backup");
            StagingRoot = Root.CreateSubdirectory("staging");
            DataSolutionRoot = Root.CreateSubdirectory("ds");
            MonitoringRoot = Root.CreateSubdirectory("monitoring");
            PublishRoot = Root.CreateSubdirectory("publish");
            DatabaseRoot = Root.CreateSubdirectory("db");
            ReportRoot = Root.CreateSubdirectory("report");
        }

        public override DirectoryInfo Root { get; }
        public override DirectoryInfo ConfigRoot { get; }
        public DirectoryInfo BackupRoot { get; private set; }
        public DirectoryInfo StagingRoot { get; private set; }
        public DirectoryInfo DataSolutionRoot { get; private set; }
        public DirectoryInfo MonitoringRoot { get; private set; }
        public DirectoryInfo ContentRoot { get; private set; }
        public DirectoryInfo PublishRoot { get; private set; }
        public DirectoryInfo DatabaseRoot { get; private set; }
        public DirectoryInfo ReportRoot { get; private set; }

        private DirectoryInfo EnsureRoot(string serverWorkspaceRoot, string defaultRoot)
        {
            var rootPath = string.Empty;

            try
            {
                // Path.GetFullPath throws on null or empty input, so the default null argument
                // always takes the fallback branch and logs an error.
                rootPath = Path.GetFullPath(serverWorkspaceRoot);
            }
            catch
            {
                rootPath = defaultRoot;
                _log.Error("ServerWorkspace: server workspace root is mis-configurated: " + serverWorkspaceRoot + ", fallback to set default as " + defaultRoot + ".");
            }

            return EnsureDirectory(rootPath);
        }

    }
}
