using System;
using System.Collections.Generic;

namespace WinFileSearch.FAT;

/// <summary>
/// Records which owner claimed each cluster while a FAT partition is loaded, so that a cluster
/// chain that loops back stops and an entry whose clusters another owner holds is rejected. The
/// share of clusters claimed gives the progress in tenths of a percent.
/// </summary>
internal class LoadingProgress
{
    private readonly Dictionary<uint, IClusterOwner> _ClusterOwners;

    protected ulong ClusterCount { get; }

    protected int ProcessedClusterCount => _ClusterOwners.Count;

    public int Permillage { get; private set; }

    public LoadingProgress(ulong clusterCount, Dictionary<uint, IClusterOwner> claimedClusters)
    {
        ClusterCount = clusterCount;
        _ClusterOwners = new Dictionary<uint, IClusterOwner>(claimedClusters);
    }

    /// <summary>
    /// Gives the cluster to the owner. An owner that loses its cluster is no longer valid.
    /// </summary>
    public void AddProcessedCluster(uint cluster, IClusterOwner owner)
    {
        if (_ClusterOwners.TryGetValue(cluster, out var current) && current != owner)
        {
            current.IsValid = false;
        }
        _ClusterOwners[cluster] = owner;
    }

    /// <summary>
    /// True when the owner already holds the cluster (a loop), or another owner holds it with a
    /// better claim: a used entry before a deleted one, then the latest accessed.
    /// </summary>
    public bool IsClusterProcessed(IClusterOwner owner, uint cluster)
    {
        if (!_ClusterOwners.TryGetValue(cluster, out var current))
        {
            return false;
        }
        if (current == owner)
        {
            return true;
        }
        if (current.IsUsed != owner.IsUsed)
        {
            return current.IsUsed;
        }
        return current.GetLastAccessDateTime() >= owner.GetLastAccessDateTime();
    }

    /// <summary>
    /// Returns true when the permillage has changed.
    /// </summary>
    public bool CalculatePermillage()
    {
        int permillage = GetPermillage();
        if (permillage == Permillage)
        {
            return false;
        }
        Permillage = permillage;
        return true;
    }

    protected virtual int GetPermillage()
    {
        return ClusterCount == 0 ? 0 : (int)Math.Min(1000, (ulong)ProcessedClusterCount * 1000 / ClusterCount);
    }
}

/// <summary>
/// Progress of a whole-disk scan: the claimed share of the partition's clusters is placed at the
/// partition's offset on the disk.
/// </summary>
internal class LoadingProgressForDiskScan : LoadingProgress
{
    private readonly ulong _PartitionBytes;
    private readonly ulong _PartitionOffset;
    private readonly ulong _DiskSize;

    public LoadingProgressForDiskScan(ulong clusterCount, Dictionary<uint, IClusterOwner> claimedClusters, ulong partitionBytes, ulong partitionOffset, ulong diskSize)
        : base(clusterCount, claimedClusters)
    {
        _PartitionBytes = partitionBytes;
        _PartitionOffset = partitionOffset;
        _DiskSize = diskSize;
    }

    protected override int GetPermillage()
    {
        if (_DiskSize == 0 || ClusterCount == 0)
        {
            return 0;
        }
        double partitionShare = Math.Min(1.0, (double)ProcessedClusterCount / ClusterCount);
        return (int)Math.Min(1000, (_PartitionOffset + partitionShare * _PartitionBytes) * 1000 / _DiskSize);
    }
}
