/*
 * Reads up to eight FAT copies and keeps, for every entry index, each distinct value found across
 * them, so directory chains can be followed even where the copies disagree. ReadFAT builds these
 * per-entry lists in Fats and sets Fat to the first value seen per entry, which the inherited
 * chain methods use. ReadDirectoryEntries follows the first non-end link among the alternatives.
 * The block starts as a copy of another block, and Fats stays empty until ReadFAT runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT
{
    internal class BiosParameterBlock32ForDiskScan : BiosParameterBlock32, IBiosParameterBlockForDiskScan
    {
        /// <summary>
        /// Fats[i] holds the raw, unmasked values of entry i in the order they were first seen
        /// across copies.
        /// </summary>
        private IReadOnlyList<List<uint>> Fats;

        public BiosParameterBlock32ForDiskScan(BiosParameterBlock32 biosParameterBlock32)
            : base(biosParameterBlock32)
        {
            Fats = new List<List<uint>>();
        }

        public override IReadOnlyList<IDirectoryEntry> ReadDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, IClusterOwner clusterOwner, uint clusterIndex, LoadingProgress processedClusters)
        {
            var directoryEntries = new Dictionary<string, List<IDirectoryEntry>>();

            while (true)
            {
                if (clusterIndex >= Fat.Count)
                {
                    throw new FatException(Resources.InvalidFATClusterIndex);
                }

                processedClusters.AddProcessedCluster(clusterIndex, clusterOwner);
                ReadDirectoryEntries(partitionStream, directoryEntries, bootSector, clusterIndex);
                // The default is end-of-chain, so a cluster with no list in Fats ends the walk
                // after that cluster is read.
                uint nextClusterIndex = EndOfClusterChainMark;

                if (clusterIndex < Fats.Count)
                {
                    // Taking the first value that is not an end mark lets any copy that still
                    // records a continuation win over copies that end the chain there.
                    foreach(uint x in Fats[Convert.ToInt32(clusterIndex)])
                    {
                        if (IsEndOfClusterChain(x) == false)
                        {
                            nextClusterIndex = x;
                            break;
                        }
                    }
                }

                if (IsEndOfClusterChain(nextClusterIndex) || (nextClusterIndex == FreeClusterMark) || processedClusters.IsClusterProcessed(clusterOwner, nextClusterIndex))
                {
                    break;
                }

                clusterIndex = nextClusterIndex;
            }

            return SortDirectoryEntries(directoryEntries);
        }

        public override void ReadFAT(IPartitionStream partitionStream)
        {
            uint length = (LargeSectorsPerFat * BytesPerSector);

            if (length <= 8)
            {
                return;
            }

            length >>= 2;

            if (length > Convert.ToUInt64(GetSectorCount()) / Convert.ToUInt64(SectorsPerCluster))
            {
                return;
            }

            length <<= 2;

            byte[] buffer = new byte[length];

            // One list is made per entry index, and each copy adds its values to these lists.
            int count = Convert.ToInt32(length >> 2);
            var fats = new List<List<uint>>(count);

            for (int i = 0; i < count; ++i)
            {
                fats.Add(new List<uint>());
            }

            // Reads at most eight FAT copies, as MAX_FAT_COPY_COUNT allows. A copy that runs past
            // the partition ends the reading; the copies read before it are kept.
            for (int i = 0; i < (NumberOfFats > 8 ? 8 : NumberOfFats); ++i)
            {
                if (length > partitionStream.GetRemainderSize())
                {
                    // If the first copy does not fit, Fat and Fats keep their earlier values. A
                    // later copy that does not fit just stops the loop, keeping the copies already
                    // merged.
                    if (i == 0)
                    {
                        return;
                    }
                    break;
                }

                var address = partitionStream.CurrentPosition;

                try
                {
                    if (partitionStream.Read(buffer, 0, buffer.Length) == buffer.Length)
                    {
                        var media = BitConverter.ToUInt32(buffer, 0);
                        AddToFats(fats, 0, media);
                        
                        var endOfChain = BitConverter.ToUInt32(buffer, 4);

                        // Adopts the end-of-chain value, with its clean-shutdown and hard-error
                        // bits set back, only when it is the first value seen for entry 1.
                        if (AddToFats(fats, 1, endOfChain) == 0)
                        {
                            EndOfClusterChainMark = (endOfChain | CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS) & CLUSTER_INDEX_MASK;
                        }

                        // Iteration j touches only fats[j], which is entry j at byte j × 4, so no
                        // list is shared between threads. Unlike the base ReadFAT, every copy is
                        // read and merged instead of stopping at the first.
                        Parallel.For(2, buffer.Length >> 2, j =>
                        {
                            uint cluster = BitConverter.ToUInt32(buffer, j << 2);
                            AddToFats(fats, j, cluster);
                        });
                    }
                }
                catch
                {
                    partitionStream.Seek(address + Convert.ToUInt64(length));
                }
            }

            // First() takes the value from the earliest copy that supplied each entry.
            Fat = fats.Select(f => f.First()).ToList();
            Fats = fats;
        }

        /// <summary>
        /// Adds the value to the entry's list only if it is new, then returns the list's last
        /// position. The result is 0 while the entry has one distinct value and higher once copies
        /// have differed.
        /// </summary>
        private static int AddToFats(List<List<uint>> fats, int index, uint media)
        {
            var fat = fats[index];
            
            if(fat.Contains(media) == false)
            {
                fat.Add(media);
            }

            return fat.Count - 1;
        }
    }
}
