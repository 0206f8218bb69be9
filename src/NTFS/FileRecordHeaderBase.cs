/*
 * Parses one NTFS file record from a raw byte buffer and looks up its attributes. The base
 * constructor reads the fixed header fields, then checks and undoes the update sequence fixups in
 * place, so later attribute reads see the real sector bytes. Lookup methods walk the attribute
 * chain starting at AttributeOffset and cache what they find in protected fields, which the copy
 * constructor carries over. FileRecordHeader adds an Offset and a Subnodes list, and its overrides
 * fall back to those subnodes when the record itself lacks an attribute. Non-resident values are
 * read through a caller-supplied IPartitionStream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Holds the parsed header fields plus lazily filled attribute caches; a header is built either
    /// from raw bytes or by copying another header.
    /// </summary>
    internal class FileRecordHeaderBase : RecordHeader
    {
        /// <summary>
        /// https://technet.microsoft.com/en-us/library/cc781134%28v=ws.10%29.aspx
        /// </summary>
        public const uint MAX_CLUSTER_COUNT_PER_FILE_RECORD = 65536;

        /// <summary>
        /// Bit masks tested against Flags.
        /// </summary>
        public const ushort Flags_InUse = 0x0001;
        public const ushort Flags_Directory = 0x0002;

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/bb470039.aspx
        /// </summary>
        public byte[] Buffer { get; private set; }
        public ushort SequenceNumber { get; private set; }
        public ushort LinkCount { get; private set; }

        /// <summary>
        /// Sum of all header size
        /// </summary>
        public ushort AttributeOffset { get; private set; }

        /// <summary>
        /// 0x0001 = is inuse file
        /// 0x0002 = is folder
        /// </summary>
        public ushort Flags { get; private set; }
        public uint BytesInUse { get; private set; }
        public uint BytesAllocated { get; private set; }
        public InodeReferenceInfo BaseFileRecord { get; private set; }
        public ushort NextAttributeNumber { get; private set; }
        /// <summary>
        /// These three stay null when the buffer is too short to hold them, that is under 44, 48
        /// and 50 bytes respectively.
        /// </summary>
        public ushort? Padding { get; private set; }
        public uint? MFTRecordNumber { get; private set; }
        public ushort? UpdateSeqNum { get; private set; }

        /// <summary>
        /// Supplies BytesPerSector for the fixup loop and the cluster and record sizes used by
        /// non-resident reads.
        /// </summary>
        public PartitionBootSector BootSector { get; private set; }

        #region Private members
        /// <summary>
        /// Caches filled by the Get methods below; null means not looked up yet or not found, and
        /// the copy constructor shares them between headers.
        /// </summary>
        protected Attribute _BitmapAttribute;
        protected IReadOnlyList<Attribute> _DataAttributes;
        protected AttributeFileName _FileNameAttribute;
        protected AttributeIndexRoot _IndexRootAttribute;
        protected IReadOnlyList<Attribute> _ListAttributes;
        #endregion

        /// <summary>
        /// Null until set from the MFT bitmap by MasterFileTable.SetIsFileRecordInUse or
        /// SetAreFileRecordsInUse.
        /// </summary>
        public bool? IsInUse { get; set; }

        public FileRecordHeaderBase(byte[] buffer, PartitionBootSector bootSector) : base(buffer)
        {
            // Buffer keeps the same array reference, so the fixups below also change the caller's
            // array.
            Buffer = buffer;
            BootSector = bootSector;

            Span<byte> bufferSpan = new Span<byte>(buffer);

            // These reads have no length check, so Slice throws if the buffer is shorter than 42
            // bytes.
            SequenceNumber = BitConverter.ToUInt16(bufferSpan.Slice(16, 2));
            LinkCount = BitConverter.ToUInt16(bufferSpan.Slice(18, 2));
            AttributeOffset = BitConverter.ToUInt16(bufferSpan.Slice(20, 2));
            Flags = BitConverter.ToUInt16(bufferSpan.Slice(22, 2));
            BytesInUse = BitConverter.ToUInt32(bufferSpan.Slice(24, 4));
            BytesAllocated = BitConverter.ToUInt32(bufferSpan.Slice(28, 4));
            BaseFileRecord = new InodeReferenceInfo(bufferSpan.Slice(32, 8));
            NextAttributeNumber = BitConverter.ToUInt16(bufferSpan.Slice(40, 2));
            if (buffer.Length >= 44)
                Padding = BitConverter.ToUInt16(bufferSpan.Slice(42, 2));
            if (buffer.Length >= 48)
                MFTRecordNumber = BitConverter.ToUInt32(bufferSpan.Slice(44, 4));
            if (buffer.Length >= 50)
                UpdateSeqNum = BitConverter.ToUInt16(bufferSpan.Slice(48, 2));

            // With one check value plus one entry per sector, the buffer must span at least
            // UsaCount - 1 sectors; a 1024-byte record with 512-byte sectors gives 2, which passes
            // for UsaCount 3.
            if (buffer.Length / BootSector.BytesPerSector < UsaCount - 1) // -1 to ignore the UpdateSeqNum itself
                throw new FileRecordHeaderException(Resources.FrhTooSmall);

            // The whole update sequence array must lie inside the buffer before it is read.
            if (UsaOffset + UsaCount * 2 > buffer.Length)
                throw new FileRecordHeaderException(Resources.FrhTooSmall);

            // https://msdn.microsoft.com/en-us/library/bb470124.aspx

            int sector = UsaOffset;
            // The first array entry is the check value that the last two bytes of every sector
            // must hold.
            ushort checkValue = BitConverter.ToUInt16(buffer, sector);
            sector += 2;
            // End of the array in bytes; each entry is two bytes wide.
            int usaEnd = UsaOffset + (UsaCount << 1);

            // Walks sector ends until the buffer or the saved entries run out. With 512-byte
            // sectors and UsaCount 3, bytes 510-511 are restored from UsaOffset+2 and bytes
            // 1022-1023 from UsaOffset+4.
            for (uint sectorOffset = BootSector.BytesPerSector; sectorOffset <= buffer.Length && sector < usaEnd; sectorOffset += BootSector.BytesPerSector)
            {
                uint overwrittenValueOffset = sectorOffset - 2;
                ushort sectorEndValue = BitConverter.ToUInt16(buffer, Convert.ToInt32(overwrittenValueOffset));
                // A sector end that does not hold the check value stops parsing with an exception.
                if (sectorEndValue != checkValue)
                {
                    throw new FileRecordHeaderException(Resources.UpdateSequenceNumberMismatch);
                }
                // Puts the saved original bytes back over the check value so attribute data
                // spanning sector ends reads correctly.
                byte firstOriginalByte = buffer[sector++];
                byte secondOriginalByte = buffer[sector++];
                buffer[overwrittenValueOffset] = firstOriginalByte;
                buffer[overwrittenValueOffset + 1] = secondOriginalByte;
            }
        }

        /// <summary>
        /// Used to create a copy of parent class to allow 
        /// a new ClassName(parentClass) approach used by FileRecordHeader
        /// </summary>
        /// <param name="header">Parent <see cref="FileRecordHeaderBase"/></param>
        public FileRecordHeaderBase(FileRecordHeaderBase header) : base(header)
        {
            // Copies references only, so both headers share the same Buffer array and cached
            // attribute objects.
            this.Buffer = header.Buffer;
            this.BootSector = header.BootSector;
            this.SequenceNumber = header.SequenceNumber;
            this.LinkCount = header.LinkCount;
            this.AttributeOffset = header.AttributeOffset;
            this.Flags = header.Flags;
            this.BytesInUse = header.BytesInUse;
            this.BytesAllocated = header.BytesAllocated;
            this.BaseFileRecord = header.BaseFileRecord;
            this.NextAttributeNumber = header.NextAttributeNumber;
            this.Padding = header.Padding;
            this.MFTRecordNumber = header.MFTRecordNumber;
            this.UpdateSeqNum = header.UpdateSeqNum;
            this.IsInUse = header.IsInUse;
            this._BitmapAttribute = header._BitmapAttribute;
            this._DataAttributes = header._DataAttributes;
            this._FileNameAttribute = header._FileNameAttribute;
            this._IndexRootAttribute = header._IndexRootAttribute;
            this._ListAttributes = header._ListAttributes;
        }

        /// <summary>
        /// Walks attributes from AttributeOffset, reaching each one by adding the previous one's
        /// Length, and returns the first of the given type whose name matches. A null name matches
        /// only unnamed attributes; other names compare case-insensitively. Returns null at the -1
        /// end marker, at the buffer end, or on any exception while parsing.
        /// </summary>
        protected Attribute FindAttribute(AttributeType attributeType, string name)
        {

            int currentOffset = AttributeOffset;
            try
            {

                while (currentOffset < Buffer.Length)
                {
                    Attribute curAttr;
                    Span<byte> span = new Span<byte>(Buffer, currentOffset, Buffer.Length - currentOffset);

                    if (BitConverter.ToInt32(span.Slice(0, 4)) == -1) // Ending marker
                        break;

                    // Byte 8 of an attribute header is the non-resident flag; zero means the value
                    // is stored inside this record.
                    if (!BitConverter.ToBoolean(span.Slice(8, 1)))
                    { // Resident
                        curAttr = new ResidentAttribute(span, currentOffset);
                    }
                    else
                    { // Non resident
                        curAttr = new NonResidentAttribute(span, currentOffset);
                    }

                    if ((curAttr.AttributeType == attributeType))
                    {
                        // Needed because string.Compare(null, "") is not zero, so an empty name
                        // would otherwise never match a null name.
                        if (name == null && string.IsNullOrEmpty(curAttr.Name))
                            return curAttr;
                        if (string.Compare(name, curAttr.Name, true) == 0)
                            return curAttr;
                    }

                    currentOffset += Convert.ToInt32(curAttr.Length);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Same walk as FindAttribute but collects every match; on an exception it returns whatever
        /// was gathered so far, and an empty list when nothing matches.
        /// </summary>
        protected List<Attribute> FindAttributes(AttributeType attributeType, string name)
        {
            int currentOffset = AttributeOffset;
            List<Attribute> attributes = new List<Attribute>();
            try
            {
                while (currentOffset < Buffer.Length)
                {
                    Attribute curAttr;
                    Span<byte> span = new Span<byte>(Buffer, currentOffset, Buffer.Length - currentOffset);

                    if (BitConverter.ToInt32(span.Slice(0, 4)) == -1) // Ending marker
                        break;

                    if (!BitConverter.ToBoolean(span.Slice(8, 1)))
                    { // Resident
                        curAttr = new ResidentAttribute(span, currentOffset);
                    }
                    else
                    { // Non resident
                        curAttr = new NonResidentAttribute(span, currentOffset);
                    }
                    if ((curAttr.AttributeType == attributeType))
                    {
                        if (name == null && string.IsNullOrEmpty(curAttr.Name))
                            attributes.Add(curAttr);
                        else if (string.Compare(name, curAttr.Name, true) == 0)
                            attributes.Add(curAttr);
                    }

                    currentOffset += Convert.ToInt32(curAttr.Length);
                }
            }
            catch
            {
            }
            return attributes;
        }

        /// <summary>
        /// Resident values come straight from this record's buffer; non-resident values are read
        /// from the partition, and a failed read yields an empty span.
        /// </summary>
        internal ReadOnlySpan<byte> GetAttributeValues(IPartitionStream partitionStream, Attribute attr)
        {
            if (attr is ResidentAttribute rAttr)
            {
                return rAttr.GetValues(this);
            }
            if (!(attr as NonResidentAttribute).TryGetValues(this, partitionStream, out var buffer))
                return default;
            return new ReadOnlySpan<byte>(buffer);
        }

        /// <summary>
        /// Caches only a found attribute with a known OffsetFromFileHeader, so a miss is searched
        /// again on the next call.
        /// </summary>
        internal virtual Attribute GetBitmapAttribute()
        {
            if (_BitmapAttribute != null)
                return _BitmapAttribute;
            if (FindAttribute(AttributeType.AttributeBitmap, null) is Attribute bitmapAttribute)
                if (bitmapAttribute?.OffsetFromFileHeader != null)
                    _BitmapAttribute = bitmapAttribute;
            return _BitmapAttribute;
        }

        /// <summary>
        /// The empty list from a miss is cached too, so the scan runs once per header.
        /// </summary>
        internal virtual IReadOnlyList<Attribute> GetListAttributes()
        {
            if (_ListAttributes != null)
                return _ListAttributes;
            _ListAttributes = FindAttributes(AttributeType.AttributeAttributeList, null);
            return _ListAttributes;
        }

        /// <summary>
        /// The null name restricts this to unnamed data attributes; several may exist and all are
        /// returned in buffer order. An empty result is cached as well.
        /// </summary>
        internal virtual IReadOnlyList<Attribute> GetDataAttributes()
        {
            if (_DataAttributes != null)
            {
                return _DataAttributes;
            }
            _DataAttributes = FindAttributes(AttributeType.AttributeData, null);
            return _DataAttributes;
        }

        /// <summary>
        /// Sums each data attribute's size: parts of 4096 and 1000 bytes give 5096, and no data
        /// attributes give 0.
        /// </summary>
        internal virtual ulong GetDataSize()
        {
            ulong size = 0;
            foreach (var attr in GetDataAttributes())
            {
                size += attr.GetDataSize();
            }
            return size;
        }

        /// <summary>
        /// Parses every resident file name attribute and keeps the first, replacing it only while
        /// the kept one has NameType DOSWindows, so a DOSWindows name followed by another name
        /// yields the later one. Entries that fail to parse are skipped, and a null result is not
        /// cached.
        /// </summary>
        internal virtual AttributeFileName GetFileNameAttribute()
        {
            if (this._FileNameAttribute != null)
                return this._FileNameAttribute;
            var attributes = this.FindAttributes(AttributeType.AttributeFileName, null);
            if (attributes == null || attributes.Count == 0)
                return null;
            foreach (Attribute fileNameAttribute in attributes)
            {
                if (fileNameAttribute is ResidentAttribute rAttr && rAttr.OffsetFromFileHeader != null)
                {
                    try
                    {
                        var realFileNameAttr = new AttributeFileName(rAttr.GetValues(this));
                        if (this._FileNameAttribute == null || this._FileNameAttribute.NameType == AttributeFileName.NameTypeEnum.DOSWindows)
                            this._FileNameAttribute = realFileNameAttr;
                    }
                    catch { }
                }
            }
            return this._FileNameAttribute;
        }

        internal virtual AttributeIndexRoot GetIndexRootAttribute(IPartitionStream partitionStream)
        {
            if (this._IndexRootAttribute != null)
                return this._IndexRootAttribute;
            // Directory indexes are looked up by the attribute name $I30.
            if (this.FindAttribute(AttributeType.AttributeIndexRoot, "$I30") is not Attribute attr)
                return null;
            ReadOnlySpan<byte> values = this.GetAttributeValues(partitionStream, attr);
            this._IndexRootAttribute = new AttributeIndexRoot(values);
            return this._IndexRootAttribute;
        }

        /// <summary>
        /// Not cached: each call rereads the $I30 allocation attributes and skips any whose values
        /// fail to parse.
        /// </summary>
        internal virtual List<AttributeIndexAllocation> GetIndexAllocations(IPartitionStream partitionStream)
        {
            List<AttributeIndexAllocation> result = new List<AttributeIndexAllocation>();
            var attributes = this.FindAttributes(AttributeType.AttributeIndexAllocation, "$I30");
            if (attributes == null || attributes.Count == 0)
                return result;
            foreach (Attribute attr in attributes)
            {
                try
                {
                    result.Add(new AttributeIndexAllocation(this.GetAttributeValues(partitionStream, attr)));
                }
                catch (Exception)
                {

                }
            }
            return result;
        }

        /// <summary>
        /// Packs the record number into the high 32 bits and the sequence number into the low bits:
        /// record 5 with sequence 3 gives (5 &lt;&lt; 32) + 3 = 21474836483. Without a record
        /// number only the sequence number is returned.
        /// </summary>
        internal ulong GetFileRecordID()
        {
            if (this.MFTRecordNumber.HasValue)
                return (Convert.ToUInt64(MFTRecordNumber) << 32) + Convert.ToUInt64(SequenceNumber);
            return Convert.ToUInt64(SequenceNumber);
        }

        /// <summary>
        /// Uses the same packing as GetFileRecordID, with the base record's low inode number as the
        /// high part, so results line up with other records' IDs.
        /// </summary>
        internal IReadOnlyList<ulong> GetParentFileRecordIDs(IPartitionStream partitionStream) =>
            this.GetParentFileRecordSequenceNumbers(partitionStream)
            .Select(n => (Convert.ToUInt64(this.BaseFileRecord.InodeNumberLowPart) << 32) + Convert.ToUInt64(n))
            .ToArray();

        /// <summary>
        /// A non-zero base record sequence number is returned alone; otherwise sequence numbers are
        /// gathered from every attribute list entry. Errors are logged at Debug level and the
        /// numbers collected so far are returned.
        /// </summary>
        internal IReadOnlyList<ushort> GetParentFileRecordSequenceNumbers(IPartitionStream partitionStream)
        {
            if (this.BaseFileRecord.SequenceNumber != 0)
            {
                return new ushort[] { this.BaseFileRecord.SequenceNumber };
            }
            var result = new List<ushort>();
            try
            {
                foreach (Attribute attr in this.GetListAttributes())
                {
                    var attributeList = new AttributeAttributeList(this.GetAttributeValues(partitionStream, attr));
                    result.AddRange(attributeList.Entries.Select(e => e.SequenceNumber));
                }
            }
            catch (Exception ex)
            {
                App.Current.AddLogEntry(new LogEntry(ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug));
            }
            return result;
        }

        /// <summary>
        /// Only a resident attribute with a known offset is parsed; the result is not cached.
        /// </summary>
        internal virtual AttributeStandardInformation GetStandardInfoAttribute()
        {
            if (this.FindAttribute(AttributeType.AttributeStandardInformation, null) is not { } attr || attr is not ResidentAttribute rAttr || rAttr.OffsetFromFileHeader == null)
                return null;
            return new AttributeStandardInformation(rAttr.GetValues(this));
        }

        /// <summary>
        /// True only when all three base record reference fields are zero and the record has no
        /// attribute list attributes.
        /// </summary>
        internal bool HasNoParent() =>
            this.BaseFileRecord.InodeNumberLowPart == 0 && this.BaseFileRecord.SequenceNumber == 0 && this.BaseFileRecord.InodeNumberHighPart == 0
            && this.GetListAttributes().Count == 0;

        /// <summary>
        /// Falls back to the name "File #" plus the index and null dates when no file name
        /// attribute exists or anything throws; only in those cases does it return false.
        /// </summary>
        public bool TryGetFileNameInfo(int currentFileIndex, out string name, out DateTime? dateCreated, out DateTime? dateLastWritten,
            out DateTime? dateLastAccessed)
        {
            try
            {
                var fileNameAttribute = this.GetFileNameAttribute();
                if (fileNameAttribute == null)
                {
                    name = "File #" + currentFileIndex;
                    dateLastAccessed = dateLastWritten = dateCreated = null;
                    return false;
                }

                // DateTime.FromFileTime converts to local time and throws on out-of-range values,
                // which are handled by the catch below.
                dateCreated = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.CreationTime));
                dateLastWritten = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.LastWriteTime));
                dateLastAccessed = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.LastAccessTime));

                if (string.IsNullOrEmpty(fileNameAttribute.Name))
                    name = "File #" + currentFileIndex;
                else
                    name = fileNameAttribute.Name;

                return true;
            }
            catch
            {
                name = "File #" + currentFileIndex;
                dateLastAccessed = dateLastWritten = dateCreated = null;
                return false;
            }
        }

        /// <summary>
        /// Adds up size and allocated size over all data attributes; both are null when there are
        /// none or a read throws.
        /// </summary>
        public void TryGetFileSize(out ulong? size, out ulong? allocatedSize)
        {
            try
            {
                var dataAttributes = this.GetDataAttributes();
                if (dataAttributes.Count > 0)
                {
                    size = 0L;
                    allocatedSize = 0L;
                    foreach (var da in dataAttributes)
                    {
                        size += da.GetDataSize();
                        allocatedSize += da.GetAllocatedDataSize();
                    }
                }
                else
                {
                    size = allocatedSize = null;
                }
            }
            catch
            {
                allocatedSize = size = null;
            }
        }
    }

    /// <summary>
    /// Header with a known Offset whose lookups fall back to the headers in Subnodes, which callers
    /// fill; most overrides cache a value found in a subnode on this header.
    /// </summary>
    internal class FileRecordHeader : FileRecordHeaderBase
    {
        public ulong Offset { get; private set; }
        /// <summary>
        /// Headers consulted by the overrides, in list order, when this record lacks an attribute.
        /// </summary>
        public List<FileRecordHeader> Subnodes { get; private set; } = new List<FileRecordHeader>();

        public FileRecordHeader(ulong offset, byte[] buffer, PartitionBootSector bootSector) : base(buffer, bootSector)
        {
            this.Offset = offset;
        }

        /// <summary>
        /// Create a copy of <see cref="FileRecordHeaderBase"/>
        /// </summary>
        /// <param name="header"></param>
        public FileRecordHeader(ulong offset, FileRecordHeaderBase header) : base(header)
        {
            this.Offset = offset;
        }

        internal override Attribute GetBitmapAttribute()
        {
            if (base.GetBitmapAttribute() is Attribute attr)
                return attr;
            foreach (var subNode in this.Subnodes)
            {
                if (subNode.GetBitmapAttribute() is Attribute attr2)
                {
                    this._BitmapAttribute = attr2;
                    return attr2;
                }
            }
            return null;
        }

        /// <summary>
        /// When this record has no data attributes, the subnodes' lists are joined in Subnodes
        /// order and cached, so subnodes holding 1 and 2 give 3. An empty join is searched again on
        /// the next call because its count is zero.
        /// </summary>
        internal override IReadOnlyList<Attribute> GetDataAttributes()
        {
            var attr = base.GetDataAttributes();
            if (attr.Count > 0)
                return attr;
            var attributes = new List<Attribute>();
            foreach (var subNode in this.Subnodes)
            {
                attr = subNode.GetDataAttributes();
                if (attr.Count > 0)
                    attributes.AddRange(attr);
            }
            this._DataAttributes = attributes;
            return this._DataAttributes;
        }

        internal override AttributeFileName GetFileNameAttribute()
        {
            if (base.GetFileNameAttribute() is AttributeFileName attr)
                return attr;
            foreach (var subNode in this.Subnodes)
            {
                if (subNode.GetFileNameAttribute() is AttributeFileName attr2)
                {
                    this._FileNameAttribute = attr2;
                    return attr2;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-empty list, from this record or else from the first subnode that
        /// has one; lists are not merged and nothing is cached.
        /// </summary>
        internal override List<AttributeIndexAllocation> GetIndexAllocations(IPartitionStream partitionStream)
        {
            var entries = base.GetIndexAllocations(partitionStream);
            if (entries.Count != 0)
                return entries;
            foreach (var subNode in this.Subnodes)
            {
                entries = subNode.GetIndexAllocations(partitionStream);
                if (entries.Count != 0)
                    return entries;
            }
            return entries;
        }

        internal override AttributeIndexRoot GetIndexRootAttribute(IPartitionStream partitionStream)
        {
            if (base.GetIndexRootAttribute(partitionStream) is AttributeIndexRoot attr)
                return attr;
            foreach (var subNode in this.Subnodes)
            {
                if (subNode.GetIndexRootAttribute(partitionStream) is AttributeIndexRoot attr2)
                {
                    this._IndexRootAttribute = attr2;
                    return attr2;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the other overrides, a subnode result is not stored on this header.
        /// </summary>
        internal override AttributeStandardInformation GetStandardInfoAttribute()
        {
            if (base.GetStandardInfoAttribute() is AttributeStandardInformation attr)
                return attr;
            foreach (var subNode in this.Subnodes)
            {
                if (subNode.GetStandardInfoAttribute() is AttributeStandardInformation attr2)
                    return attr2;
            }
            return null;
        }
    }

    /// <summary>
    /// Raised when a record buffer is too small, fails the update sequence check, or cannot be
    /// read.
    /// </summary>
    internal class FileRecordHeaderException : RecordHeaderException
    {
        public FileRecordHeaderException(string error) : base(error)
        {
        }
    }
}
