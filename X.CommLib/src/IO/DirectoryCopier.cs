/*
 * Copies a directory tree recursively. The public CopyTo checks the source once and then hands off
 * to the private CopyTo, which creates each target folder, copies that folder's files through
 * CopyFiles and then recurses into every subfolder under the same name. Files that exist only in
 * the target are left in place.
 */
using System.IO;

namespace X.CommLib.IO
{
    public class DirectoryCopier
    {
        private readonly string _sourceDir;

        public DirectoryCopier(string sourceDir)
        {
            _sourceDir = sourceDir;
        }

        public void CopyTo(string targetDir)
        {
            // Only the root source is checked here; the recursive overload assumes every folder it
            // is given exists.
            if (!Directory.Exists(_sourceDir))
                throw new FileNotFoundException("源目录不存在", _sourceDir);

            CopyTo(_sourceDir, targetDir);
        }

        private void CopyFiles(string sourceDir, string targetDir)
        {
            string[] files = Directory.GetFiles(sourceDir);
            foreach (string filePath in files)
            {
                string fileName = Path.GetFileName(filePath);
                if (string.IsNullOrEmpty(fileName))
                    continue;

                string destinationPath = Path.Combine(targetDir, fileName);
                // Passing true overwrites a destination file of the same name instead of throwing.
                File.Copy(filePath, destinationPath, true);
            }
        }

        private void CopyTo(string sourceDir, string targetDir)
        {
            // Directories are created level by level as the recursion descends, so a missing
            // target root is built as well.
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            CopyFiles(sourceDir, targetDir);

            string[] directores = Directory.GetDirectories(sourceDir);
            foreach (string subDir in directores)
            {
                string dirName = Path.GetFileName(subDir);
                if (string.IsNullOrEmpty(dirName))
                    continue;

                string destinationPath = Path.Combine(targetDir, dirName);
                CopyTo(subDir, destinationPath);
            }
        }

    }
}
