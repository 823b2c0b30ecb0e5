/*
 * Stand-in for CyreTro.Xen and CyreTro.Xen.Storage (the portable file and folder layer, release
 * quality) and CyreTro.Os.App (the application folder): folders and files on the real file system
 * under an application-storage root that the program or a test may set.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyreTro.Xen
{
    public enum EReleaseQuality
    {
        eReleaseQualityUndefined,
        eReleaseQualityDevelopment,
        eReleaseQualityNightly,
        eReleaseQualityBeta,
        eReleaseQualityStable
    }

    public enum EFileAccessMode
    {
        Read,
        ReadWrite
    }

    public enum EFileSystemCollisionOption
    {
        ReplaceExisting,
        OpenIfExists
    }

    public interface IFile
    {
        string Path { get; }
        Task<string> ReadAllTextAsync();
        Task WriteAllTextAsync(string aContents);
        Task<Stream> OpenAsync(EFileAccessMode aMode);
    }

    public interface IFolder
    {
        string Path { get; }
        Task<IFolder> CreateFolderAsync(string aName, EFileSystemCollisionOption aOption);
        Task<IFile> CreateFileAsync(string aName, EFileSystemCollisionOption aOption);
    }

    public static class PCLPath
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
    }
}

namespace CyreTro.Xen.Storage
{
    public class FileSystem
    {
        public Task<IFolder> CreateLocalApplicationStorage()
        {
            Directory.CreateDirectory(CyreTro.Os.App.AppFolder.LocalApplicationStorage);
            return Task.FromResult<IFolder>(new FileSystemFolder(CyreTro.Os.App.AppFolder.LocalApplicationStorage));
        }
    }

    class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string aPath)
        {
            Path = aPath;
        }

        public string Path { get; private set; }

        public Task<IFolder> CreateFolderAsync(string aName, EFileSystemCollisionOption aOption)
        {
            string path = System.IO.Path.Combine(Path, aName);
            if (aOption == EFileSystemCollisionOption.ReplaceExisting && Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new FileSystemFolder(path));
        }

        public Task<IFile> CreateFileAsync(string aName, EFileSystemCollisionOption aOption)
        {
            string path = System.IO.Path.Combine(Path, aName);
            if (aOption == EFileSystemCollisionOption.ReplaceExisting || !File.Exists(path))
                File.WriteAllText(path, String.Empty);
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }
    }

    class FileSystemFile : IFile
    {
        public FileSystemFile(string aPath)
        {
            Path = aPath;
        }

        public string Path { get; private set; }

        public Task<string> ReadAllTextAsync()
        {
            return Task.FromResult(File.ReadAllText(Path));
        }

        public Task WriteAllTextAsync(string aContents)
        {
            File.WriteAllText(Path, aContents);
            return Task.FromResult(0);
        }

        public Task<Stream> OpenAsync(EFileAccessMode aMode)
        {
            Stream stream = (aMode == EFileAccessMode.Read)
                ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            return Task.FromResult(stream);
        }
    }
}

namespace CyreTro.Os.App
{
    public static class AppFolder
    {
        // Root of the local application storage; the program or a test may point it elsewhere.
        public static string LocalApplicationStorage { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
