using System.IO;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Certd))]
    public interface ICertd
    {
        void Copy(string sourceDir, string destDir, string relativePath, Certd.WriteDelegate write);
    }

    /// <summary>
    /// Hands each certificate file under a folder to a writer, with its place under another
    /// folder; the writer reads and writes it (the caller may read it as another user).
    /// </summary>
    public class Certd : ICertd
    {
        public delegate void WriteDelegate(string destination, string source);

        public void Copy(string sourceDir, string destDir, string relativePath, WriteDelegate write)
        {
            var folder = Path.Combine(sourceDir, relativePath);
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(folder))
            {
                write(Path.Combine(destDir, relativePath, Path.GetFileName(file)), file);
            }
            foreach (var subfolder in Directory.GetDirectories(folder))
            {
                Copy(sourceDir, destDir, Path.Combine(relativePath, Path.GetFileName(subfolder)), write);
            }
        }
    }
}
