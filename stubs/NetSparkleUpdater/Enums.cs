// Stand-in for NetSparkleUpdater's enums (SecurityMode, UpdateStatus).
namespace NetSparkleUpdater.Enums;

public enum SecurityMode
{
    OnlyVerifySoftwareDownloads,
}

public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
    CouldNotDetermine,
}
