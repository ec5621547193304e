// Stand-in for NetSparkleUpdater's UpdateInfo: the outcome of one appcast check.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater;

public sealed record UpdateInfo(UpdateStatus Status, Version? LatestVersion);
