/*
 * Makes sure a working copy of the Lua script exists in a given folder, and returns its path. The
 * script is LuaCode_NewIndication_newE.lua or LuaCode.lua, depending on the flag. A missing copy
 * is taken from the LuaScripts folder under the application directory. An existing copy is
 * overwritten only when the bundled file has a later last-write time.
 */
using System;
using System.IO;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public class LuaScriptsHelper
    {
        public static string GetScriptPath(bool isNewIndication, string basePath)
        {
            var scriptName = isNewIndication ? "LuaCode_NewIndication_newE.lua" : "LuaCode.lua";

            var luaFilePath = Path.Combine(basePath, scriptName);

            if (!File.Exists(luaFilePath))
            {
                // Copies without overwrite. This branch runs only when the target is missing, and
                // it throws if the bundled script is also missing.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"LuaScripts/" + scriptName), luaFilePath);
            }
            else
            {
                CopyLuaScriptsToWorkSpace(isNewIndication, basePath);
            }

            // Always returns the path in basePath, whether the file was copied or not.
            return luaFilePath;

        }

        public static void CopyLuaScriptsToWorkSpace(bool isNewIndication, string basePath)
        {
            var scriptName = isNewIndication ? "LuaCode_NewIndication_newE.lua" : "LuaCode.lua";
            var newFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LuaScripts", scriptName);

            var newFileInfo = new FileInfo(newFilePath);

            var oldLuaFilePath = Path.Combine(basePath, scriptName);

            var oldLuaFileInfo = new FileInfo(oldLuaFilePath);

            // If the bundled script is missing, nothing happens and the existing working copy is
            // kept.
            if (newFileInfo.Exists)
            {
                if (oldLuaFileInfo.Exists)
                {
                    // Uses the newer-timestamp rule, so a working copy written after the bundled
                    // one is kept, even if it was edited by hand.
                    if (newFileInfo.LastWriteTime > oldLuaFileInfo.LastWriteTime)
                    {
                        File.Copy(newFilePath, oldLuaFilePath, true);
                    }
                }
                else
                {
                    File.Copy(newFilePath, oldLuaFilePath);
                }
            }
        }

    }
}
