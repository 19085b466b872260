using System;
using System.Web;

namespace Fta.Jobs
{
    public enum LocatorType
    {
        WindowsPath,
        Aspera
    }

    public interface ILocator
    {
        LocatorType Type { get; }
        Uri Path { get; }
        bool IsFolder { get; }
    }

    /// <summary>
    /// A file or folder on a local path.
    /// </summary>
    public class FileLocator : ILocator
    {
        public FileLocator(Uri path, bool isFolder)
        {
            Path = path;
            IsFolder = isFolder;
        }

        public LocatorType Type
        {
            get { return LocatorType.WindowsPath; }
        }
        public Uri Path { get; private set; }
        public bool IsFolder { get; private set; }
    }

    /// <summary>
    /// A file or folder on an Aspera server: fasp://user:password@host[:port]/path[?Parameter=value&amp;...]
    /// </summary>
    public class AsperaLocator : ILocator
    {
        public enum Parameters
        {
            DatagramSize,
            UdpPort,
            MinimumRateKbps,
            TargetRateKbps,
            Encryption
        }

        public AsperaLocator(Uri path, bool isFolder)
        {
            Path = path;
            IsFolder = isFolder;
            var userInfo = path.UserInfo.Split(new[] { ':' }, 2);
            UserName = Uri.UnescapeDataString(userInfo[0]);
            Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : null;
        }

        public LocatorType Type
        {
            get { return LocatorType.Aspera; }
        }
        public Uri Path { get; private set; }
        public bool IsFolder { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        public string GetParameters(Parameters parameter)
        {
            return HttpUtility.ParseQueryString(Path.Query)[parameter.ToString()];
        }
    }
}
