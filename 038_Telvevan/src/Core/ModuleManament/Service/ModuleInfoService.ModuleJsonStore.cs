/*
 * Stores module records as one JSON list in module.json. Each public method takes a static lock
 * and reads the whole file into a list. Methods that change it edit that list in memory and write
 * the whole list back, so every call sees and replaces the complete file. Read treats a missing
 * file, or one whose content deserializes to null, as an empty list, and Write creates the folder
 * first. The folder is the workspace's module folder, or a module folder beside the application
 * base directory when there is no workspace. Records match by Id, and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telvevan.Core.Modularity;

namespace Telvevan.Core.ModuleManament.Service
{
    /// <summary>
    /// Keeps the ModuleInfo entries in module.json of the workspace "module" folder, the file that
    /// ModuleManager.LoadInstalled reads.
    /// </summary>
    public partial class ModuleInfoService
    {
        /// <summary>
        /// This lock is static, so every instance in the process shares it around each
        /// read-modify-write of the file. Without it, two concurrent Adds could each read the old
        /// list, and one write would drop the other's entry.
        /// </summary>
        private static readonly object _fileLock = new object();
        private readonly IWorkspace _workspace;

        public ModuleInfoService(IWorkspace workspace)
        {
            _workspace = workspace;
        }

        private DirectoryInfo ModuleFolder => _workspace?.GetFolder("module") ?? new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "module"));

        private List<ModuleInfo> Read()
        {
            var file = new FileInfo(Path.Combine(ModuleFolder.FullName, "module.json"));
            if (!file.Exists)
            {
                return new List<ModuleInfo>();
            }
            // DeserializeObject gives null for a file that holds just null; the fallback keeps
            // callers from receiving a null list.
            return JsonConvert.DeserializeObject<List<ModuleInfo>>(File.ReadAllText(file.FullName)) ?? new List<ModuleInfo>();
        }

        private void Write(List<ModuleInfo> infos)
        {
            var folder = ModuleFolder;
            folder.Create();
            File.WriteAllText(Path.Combine(folder.FullName, "module.json"), JsonConvert.SerializeObject(infos, Formatting.Indented));
        }

        public Task<IEnumerable<ModuleInfo>> GetAll()
        {
            lock (_fileLock)
            {
                return Task.FromResult<IEnumerable<ModuleInfo>>(Read());
            }
        }

        public Task<ModuleInfo> GetById(string id)
        {
            lock (_fileLock)
            {
                return Task.FromResult(Read().FirstOrDefault(m => m.Id == id));
            }
        }

        public Task<ModuleInfo> Add(ModuleInfo moduleInfo)
        {
            lock (_fileLock)
            {
                var infos = Read();
                infos.Add(moduleInfo);
                Write(infos);
                return Task.FromResult(moduleInfo);
            }
        }

        /// <summary>
        /// Replaces the entry with the same Id; null when there is none.
        /// </summary>
        public Task<ModuleInfo> Update(ModuleInfo moduleInfo)
        {
            lock (_fileLock)
            {
                var infos = Read();
                var index = infos.FindIndex(m => m.Id == moduleInfo.Id);
                if (index < 0)
                {
                    return Task.FromResult<ModuleInfo>(null);
                }
                infos[index] = moduleInfo;
                Write(infos);
                return Task.FromResult(moduleInfo);
            }
        }

        /// <summary>
        /// Removes the entry with the same Id and returns it; null when there is none.
        /// </summary>
        public Task<ModuleInfo> Delete(ModuleInfo moduleInfo)
        {
            lock (_fileLock)
            {
                var infos = Read();
                var removed = infos.FirstOrDefault(m => m.Id == moduleInfo.Id);
                if (removed != null)
                {
                    infos.Remove(removed);
                    Write(infos);
                }
                return Task.FromResult(removed);
            }
        }

        /// <summary>
        /// The entries whose assembly (Location, relative to the module folder) is present.
        /// </summary>
        public Task<IEnumerable<ModuleInfo>> GetInstalled()
        {
            lock (_fileLock)
            {
                var folder = ModuleFolder.FullName;
                // ToList runs the file-existence checks while the lock is still held, not later
                // when the caller enumerates. A Location of Foo/Foo.dll is checked at the module
                // folder plus Foo/Foo.dll.
                return Task.FromResult<IEnumerable<ModuleInfo>>(Read().Where(m => !string.IsNullOrEmpty(m.Location) && File.Exists(Path.Combine(folder, m.Location))).ToList());
            }
        }
    }
}
