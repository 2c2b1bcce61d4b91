/*
 * Recursive folder helpers over System.IO that report success as a bool instead of throwing,
 * because each public method wraps its work in a catch-all that returns false. MoveDirectory is a
 * CopyDirectory followed by a DeleteDirectory. CopyDirectory and DeleteDirectory each recurse into
 * subfolders by calling themselves.
 */
using System.IO;

namespace Drasanix.Editor
{
    /// <summary>
    /// 文件夹操作函数
    /// </summary>
    public static class DirectoryAction
    {
        /// <summary>
        /// 拷贝文件夹
        /// </summary>
        public static bool CopyDirectory(string sourcePath, string objectPath) 
        {
            try
            {
                // Child paths are built by plain concatenation, so the target must end in a
                // separator; with source a and target b on Windows, a\x.txt is copied to b\x.txt.
                // An empty target throws on index -1, and the method returns false.
                if (objectPath[objectPath.Length - 1] != Path.DirectorySeparatorChar)
                {
                    objectPath += Path.DirectorySeparatorChar;
                }
                if (!Directory.Exists(objectPath))
                {
                    Directory.CreateDirectory(objectPath);
                }
                string[] fileList = Directory.GetFileSystemEntries(sourcePath);
                foreach (string file in fileList)
                {
                    if (Directory.Exists(file))
                    {
                        if (!CopyDirectory(file, objectPath + Path.GetFileName(file)))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Files already at the target are overwritten. If an exception occurs part
                        // way through, the entries copied so far stay in place.
                        File.Copy(file, objectPath + Path.GetFileName(file), true);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        public static bool CreateDirectory(string DirectoryPath)
        {
            try
            {
                // An existing folder returns false, so a false result here does not by itself mean
                // the folder is missing.
                if (Directory.Exists(DirectoryPath))
                {
                    return false;
                }
                Directory.CreateDirectory(DirectoryPath);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// 删除文件夹
        /// </summary>
        public static bool DeleteDirectory(string DirectoryPath) 
        {
            try
            {
                if (Directory.Exists(DirectoryPath))
                {
                    string[] fileList = Directory.GetFileSystemEntries(DirectoryPath);
                    foreach (string file in fileList)
                    {
                        // Entries that are not files are treated as folders. The result of the
                        // recursive call is not checked, so a nested failure only shows when the
                        // non-recursive Directory.Delete then throws on the still non-empty
                        // folder.
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            DeleteDirectory(file);
                        }
                    }
                    Directory.Delete(DirectoryPath);
                }
                // A path that does not exist counts as deleted.
                return true;
            }
            catch
            {
                return false;
            }
        }
     
        /// <summary>
        /// 移动文件夹
        /// </summary>
        public static bool MoveDirectory(string sourcePath, string objectPath)
        {
            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    return false;
                }
                if (!CopyDirectory(sourcePath, objectPath))
                {
                    return false;
                }
                // The source is removed only after a full copy succeeds. If deletion then fails,
                // false is returned with both trees present.
                return DeleteDirectory(sourcePath);
            }
            catch
            {
                return false;
            }
        }
    }
}
