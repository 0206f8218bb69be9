/*
 * Presents one region of a DeviceStream, starting at PartitionOffset and optionally bounded by
 * PartitionSize, as a stream whose positions count from that offset. Seeks go through
 * CalculateStreamPosition, which turns a segment-relative request into an absolute device position
 * clamped to the region. That position is passed to the device stream, and the result is converted
 * back to a relative one. Reads go straight to the device stream at its current position, so
 * callers seek first. No position is stored here; it is read from the DeviceStream, so any other
 * seek on that stream also moves this segment.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
   internal class DeviceStreamSegment : IDisposable, IPartitionStream
   {
      private DeviceStream _DeviceStream;
      public UInt32 BytesPerSector
      {
         get
         {
            return _DeviceStream.BytesPerSector;
         }
      }

      public UInt64 PartitionOffset { get; private set; }
      public UInt64? PartitionSize { get; private set; }
      /// <summary>
      /// Read from the DeviceStream on each access: with the device at 1200 and an offset of 1000,
      /// this reports 200.
      /// </summary>
      public ulong CurrentPosition
      {
         get
         {
            return _DeviceStream.CurrentPosition - PartitionOffset;
         }
      }

      public DeviceStreamSegment(DeviceStream deviceStream, ulong partitionOffset, ulong? partitionSize)
      {
         _DeviceStream = deviceStream;
         PartitionOffset = partitionOffset;
         PartitionSize = partitionSize;
         // Called only after all three fields are set, so the device stream is handed a fully
         // initialised segment.
         deviceStream.OnCreatingSegment(this);
      }

      /// <summary>
      /// Neither PartitionOffset nor PartitionSize limits this; it reads from wherever the device
      /// stream currently sits.
      /// </summary>
      public int Read(byte[] buffer, int offset, int count)
      {
         return _DeviceStream.Read(buffer, offset, count);
      }

      /// <summary>
      /// A null or zero PartitionSize fails the &gt; 0 test. With size 500 at offset 1000 and the
      /// device at 1200, the result is 300. Otherwise the result is device length minus the
      /// absolute position, and UInt64.MaxValue when the length is zero.
      /// </summary>
      public virtual ulong GetRemainderSize()
      {
         if (PartitionSize > 0)
         {
            return (ulong)PartitionSize - (_DeviceStream.CurrentPosition - PartitionOffset);
         }
         else if (_DeviceStream.LongLength > 0)
         {
            return _DeviceStream.LongLength - _DeviceStream.CurrentPosition;
         }
         else return UInt64.MaxValue;
      }

      public virtual ulong Seek(ulong offset)
      {
         return (ulong)Seek((long)offset, SeekOrigin.Begin);
      }

      public virtual long Seek(long offset, SeekOrigin origin)
      {
         var newPosition = CalculateStreamPosition(offset, origin);
         return (long)(_DeviceStream.Seek(newPosition) - PartitionOffset);
      }

      #region IDispose

      /// <summary>
      /// Only sets the flag; the wrapped DeviceStream is not disposed here.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (!disposedValue)
         {
            disposedValue = true;
         }
      }

      public void Dispose()
      {
         // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
         Dispose(disposing: true);
         GC.SuppressFinalize(this);
      }

      private bool disposedValue;
      #endregion IDispose

      /// <summary>
      /// Returns an absolute device position that is never below PartitionOffset. Begin seeks and
      /// forward Current seeks are also held at the last byte: PartitionOffset + PartitionSize - 1,
      /// or device length - 1 when there is no size.
      /// </summary>
      protected virtual UInt64 CalculateStreamPosition(long offset, SeekOrigin origin)
      {
         UInt64 newPosition;
         switch (origin)
         {
            case SeekOrigin.Current:
               if (offset > 0)
               {
                  // With offset 1000, size 500 and the device at 1400, moving +200 gives 1600,
                  // which is clamped to 1499.
                  newPosition = _DeviceStream.CurrentPosition + (UInt64)offset;
                  if (PartitionSize != null)
                  {
                     var nextPartitionOffset = PartitionOffset + (UInt64)PartitionSize;
                     if (newPosition >= nextPartitionOffset)
                     {
                        newPosition = nextPartitionOffset - 1;
                     }
                  }
                  else
                  {
                     if (newPosition >= _DeviceStream.LongLength)
                     {
                        newPosition = (ulong)_DeviceStream.LongLength - 1;
                     }
                  }
               }
               else
               {
                  // Handles zero and backward moves. From 1100, going back 300 would pass 1000, so
                  // the result stops at PartitionOffset.
                  var delta = (UInt64)(-offset);
                  if (_DeviceStream.CurrentPosition > this.PartitionOffset + delta)
                  {
                     newPosition = this._DeviceStream.CurrentPosition - delta;
                  }
                  else
                  {
                     newPosition = this.PartitionOffset;
                  }
               }
               break;
            case SeekOrigin.End:
               {
                  // With size 500 at offset 1000, an offset of -100 gives 1400. An offset of 0
                  // gives 1500, one past the last byte, because End is not clamped to the last
                  // byte.
                  var delta = (UInt64)(-offset);
                  if (PartitionSize != null)
                  {
                     if (PartitionSize > delta)
                     {
                        newPosition = PartitionOffset + (ulong)PartitionSize - delta;
                     }
                     else
                     {
                        newPosition = PartitionOffset;
                     }
                  }
                  else
                  {
                     if (_DeviceStream.LongLength > (PartitionOffset + delta))
                     {
                        newPosition = (ulong)_DeviceStream.LongLength - delta;
                     }
                     else
                     {
                        newPosition = PartitionOffset;
                     }
                  }
               }
               break;
            default:
               // Begin offsets count from the segment start: 200 gives 1200, and 600 is clamped to
               // 1499.
               newPosition = (ulong)offset;
               if (PartitionSize != null)
               {
                  if (newPosition >= PartitionSize)
                  {
                     newPosition = PartitionOffset + (ulong)PartitionSize - 1;
                  }
                  else
                  {
                     newPosition = PartitionOffset + newPosition;
                  }
               }
               else
               {
                  if (newPosition >= _DeviceStream.LongLength - PartitionOffset)
                  {
                     newPosition = (ulong)_DeviceStream.LongLength - 1;
                  }
                  else
                  {
                     newPosition = PartitionOffset + newPosition;
                  }
               }
               break;
         }
         return newPosition;
      }
   }
}
