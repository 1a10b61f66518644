// Stand-in for the Windows Script Host COM interop assembly IWshRuntimeLibrary: a FileSystemObject whose CopyFile copies for real, so FontHelper runs without Windows.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface FileSystemObject
    {
        void CopyFile(string Source, string Destination, bool OverWriteFiles = true);
    }

    public class FileSystemObjectClass : FileSystemObject
    {
        // A Destination ending in a separator names the folder to copy into.
        public void CopyFile(string Source, string Destination, bool OverWriteFiles = true)
        {
            if (Destination.EndsWith("\\") || Destination.EndsWith("/"))
                Destination += Path.GetFileName(Source);
            File.Copy(Source, Destination, OverWriteFiles);
        }
    }
}
