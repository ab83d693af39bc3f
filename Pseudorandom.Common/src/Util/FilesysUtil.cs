using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pseudorandom.Common.Util
{
    /// <summary>
    /// Utility class for file system operations
    /// </summary>
    public class FilesysUtil
    {
        /// <summary>
        /// Base application data folder: %LOCALAPPDATA%/Pseudorandom
        /// </summary>
        public static string BaseAppDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pseudorandom");

        /// <summary>
        /// Gets a subfolder within the base app data folder
        /// </summary>
        /// <param name="name">Name of the subfolder</param>
        /// <returns>Full path to the subfolder</returns>
        public static string AppDataSubfolder(string name)
        {
            // Creates the folder on every access if it is missing, so callers can write to the
            // returned path at once.
            return EnsureDirectoryExists(Path.Combine(BaseAppDataFolder, name));
        }

        /// <summary>
        /// Checks if a directory path exists
        /// </summary>
        /// <param name="path">Directory path to check</param>
        /// <returns>True if directory exists and is valid</returns>
        public static bool IsValidDirectory(string path)
        {
            try
            {
                // GetFullPath throws on malformed, null or empty paths; those report false instead
                // of propagating.
                return Directory.Exists(Path.GetFullPath(path));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ensures a directory exists, creating it if necessary
        /// </summary>
        /// <param name="path">Directory path</param>
        /// <returns>The directory path</returns>
        public static string EnsureDirectoryExists(string path)
        {
            // CreateDirectory is already a no-op for existing folders; the check only skips the
            // call. Errors from creating it are thrown to the caller.
            if (!IsValidDirectory(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Clears all files and subdirectories from a directory
        /// </summary>
        /// <param name="directoryPath">Path to the directory to clear</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool ClearDirectory(string directoryPath)
        {
            try
            {
                // A folder that does not exist counts as already cleared.
                if (!IsValidDirectory(directoryPath))
                    return true;

                var directoryInfo = new DirectoryInfo(directoryPath);
                
                // Delete all files
                foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    file.Delete();
                }
                
                // Delete all subdirectories
                foreach (var subDir in directoryInfo.GetDirectories())
                {
                    subDir.Delete(true);
                }
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a directory and all its contents
        /// </summary>
        /// <param name="directoryPath">Path to the directory to delete</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool DeleteDirectory(string directoryPath)
        {
            try
            {
                // Returns true also when there was nothing to delete.
                if (IsValidDirectory(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Safely writes bytes to a file, creating directories if necessary
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="bytes">Byte data to write</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool SafeWriteAllBytes(string filePath, byte[] bytes)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath);
                // A bare file name has no directory part, so it is written relative to the current
                // folder.
                if (!string.IsNullOrEmpty(directory))
                {
                    EnsureDirectoryExists(directory);
                }
                
                File.WriteAllBytes(filePath, bytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Safely reads all text from a file
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>File content or null if failed</returns>
        public static string SafeReadAllText(string filePath)
        {
            try
            {
                // Both a missing file and a read error give null, so callers cannot tell them
                // apart.
                return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Safely writes text to a file, creating directories if necessary
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="content">Text content to write</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool SafeWriteAllText(string filePath, string content)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    EnsureDirectoryExists(directory);
                }
                
                File.WriteAllText(filePath, content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets all files in a directory with optional pattern and search option
        /// </summary>
        /// <param name="directoryPath">Directory path</param>
        /// <param name="searchPattern">File pattern (default: "*")</param>
        /// <param name="searchOption">Search option (default: TopDirectoryOnly)</param>
        /// <returns>List of file paths</returns>
        public static List<string> GetFiles(string directoryPath, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            try
            {
                // An invalid directory and an enumeration error both give an empty list, never
                // null.
                if (!IsValidDirectory(directoryPath))
                    return [];

                return [.. Directory.GetFiles(directoryPath, searchPattern, searchOption)];
            }
            catch (Exception)
            {
                return [];
            }
        }
    }
}
