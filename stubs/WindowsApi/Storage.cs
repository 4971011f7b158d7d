// Stand-in for Windows.Storage: the app's local folder is a real folder,
// ~/.local/share/Packages/<package family name>/LocalState, and files are read and written there;
// the local settings are kept in memory for the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public enum ApplicationDataCreateDisposition
    {
        Always,
        Existing
    }

    public sealed class ApplicationData
    {
        private static readonly Lazy<ApplicationData> CurrentData = new Lazy<ApplicationData>(() => new ApplicationData());

        private ApplicationData()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", Package.Current.Id.FamilyName, "LocalState");
            Directory.CreateDirectory(root);
            LocalFolder = new StorageFolder(root);
        }

        public static ApplicationData Current => CurrentData.Value;

        public StorageFolder LocalFolder { get; }

        /// <summary>
        /// On Windows local settings are saved and outlive the process; here they start empty on
        /// each run, and containers made under them also live only in memory.
        /// </summary>
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        private readonly Dictionary<string, ApplicationDataContainer> _containers = new Dictionary<string, ApplicationDataContainer>();

        public IPropertySet Values { get; } = new ValueSet();

        public ApplicationDataContainer CreateContainer(string name, ApplicationDataCreateDisposition disposition)
        {
            lock (_containers)
            {
                if (!_containers.TryGetValue(name, out var container))
                {
                    if (disposition == ApplicationDataCreateDisposition.Existing)
                    {
                        throw new InvalidOperationException($"container {name} does not exist");
                    }
                    _containers[name] = container = new ApplicationDataContainer();
                }
                return container;
            }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/', '\\'));

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) =>
            new AsyncOperation<StorageFile>(Task.Run(() =>
            {
                var path = System.IO.Path.Combine(Path, desiredName.Replace('\\', '/'));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                if (File.Exists(path))
                {
                    switch (options)
                    {
                        case CreationCollisionOption.FailIfExists:
                            throw new IOException($"{path} already exists");
                        case CreationCollisionOption.OpenIfExists:
                            return new StorageFile(path);
                        case CreationCollisionOption.GenerateUniqueName:
                            var stem = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path));
                            for (var n = 2; File.Exists(path); n++)
                            {
                                path = $"{stem} ({n}){System.IO.Path.GetExtension(desiredName)}";
                            }
                            break;
                    }
                }
                File.WriteAllText(path, string.Empty);
                return new StorageFile(path);
            }));

        public IAsyncOperation<StorageFile> GetFileAsync(string name) =>
            StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(Path, name.Replace('\\', '/')));
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new AsyncOperation<StorageFile>(Task.Run(() =>
                File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException(path)));

        public IAsyncAction DeleteAsync() => new AsyncOperation<bool>(Task.Run(() =>
        {
            File.Delete(Path);
            return true;
        }));
    }

    public static class FileIO
    {
        public static IAsyncAction WriteTextAsync(StorageFile file, string contents) => new AsyncOperation<bool>(Task.Run(() =>
        {
            File.WriteAllText(file.Path, contents);
            return true;
        }));

        public static IAsyncAction AppendTextAsync(StorageFile file, string contents) => new AsyncOperation<bool>(Task.Run(() =>
        {
            File.AppendAllText(file.Path, contents);
            return true;
        }));
    }
}
