using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch.Models
{
    /// <summary>
    /// Read-only seekable stream over a raw device handle. Reads go through whole sectors because
    /// the handle is opened with FILE_FLAG_NO_BUFFERING.
    /// </summary>
    internal class DeviceStream : Stream, IDisposable
    {
        /// <summary>
        /// _Position is the logical byte position. _SectorAlignedPosition is _Position rounded down
        /// to a sector boundary, and the OS file pointer sits there.
        /// </summary>
        protected SafeFileHandle _DeviceHandle;
        protected uint _BytesPerSector;
        protected uint _VolumeLocked;
        protected ulong _Length;   //!< Length of the file/device
        protected ulong _SectorAlignedPosition;    //!< Position of the sector of the file/device that has been read
        protected ulong _Position;
        private bool _Disposed;


        public uint BytesPerSector
        {
            get { return _BytesPerSector; }
        }

        public bool IsDeviceLocked
        {
            get { return 0 != _VolumeLocked; }
        }

        /**
         * @param[in] device The device that should be accessed.
         * 
         * @par Implements a C# stream on a windows storage device. 
         */
        public DeviceStream(IDevice device)
        {
            String deviceFile = device.Path;
            if (String.IsNullOrEmpty(deviceFile))
            {
                throw new ArgumentNullException("device");
            }

            uint? sectorSize = device.BytesPerSector;

            // Rejects a missing sector size or one below 0x52, which also rules out a zero divisor
            // in the sector math.
            if (!sectorSize.HasValue || sectorSize < 0x52)
            {
                throw new ArgumentNullException("device");
            }
            else
            {
                _BytesPerSector = sectorSize.Value;
            }


            // Opened for read only but shares read, write and delete, so other processes can keep
            // using the device.
            nint fileHandle = Win32.CreateFileW(deviceFile, (uint)(Win32.FileAccess.GENERIC_READ | 0),
                (uint)(Win32.FileShare.FILE_SHARE_READ | Win32.FileShare.FILE_SHARE_WRITE | Win32.FileShare.FILE_SHARE_DELETE), IntPtr.Zero, (uint)Win32.CreationDisposition.OPEN_EXISTING,
                (uint)(Win32.FlagsAndAttributes.FILE_ATTRIBUTE_DEVICE | Win32.FlagsAndAttributes.FILE_FLAG_NO_BUFFERING), IntPtr.Zero);

            _DeviceHandle = new SafeFileHandle(fileHandle, true);

            if (_DeviceHandle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            uint dwBytesReturned = 0;
            // A lock failure is not an error. The stream still works unlocked, and IsDeviceLocked
            // reports the result.
            _VolumeLocked = Win32.DeviceIoControl(_DeviceHandle, Win32.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero,
                0, ref dwBytesReturned, IntPtr.Zero);

            ulong? deviceSize = device.Size;

            // An unknown size becomes ulong.MaxValue through the -1 cast, which makes reads and
            // seeks effectively unbounded.
            _Length = (ulong)(deviceSize.HasValue ? (long)deviceSize.Value : -1);

            _SectorAlignedPosition = _Position = 0;

        }

        /**
         * @copydoc Stream::CanRead()
         * 
         * @note This will always return true for devices as they can only be 
         * opened for reading.
         */
        public override bool CanRead
        {
            get { return true; }
        }

        /**
         * @copydoc Stream::CanSeek
         * 
         * @note This will always return true for devices
         */
        public override bool CanSeek
        {
            get { return true; }
        }

        /**
         * @copydoc Stream::CanWrite
         * 
         * @note This will always return false for devices as they can only be 
         * opened for reading.
         */
        public override bool CanWrite
        {
            get { return false; }
        }

        /**
         * @copydoc Stream::Flush()
         * 
         * @note Does nothing because device are always read only.
         */
        public override void Flush()
        {
        }

        /** 
         * Read-write 64 bit extension property that sets and gets
         * the length of the device in bytes.
         */
        public ulong LongLength
        {
            get
            {
                return _Length;
            }
            set
            {
                _Length = value;
            }
        }

        /**
         * @copydoc Stream::Length
         */
        public override long Length
        {
            get
            {
                return (long)_Length;
            }
        }

        public ulong CurrentPosition
        {
            get
            {
                return _Position;
            }
            set
            {
                Seek(value);
            }
        }

        /**
         * @copydoc Stream::Position
         */
        public override long Position
        {
            get
            {
                return (long)_Position;
            }
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
        }

        /**
        * Returns the number of bytes that remain in the stream from the
        * current position, or ulong.MaxValue when the length is unknown.
        */
		public virtual ulong GetRemainderSize()
		{
            // A length of 0 counts as unknown and reports ulong.MaxValue. Otherwise this assumes
            // _Position is not beyond _Length.
            return (0 == _Length) ? ulong.MaxValue : _Length - _Position;
		}

		/**
         * @copydoc Stream::Read
         * 
         * @note  Checks if the requested bytes are sector aligned.  If they are
         * attempts to read them directly.
         * 
         * @note If the request is not sector aligned reads 1 or more sectors into
         * a temporary buffer and then copies the bytest out of the buffer into the
         * array.  This should be rare.
         * 
         * @note If the stream is seek to an arbitrary offet it will seek to the sector
         * aligned address that corresponds to that offset and update the current offset 
         * values.  So a sequential read should read from the offset to the end of the current
         * sector and then current sector and subsequent reads are aligned.
         */
		public override int Read(byte[] buffer, int offset, int count)
        {
            // Bytes into the current sector. For example, with 512-byte sectors, position 1000 is
            // aligned at 512, giving an offset of 488.
            int sectorOffset = Convert.ToInt32(_Position - _SectorAlignedPosition);
            // Rounds offset plus count up to whole sectors. For example, offset 488 with count 100
            // gives 588, which rounds to 1024, so two sectors are read.
            int alignedSize = Convert.ToInt32((sectorOffset + count + BytesPerSector - 1) / BytesPerSector * BytesPerSector);

            // The fast path reads straight into the caller's buffer. It needs an aligned position,
            // a count that is a whole number of sectors, and offset 0, because _Read always writes
            // from index 0.
            if (0 == sectorOffset && alignedSize == count && 0 == offset)
            {
                int bytesRead = _Read(buffer, alignedSize);
                if (bytesRead < 0)
                {
                    return bytesRead;
                }

                if (bytesRead == count)
                {
                    _Position += (uint)bytesRead;
                    _SectorAlignedPosition = _Position;
                    return bytesRead;
                }
                else
                {
                    // A short read goes through Seek so that the OS pointer and the aligned
                    // position agree with the new _Position.
                    Seek(_Position + Convert.ToUInt64(bytesRead));
                    return bytesRead;
                }
            }
            else
            {
                // The slow path reads whole sectors into a scratch buffer and copies out only the
                // requested range.
                byte[] sectorData = new byte[alignedSize];
                int result = _Read(sectorData, alignedSize) - sectorOffset;

                // A read that did not reach past sectorOffset yields 0, which callers treat as end
                // of stream.
                if (0 >= result)
                {
                    return 0;
                }

                if (result > count)
                {
                    result = count;
                }

                Array.Copy(sectorData, sectorOffset, buffer, offset, result);
                // Re-seeking puts the OS pointer back on the sector holding the new position,
                // because the read left it past the copied bytes.
                Seek(_Position + Convert.ToUInt64(result));
                return result;
            }
        }

        public override int ReadByte()
        {
            byte[] buffer = new byte[1];

            if (Read(buffer, 0, 1) != 1)
            {
                // Nothing left to read, as at the end of the device.
                return -1;
            }

            return buffer[0];
        }

        public virtual ulong Seek(ulong offset)
        {
            return (ulong)Seek((long)offset, SeekOrigin.Begin);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Clamps the target inside the device first. See CalculatePosition.
            ulong newPos = CalculatePosition(offset, origin);

            // Calc the sector aligned address
            ulong newSectorPos = (newPos / _BytesPerSector) * Convert.ToUInt64(_BytesPerSector);
            long actualFilePos;

            // The OS pointer may only sit on sector boundaries, so it is moved to the enclosing
            // sector and the remainder is kept in _Position.
            if (!Win32.SetFilePointerEx(_DeviceHandle, (long)newSectorPos, out actualFilePos, 0))
            {
                // On failure the position is left unchanged and the old value is returned with no
                // exception.
                return (long)_Position;
            }

            if (actualFilePos != (long)newSectorPos)
            {
                throw new EndOfStreamException("Unable to seek to position " + newSectorPos.ToString() + ". Current position is " + newPos.ToString());
            }

            _SectorAlignedPosition = newSectorPos;
            _Position = newPos;

            return Convert.ToInt64(_Position);
        }

        public ulong SeekToSectorBoundary()
        {
            return SeekToSectorBoundary(CurrentPosition);
        }

        /// <summary>
        /// Rounds up to the next boundary. For example, with 512-byte sectors, 513 gives 1024 and
        /// 512 stays 512.
        /// </summary>
        public ulong SeekToSectorBoundary(ulong deviceStreamOffset)
        {
            // seek the device to the correct sector boundary
            ulong bytesPerSector = Convert.ToUInt64(_BytesPerSector);
            ulong baseAddress = (deviceStreamOffset + bytesPerSector - 1) / bytesPerSector * bytesPerSector;
            return Seek(baseAddress);
        }

        /**
         * @copydoc Stream::SetLength
         * 
         * @note This will throw not supported exception all the time.
         */
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /**
         * @copydoc Stream::Write
         * 
         * @note This will throw not supported exception all the time.
         */
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Close()
        {
            // Dispose unlocks the volume while the handle is still open, then closes it.
            base.Close();
            _DeviceHandle.Close();
            _DeviceHandle.Dispose();
        }

        /// <summary>
        /// Clamps the result to the range 0 to _Length, so a position at the end reads nothing. A
        /// _Length of 0 is unknown and sets no upper bound.
        /// </summary>
        protected virtual ulong CalculatePosition(long offset, SeekOrigin origin)
        {
            ulong newPos;

            switch (origin)
            {
                case SeekOrigin.Current:
                    if (offset > 0)
                    {
                        newPos = _Position + (ulong)offset;
                        if (_Length != 0 && newPos > _Length)
                        {
                            newPos = _Length;
                        }
                    }
                    else
                    {
                        // Zero and negative offsets both come here. Moving back past the start
                        // clamps to 0.
                        ulong uiOffset = (ulong)(-offset);

                        if (_Position > uiOffset)
                        {
                            newPos = _Position - uiOffset;
                        }
                        else
                        {
                            newPos = 0;
                        }
                    }

                    break;

                case SeekOrigin.End:
                    {
                        // A negative offset from End moves backward, so it is negated. A positive
                        // offset becomes a huge unsigned value and clamps to 0.
                        ulong uiOffset = (ulong)(-offset);
                        if (_Length > uiOffset)
                        {
                            newPos = _Length - uiOffset;
                        }
                        else
                        {
                            newPos = 0;
                        }

                        break;
                    }

                default:
                    // SeekOrigin.Begin
                    newPos = (ulong)offset;
                    if (_Length != 0 && newPos > _Length)
                    {
                        newPos = _Length;
                    }
                    break;
            }

            return newPos;
        }


        void IDisposable.Dispose()
        {
            Dispose(true);
            base.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unlocks the volume before closing the handle, since the unlock needs an open handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    if (0 != _VolumeLocked)
                    {
                        uint bytesReturned = 0;
                        _VolumeLocked = Win32.DeviceIoControl(_DeviceHandle, Win32.FSCTL_UNLOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero,
                            0, ref bytesReturned, IntPtr.Zero);

                    }

                    if (null != _DeviceHandle)
                    {
                        _DeviceHandle.Close();
                        _DeviceHandle.Dispose();
                    }
                }

                _Disposed = true;
            }
        }


        /// <summary>
        /// The count must be a multiple of the sector size because the handle is unbuffered. Errors
        /// throw, and the return value is never negative.
        /// </summary>
        protected int _Read(byte[] buffer, int count)
        {
            int bytesRead = 0;

            if (false == Win32.ReadFile(_DeviceHandle.DangerousGetHandle(), buffer, count, ref bytesRead, IntPtr.Zero))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            return bytesRead;
        }


        ///////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// OnCreatingSegment ensures this stream's length is at least big enough to include the specified partition.
        /// We need this because when reading a file the length of the file is known.  When reading a partition (actually all physical disks)
        /// the device seems to report zero length so reads fail because the stream thinks it is past the end of the stream.  This is not
        /// true obviously because the ceaintent was inspected to determine the partition boundaries.  Setting the length in the constructor
        /// throws an access violation exception b/c apparently windows reports the actual length when it reads the disc geometry.  So no check is
        /// performed there.
        /// </summary>
        /// <param name="deviceStreamSegment"></param>
        internal void OnCreatingSegment(DeviceStreamSegment deviceStreamSegment)
        {
            // Without a partition size, partitionEnd is null. The lifted comparison below is then
            // false, so nothing happens.
            ulong? partitionEnd = deviceStreamSegment.PartitionSize.HasValue ? deviceStreamSegment.PartitionOffset + deviceStreamSegment.PartitionSize.Value : null;
            // Grows _Length only. A stream that already covers the partition is left as it is.
            if (_Length < partitionEnd)
            {
                // partition is size zero.  size isn't at the beginning of the size field.  it is towards the end of the struct and given that
                // reads of size zero are typically caused by trying to read past the end of the stream we do a quick check of the end of the stream here
                // and if it is ok we set the length. 
                ulong restorePosition = CurrentPosition;
                try
                {
                    // seek the device to the correct sector boundary
                    ulong lastValidAddress = partitionEnd.Value / _BytesPerSector * _BytesPerSector;
                    long partitionEndFilePos, lastSectorFilePos;

                    // make sure the partition is not zero length by reading the last sector of the partition
                    if (Win32.SetFilePointerEx(_DeviceHandle, (long)lastValidAddress, out partitionEndFilePos, 0)
                        && partitionEndFilePos == (long)lastValidAddress
                        && Win32.SetFilePointerEx(_DeviceHandle, partitionEndFilePos - Convert.ToInt64(BytesPerSector), out lastSectorFilePos, 0)
                        && lastSectorFilePos == partitionEndFilePos - Convert.ToInt64(BytesPerSector))
                    {

                        // if I can read the final sector of the partition, then set the length to include this partition
                        byte[] buffer = new byte[(int)BytesPerSector];
                        // Read starts from the stream's own _Position, not from the file pointer
                        // set above.
                        if (Read(buffer, 0, buffer.Length) == BytesPerSector)
                        {
                            _Length = partitionEnd.Value;
                        }
                    }
                }
                catch
                {
                    // Any failure while probing the end of the partition is reported as a bad
                    // partition argument.
                    throw new ArgumentException("Invalid partition offset.", nameof(deviceStreamSegment));
                }
                finally
                {
                    // restore the device stream to the appropriate position for additional reading.
                    Seek(restorePosition);
                }

                long partitionStartFilePos;
                // Checks that the partition start can be reached, then puts the OS file pointer
                // back at the restored position.
                if (!Win32.SetFilePointerEx(_DeviceHandle, (long)deviceStreamSegment.PartitionOffset, out partitionStartFilePos, 0))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                if (partitionStartFilePos != (long)deviceStreamSegment.PartitionOffset)
                {
                    throw new ArgumentException("Invalid partition offset.", nameof(deviceStreamSegment));
                }
                Seek(restorePosition);

            }
        }


    }
}
