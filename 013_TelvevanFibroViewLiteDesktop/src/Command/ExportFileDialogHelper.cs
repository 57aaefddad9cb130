/*
 * Lets the user choose where to save, then copies a file found under the application's base
 * directory to that place, reporting the outcome as display text instead of throwing.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public static class ExportFileDialogHelper
    {
        public static string ExportFile(string fileFilter, string fileName, string fullPath, string InitialDirectory = "C:\\")
        {
            try
            {
                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.FileName = fileName;
                    saveFileDialog.InitialDirectory = InitialDirectory;
                    saveFileDialog.Filter = fileFilter;
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // Cancelling the dialog skips the copy and returns the failure text.
                        return SaveFile(fullPath, saveFileDialog.FileName);
                    }
                }
                return "下载失败";
            }
            catch (Exception e)
            {
                return "下载失败" + e.Message;
            }
        }
        private static string SaveFile(string relativePath, string destinationPath)
        {
            // 获取完整路径以确保文件位置正确
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

            // Path.Combine returns an absolute relativePath unchanged; otherwise the path is
            // resolved under the base directory. A missing file is reported instead of thrown.
            if (!File.Exists(fullPath))
            {
                return  "无法找到文件：" + fullPath;
            }

            try
            {
                // true overwrites an existing file at the chosen destination.
                File.Copy(fullPath, destinationPath,true);
                return "文件已成功保存。";
            }
            catch (Exception ex)
            {
                return "文件保存失败：" + ex.Message;
            }
        }

    }
}
