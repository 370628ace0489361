// Stand-in for NetSparkleUpdater's public types (enums, events, interfaces, configuration), written from BridaVan's calls.
using System.ComponentModel;
using System.Diagnostics;

namespace NetSparkleUpdater.Enums
{
    /// <summary>What a check found.</summary>
    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, UserSkipped, CouldNotDetermine }

    /// <summary>How strictly signatures are required: Strict refuses anything unsigned or wrongly signed.</summary>
    public enum SecurityMode { Unsafe, UseIfPossible, Strict }

    /// <summary>How far the updater goes on its own; DownloadNoInstall downloads and leaves the install to the app.</summary>
    public enum UserInteractionMode { NotSilent, DownloadNoInstall, DownloadAndInstall }

    /// <summary>The verdict on a signature.</summary>
    public enum ValidationResult { Valid, Invalid, Unchecked }
}

namespace NetSparkleUpdater.Events
{
    /// <summary>How far a download has come.</summary>
    public sealed class ItemDownloadProgressEventArgs(int percentage, object? userState, long bytesReceived, long totalBytesToReceive)
        : ProgressChangedEventArgs(percentage, userState)
    {
        public long BytesReceived { get; } = bytesReceived;
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }

    public delegate void DownloadEvent(AppCastItem item, string path);
    public delegate void DownloadErrorEvent(AppCastItem item, string? path, Exception exception);
    public delegate void DownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);
    public delegate void CloseApplication();
    public delegate bool InstallerProcessAboutToStart(Process installerProcess, string downloadFilePath);
}

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Checks a signature over data.</summary>
    public interface ISignatureVerifier
    {
        Enums.SecurityMode SecurityMode { get; set; }
        bool HasValidKeyInformation();
        Enums.ValidationResult VerifySignature(string? signature, byte[] dataToVerify);
    }

    /// <summary>The product data and the version of the running app.</summary>
    public interface IAssemblyAccessor
    {
        string AssemblyTitle { get; }
        string AssemblyVersion { get; }
        string AssemblyProduct { get; }
        string AssemblyCompany { get; }
        string AssemblyCopyright { get; }
        string AssemblyDescription { get; }
    }
}

namespace NetSparkleUpdater.Configurations
{
    /// <summary>The updater's configuration: the running app (its version) and the file its state is kept in.</summary>
    public class Configuration(Interfaces.IAssemblyAccessor assemblyAccessor)
    {
        public Interfaces.IAssemblyAccessor AssemblyAccessor { get; } = assemblyAccessor;

        public string InstalledVersion => AssemblyAccessor.AssemblyVersion;
    }

    /// <summary>A configuration kept as JSON at <paramref name="savePath"/>.</summary>
    public sealed class JSONConfiguration(Interfaces.IAssemblyAccessor assemblyAccessor, string? savePath = null) : Configuration(assemblyAccessor)
    {
        public string? SavePath { get; } = savePath;
    }
}

namespace NetSparkleUpdater
{
    /// <summary>One release in the appcast.</summary>
    public sealed class AppCastItem
    {
        public string? Version { get; set; }
        public string? Title { get; set; }
        public string? DownloadLink { get; set; }
        public string? DownloadSignature { get; set; }
        public long UpdateSize { get; set; }
        public DateTime PublicationDate { get; set; }
    }

    /// <summary>The outcome of a check: the status and the releases newer than the running app, newest first.</summary>
    public sealed class UpdateInfo(Enums.UpdateStatus status, List<AppCastItem>? updates = null)
    {
        public Enums.UpdateStatus Status { get; } = status;
        public List<AppCastItem> Updates { get; } = updates ?? [];
    }
}
