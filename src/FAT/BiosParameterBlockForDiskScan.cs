/*
 * Parameter-block variant for disk scanning, built as a copy of an already parsed block. It
 * differs only in how it reads the allocation table: its ReadFAT tries at most eight table copies,
 * has no minimum-size check, and unpacks entries the same way as the base class.
 */
using System;
using System.Collections.Generic;
using WinFileSearch.Interfaces;

namespace WinFileSearch.FAT
{
    internal class BiosParameterBlockForDiskScan : BiosParameterBlock, IBiosParameterBlockForDiskScan
    {
        public BiosParameterBlockForDiskScan(BiosParameterBlock biosParameterBlock)
            : base(biosParameterBlock)
        {

        }

        public override void ReadFAT(IPartitionStream partitionStream)
        {
            // With no minimum-size check, a zero size gives an empty buffer. The read then
            // matches, every copy fails on entry 1, and Fat ends up empty.
            uint fatByteSize = Convert.ToUInt32(SectorsPerFat) * BytesPerSector;
            byte[] buffer = new byte[fatByteSize];

            List<ushort> fat = new List<ushort>();

            // A NumberOfFats of 200 still leads to at most eight reads of fatByteSize bytes each.
            int maxFatCount = NumberOfFats <= 8 ? NumberOfFats : 8;
            if (SystemID == SYSTEMID_FAT16)
            {
                for (int fatIndex = 0; fatIndex < maxFatCount; fatIndex++)
                {
                    // Each copy is read from wherever the previous attempt left the stream. Only a
                    // thrown read or parse seeks explicitly past the failed copy.
                    ulong startPosition = partitionStream.CurrentPosition;
                    try
                    {
                        // As in the FAT12 branch, the loop stops only after a full read, so a
                        // short read moves on to the next copy.
                        if (partitionStream.Read(buffer, 0, buffer.Length) == buffer.Length)
                        {
                            fat.Capacity = buffer.Length >> 1;
                            for (int index = 0; index < buffer.Length; index += 2)
                            {
                                fat.Add(BitConverter.ToUInt16(buffer, index));
                            }
                            // Taken from entry 1 as in the base class, flag bits set back; a table
                            // shorter than two entries throws here and the next copy is tried.
                            EndOfClusterChainMark = (ushort)(fat[1] | CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS);
                            break;
                        }
                    }
                    catch
                    {
                        partitionStream.Seek(startPosition + Convert.ToUInt64(fatByteSize));
                        continue;
                    }
                }
            }
            else
            {
                for (int fatIndex = 0; fatIndex < maxFatCount; fatIndex++)
                {
                    ulong startPosition = partitionStream.CurrentPosition;
                    try
                    {
                        if (partitionStream.Read(buffer, 0, buffer.Length) == buffer.Length)
                        {
                            // Same 12-bit unpacking as the base class: every three bytes give two
                            // entries.
                            fat.Capacity = ((buffer.Length << 1) + 2) / 3;
                            int state = -1;
                            byte first8bit = 0;
                            for (int index = 0; index < buffer.Length; ++index)
                            {
                                if (state < 0)
                                {
                                    first8bit = buffer[index];
                                    state = 0;
                                }
                                else if (state == 0)
                                {
                                    byte lowest8bit = buffer[index];

                                    fat.Add(Convert.ToUInt16((Convert.ToUInt16(first8bit) + ((Convert.ToUInt16(lowest8bit & 0x0F) << 8)))));

                                    first8bit = lowest8bit;
                                    state = 4;
                                }
                                else
                                {
                                    byte highest8bit = buffer[index];
                                    fat.Add(Convert.ToUInt16(((Convert.ToUInt16(first8bit >> 4) + (Convert.ToUInt16(highest8bit) << 4)))));

                                    state = -1;
                                }
                            }
                            // FAT12 keeps entry 1 unchanged as the end-of-chain value.
                            EndOfClusterChainMark = fat[1];
                            break;
                        }
                    }
                    catch
                    {
                        partitionStream.Seek(startPosition + Convert.ToUInt64(fatByteSize));
                        continue;
                    }
                }
            }

            // Fat is replaced even when no copy succeeded.
            Fat = fat;
        }
    }
}
