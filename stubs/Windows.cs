// Stand-in for the Windows deployment API (Windows.Foundation, Windows.Management.Deployment), which only Windows has.
// Its package store is the folder named by WINDOWSAPPS (default: WindowsApps under the temp folder): one sub-folder
// for each registered package, named after its .msix file (the package's name and full name here), holding the
// external location it was registered with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
    }
}

namespace Windows.Management.Deployment
{
    using Windows.Foundation;

    public class DeploymentResult { }

    public struct DeploymentProgress { }

    public class AddPackageOptions
    {
        public Uri ExternalLocationUri { get; set; }
    }

    public class PackageId
    {
        public string Name { get; init; }
        public string FullName { get; init; }
    }

    public class Package
    {
        public PackageId Id { get; init; }
    }

    // Runs at once, so it has finished before it is returned; Completed then calls its handler when it is set.
    class DeploymentOperation : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> completed;

        public DeploymentOperation(Func<bool> work) => Status = work() ? AsyncStatus.Completed : AsyncStatus.Error;

        public AsyncStatus Status { get; }

        public AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> Completed
        {
            get => completed;
            set { completed = value; value?.Invoke(this, Status); }
        }
    }

    public class PackageManager
    {
        static string Store => Environment.GetEnvironmentVariable("WINDOWSAPPS") ?? Path.Combine(Path.GetTempPath(), "WindowsApps");

        public IEnumerable<Package> FindPackages() =>
            Directory.CreateDirectory(Store).GetDirectories().Select(d => new Package { Id = new PackageId { Name = d.Name, FullName = d.Name } });

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageByUriAsync(Uri packageUri, AddPackageOptions options) =>
            new DeploymentOperation(() =>
            {
                string location = options.ExternalLocationUri.LocalPath;
                if (!File.Exists(packageUri.LocalPath) || !Directory.Exists(location))
                    return false;
                string dir = Directory.CreateDirectory(Path.Combine(Store, Path.GetFileNameWithoutExtension(packageUri.LocalPath))).FullName;
                File.WriteAllText(Path.Combine(dir, "ExternalLocation"), location);
                return true;
            });

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName) =>
            new DeploymentOperation(() =>
            {
                string dir = Path.Combine(Store, packageFullName);
                if (!Directory.Exists(dir))
                    return false;
                Directory.Delete(dir, true);
                return true;
            });
    }
}
