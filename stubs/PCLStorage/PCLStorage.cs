// Stand-in for PCLStorage, written for this project (the library is not served here).
// Only the members the code calls, over System.IO. LocalStorage is the folder "PCLStorage" under
// Environment.SpecialFolder.Personal (the app's private folder on the phone; on Linux $XDG_DOCUMENTS_DIR or
// ~/Documents), created when something is first created in it.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public enum FileAccess { Read, ReadAndWrite }

    public sealed class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public IFolder LocalStorage =>
            new Folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "PCLStorage"));
    }

    public interface IFolder
    {
        /// <summary>The subfolder; fails with DirectoryNotFoundException when it does not exist.</summary>
        Task<IFolder> GetFolderAsync(string name);
        /// <summary>The file in this folder; fails with FileNotFoundException when it does not exist.</summary>
        Task<IFile> GetFileAsync(string name);
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public interface IFile
    {
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task DeleteAsync();
    }

    sealed class Folder : IFolder
    {
        readonly string _path;
        public Folder(string path) { _path = path; }

        public Task<IFolder> GetFolderAsync(string name) => Task.Run<IFolder>(() =>
        {
            var p = Path.Combine(_path, name);
            return Directory.Exists(p) ? new Folder(p) : throw new DirectoryNotFoundException("Folder does not exist: " + p);
        });

        public Task<IFile> GetFileAsync(string name) => Task.Run<IFile>(() =>
        {
            var p = Path.Combine(_path, name);
            return File.Exists(p) ? new FileItem(p) : throw new FileNotFoundException("File does not exist: " + p, p);
        });

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option) => Task.Run<IFolder>(() =>
        {
            var p = Path.Combine(_path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(p)) Directory.Delete(p, true);
            Directory.CreateDirectory(p);
            return new Folder(p);
        });

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option) => Task.Run<IFile>(() =>
        {
            var p = Path.Combine(_path, desiredName);
            Directory.CreateDirectory(_path);
            using (new FileStream(p, option == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate)) { }
            return new FileItem(p);
        });
    }

    sealed class FileItem : IFile
    {
        readonly string _path;
        public FileItem(string path) { _path = path; }

        public Task<Stream> OpenAsync(FileAccess fileAccess) => Task.Run<Stream>(() => fileAccess == FileAccess.Read
            ? new FileStream(_path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)
            : new FileStream(_path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None));

        public Task DeleteAsync() => Task.Run(() =>
        {
            if (!File.Exists(_path)) throw new FileNotFoundException("File does not exist: " + _path, _path);
            File.Delete(_path);
        });
    }
}
