/*
 * Exposes the managed libraries folder and an image-extension check. The folder is the app-data
 * subfolder named libraries, resolved once through the Lazy field on the first read of
 * ManagedWorkflowsDirectory.
 */
using System;
using System.Linq;
using Pseudorandom.Common.Util;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    public static class FileSystemHelper
    {
        public static readonly string ManagedWorkflowsDirectoryName = "libraries";
        public static string ManagedWorkflowsDirectory { get { return _managedWorkflowsDir.Value; } }

        public static bool IsImageExtension(string extension)
        {
            return Constants.AllowedImageExtensions.Contains(extension);
        }
        
        private static readonly Lazy<string> _managedWorkflowsDir = new Lazy<string>(() => FilesysUtil.AppDataSubfolder(ManagedWorkflowsDirectoryName));
    }
}
