/*
 * Presents one partition of a device as a stream whose positions count from the partition start.
 * The constructor records offset and size, raises the device length to offset plus size when a
 * seek to that end succeeds, and leaves the handle at the partition start. Seek clamps a relative
 * position through CalculatePosition, moves the handle to the sector-aligned device offset, and
 * stores both the exact and the aligned position.
 */
using System.IO;
using System.Runtime.InteropServices;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch;

internal class PartitionStream : DeviceStream, IPartitionStream
{
    /// <summary>
    /// Added to every relative position before the handle is moved.
    /// </summary>
    public ulong PartitionOffset { get; private set; }

    public ulong? PartitionSize { get; private set; }

    public PartitionStream(IPartition partition) : base(partition)
    {
        this.PartitionOffset = partition.PartitionOffset;

        this.PartitionSize = partition.Size;
        // Null when the size is unknown; the comparison below is then false and the length is
        // kept.
        var lengthFromSizeAndPartitionOffset = this.PartitionOffset + this.PartitionSize;
        
        if (this._Length < lengthFromSizeAndPartitionOffset)
        {
            try
            {
                // Rounded down to a sector: with 512-byte sectors, 1,000,100 becomes 999,936. The
                // length is raised only if the handle lands exactly there; any exception keeps the
                // old length.
                var sectorAlignedEnd = (ulong)(lengthFromSizeAndPartitionOffset / this._BytesPerSector) * this._BytesPerSector; 
                if (Win32.SetFilePointerEx(this._DeviceHandle, (long)sectorAlignedEnd, out var newPositionFromBeginning, 0) && newPositionFromBeginning == (long)sectorAlignedEnd)
                {
                    this._Length = lengthFromSizeAndPartitionOffset.Value;
                }
            }
            catch { }

            // With a nonzero offset the seek below moves the handle anyway, so only this case
            // needs the rewind.
            if (this.PartitionOffset == 0)
            {
                // Reset the original position to the beginning of the file.
                if (!Win32.SetFilePointerEx(this._DeviceHandle, 0, out var originalPosition, 0))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
        }

        if (this.PartitionOffset != 0)
        {
            // Leaves the handle on the partition's first byte; landing anywhere else is rejected
            // as a bad argument.
            if (!Win32.SetFilePointerEx(this._DeviceHandle, (long)this.PartitionOffset, out var newPosition, 0))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            if (newPosition != (long)this.PartitionOffset)
            {
                throw new ArgumentException("Invalid partition offset.", nameof(partition));
            }
        }
    }

    /// <summary>
    /// Measured against the device length, not PartitionSize: length 1,000, offset 200 and position
    /// 300 leave 500. A zero length counts as unknown and gives ulong.MaxValue.
    /// </summary>
    public override ulong GetRemainderSize()
    {
        if (this._Length == 0)
        {
            return ulong.MaxValue;
        }

        if (this._Length <= this.PartitionOffset + this._Position)
        {
            return 0;
        }

        return this._Length - this.PartitionOffset - this._Position;
    }

    public override ulong Seek(ulong offset) => (ulong)this.Seek((long)offset, SeekOrigin.Begin);

    public override long Seek(long offset, SeekOrigin origin)
    {
        var newPosition = this.CalculatePosition(offset, origin);
        // With 512-byte sectors, position 1,300 moves the handle to the partition offset plus
        // 1,024, while _Position keeps 1,300.
        var newSectorAlignedPosition = newPosition / this._BytesPerSector * this._BytesPerSector;

        // A failed seek returns the old position with nothing changed; landing elsewhere throws.
        if (!Win32.SetFilePointerEx(this._DeviceHandle, (long)(this.PartitionOffset + newSectorAlignedPosition), out var newSectorAlignedOffsetFromBeginning, 0))
        {
            return (long)this._Position;
        }
        if (newSectorAlignedOffsetFromBeginning != (long)(this.PartitionOffset + newSectorAlignedPosition))
        {
            throw new EndOfStreamException($"Unable to seek to position {this.PartitionOffset + newSectorAlignedPosition}. Current position is {newPosition}");
        }

        this._SectorAlignedPosition = newSectorAlignedPosition;
        this._Position = newPosition;

        return (long)this._Position;
    }

    /// <summary>
    /// Returns a position relative to the partition, clamped to its end. PartitionSize is the
    /// bound when known, otherwise the device length; a device length of 0 is unknown and sets no
    /// bound.
    /// </summary>
    protected override ulong CalculatePosition(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Current:
                {
                    // Offset 0 takes the else branch and returns the current position.
                    if (offset > 0)
                    {
                        ulong newPosition = this._Position + (ulong)offset;
                        if (this.PartitionSize.HasValue)
                        {
                            if (newPosition > this.PartitionSize.Value)
                            {
                                // Clamps to the end, where a read gives nothing. With a size of
                                // 100, a target of 150 becomes 100.
                                newPosition = this.PartitionSize.Value;
                            }
                        }
                        else if (this._Length != 0 && this.PartitionOffset + newPosition > this._Length)
                        {
                            // A new position of 900 with device length 1,000 and partition offset
                            // 200 becomes 800.
                            newPosition = this._Length - this.PartitionOffset;
                        }

                        return newPosition;
                    }
                    else
                    {
                        // Backward moves stop at 0: position 100 with offset -150 gives 0.
                        var off = (ulong)-offset;
                        if (this._Position > off)
                        {
                            return this._Position - off;
                        }

                        return 0;
                    }
                }

            case SeekOrigin.End:
                {
                    // The negated offset is the distance back from the end: size 100 with offset
                    // -30 gives 70, and a distance past the start gives 0.
                    var off = (ulong)-offset;
                    if (this.PartitionSize.HasValue)
                    {
                        if (this.PartitionSize.Value > off)
                        {
                            return this.PartitionSize.Value - off;
                        }

                        return 0;
                    }
                    else
                    {
                        // Here a device length of 0 yields position 0.
                        if (this._Length > this.PartitionOffset + off)
                        {
                            return this._Length - this.PartitionOffset - off;
                        }

                        return 0;
                    }
                }

            default:
                {
                    // Begin and any other origin treat the offset as an absolute partition
                    // position.
                    var newPosition = (ulong)offset;
                    if (this.PartitionSize.HasValue)
                    {
                        if (newPosition > this.PartitionSize.Value)
                        {
                            newPosition = this.PartitionSize.Value;
                        }
                    }
                    else
                    {
                        if (this._Length != 0 && this.PartitionOffset + newPosition > this._Length)
                        {
                            newPosition = this._Length - this.PartitionOffset;
                        }
                    }

                    return newPosition;
                }
        }
    }
}
