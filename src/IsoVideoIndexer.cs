/*
 * Finds the largest video file inside a disc image read through an IRangeReader and returns it as
 * a list of image byte extents. Find first walks the ISO 9660 primary and Joliet directory trees,
 * then runs a UDF scan that follows the anchor, the volume descriptor sequence, the partition maps
 * and the file set descriptor down into directory entries. Both scans pass files to AddCandidate,
 * which keeps the single largest one in shared instance fields. UDF block addresses pass through
 * Translate, which depends on the partition list and metadata runs that ScanUdf builds, so those
 * must exist before any UDF file entry is read. A probe of the winner's first bytes decides
 * whether it uses 192-byte M2TS packets, and every step writes to a size-capped debug log.
 */
namespace BrivoLio.Windows
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public sealed class IsoVideoIndexer
    {
        /// <summary>
        /// Fixed 2048-byte sector used to find volume descriptors and the UDF anchor; directory and
        /// file data use the block size read from the volume instead.
        /// </summary>
        private const int SectorSize = 2048;
        /// <summary>
        /// Upper bound on bytes read for one ISO directory, one enlarged file-entry reread and one
        /// UDF directory's data, so a huge length field cannot force a huge allocation.
        /// </summary>
        private const int MaxDirectoryBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Limit on directory records parsed; _entriesSeen is reset between the ISO and UDF scans,
        /// so each scan gets its own budget.
        /// </summary>
        private const int MaxEntries = 50000;
        /// <summary>
        /// AppendDebug stops adding once the log reaches this length; the last accepted message may
        /// push it past the limit.
        /// </summary>
        private const int MaxDebugChars = 6000;

        private readonly IRangeReader _reader;
        /// <summary>
        /// Extents of the current best candidate, already trimmed to its size by AddCandidate;
        /// replaced whole each time a larger video is found.
        /// </summary>
        private readonly List<IsoVideo.Extent> _bestExtents = new List<IsoVideo.Extent>();
        /// <summary>
        /// Keys are prefixed iso:p, iso:j or udf:, so the two ISO trees and the UDF tree never
        /// collide; a directory reached twice, or through a loop, is scanned once.
        /// </summary>
        private readonly HashSet<string> _visitedDirectories = new HashSet<string>();
        /// <summary>
        /// Position in this list is the UDF partition reference number: entries follow the map
        /// order in the logical volume descriptor, and Translate and every partitionRef index into
        /// it.
        /// </summary>
        private readonly List<Partition> _partitions = new List<Partition>();
        /// <summary>
        /// Partition descriptors keyed by partition number, used to give physical maps their start
        /// sector and length.
        /// </summary>
        private readonly Dictionary<int, PartitionDescriptor> _partitionDescriptors = new Dictionary<int, PartitionDescriptor>();
        private readonly StringBuilder _debugLog = new StringBuilder();
        /// <summary>
        /// -1 means no candidate yet; Find treats any value of zero or below as no result.
        /// </summary>
        private long _bestSize = -1;
        private string _bestName = string.Empty;
        private int _entriesSeen;
        private int _isoDirectories;
        private int _isoVideos;
        private int _udfDirectories;
        private int _udfVideos;
        /// <summary>
        /// UDF logical block size from the logical volume descriptor; the ISO scan passes its own
        /// block size and does not use this field.
        /// </summary>
        private int _blockSize = SectorSize;
        /// <summary>
        /// Set when a UDF directory named AACS or CERTIFICATE is seen; only used for a hint in the
        /// debug log.
        /// </summary>
        private bool _aacsSeen;
        /// <summary>
        /// Set by ProbeBestVideo and passed to IsoVideo to mark the winner as using 192-byte
        /// packets.
        /// </summary>
        private bool _m2ts192;

        public IsoVideoIndexer(IRangeReader reader)
        {
            _reader = reader;
        }

        public string DebugLog
        {
            get { return _debugLog.ToString(); }
        }

        public IsoVideo Find()
        {
            long imageSize = _reader.Size;
            AppendDebug("镜像大小: " + imageSize + " 字节\n");

            // Each scan has its own try block, so an exception in ISO 9660 parsing still lets the
            // UDF scan run, and candidates found before a failure are kept.
            try
            {
                ScanIso9660(imageSize);
            }
            catch (Exception error)
            {
                AppendDebug("ISO9660 扫描异常: " + Describe(error) + "\n");
            }

            AppendDebug("ISO9660: 目录 " + _isoDirectories + "，视频 " + _isoVideos + "\n");
            // Resets the record budget so a large ISO tree does not leave the UDF scan with
            // nothing.
            _entriesSeen = 0;

            try
            {
                ScanUdf(imageSize);
            }
            catch (Exception error)
            {
                AppendDebug("UDF 扫描异常: " + Describe(error) + "\n");
            }

            AppendDebug("UDF: 目录 " + _udfDirectories + "，视频 " + _udfVideos + "\n");

            if (_aacsSeen)
            {
                AppendDebug("提示: 检测到 AACS/CERTIFICATE 目录，ISO 可能已加密\n");
            }

            if (_bestSize <= 0)
            {
                AppendDebug("结果: 未找到可播放视频\n");
                return null;
            }

            AppendDebug("结果: " + _bestName + "，" + _bestSize + " 字节\n");
            // Only the winning file is probed, after both scans, so the M2TS flag describes the
            // returned video.
            ProbeBestVideo();
            return new IsoVideo(_bestName, _bestExtents, _m2ts192);
        }

        /// <summary>
        /// Reads 388 bytes, enough for two 192-byte packets plus a 4-byte prefix, logs the first 16
        /// as hex and looks for the MPEG-TS sync byte 0x47 at two packet starts.
        /// </summary>
        private void ProbeBestVideo()
        {
            if (_bestExtents.Count == 0)
            {
                return;
            }

            IsoVideo.Extent first = _bestExtents[0];
            AppendDebug("视频起点: " + first.Offset + "，长度 " + first.Length + "\n");

            try
            {
                byte[] probe = _reader.Read(first.Offset, 388);
                StringBuilder hex = new StringBuilder();
                int count = Math.Min(16, probe.Length);
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        hex.Append(' ');
                    }

                    hex.Append(probe[i].ToString("X2"));
                }

                AppendDebug("视频头: " + hex + "\n");

                // Plain TS has sync bytes at 0 and 188. In M2TS each 188-byte packet follows a
                // 4-byte header, so sync sits at 4 and 196; that check is tested first and wins
                // when both patterns match.
                bool ts188 = probe.Length >= 189 && probe[0] == 0x47 && probe[188] == 0x47;
                bool m2ts192 = probe.Length >= 197 && probe[4] == 0x47 && probe[196] == 0x47;
                if (m2ts192)
                {
                    _m2ts192 = true;
                    AppendDebug("检测到 M2TS 192 字节包，转换为标准 TS 输出\n");
                }
                else if (ts188)
                {
                    AppendDebug("检测到标准 TS 188 字节包\n");
                }
                else
                {
                    AppendDebug("未检测到标准 TS 同步头，可能不是 MPEG-TS\n");
                }
            }
            catch (Exception error)
            {
                AppendDebug("读取视频头失败: " + Describe(error) + "\n");
            }
        }

        private void AppendDebug(string text)
        {
            if (_debugLog.Length >= MaxDebugChars)
            {
                return;
            }

            _debugLog.Append(text);
        }

        /// <summary>
        /// Builds one line for the log: the exception type name, plus its message when it has one.
        /// </summary>
        private static string Describe(Exception error)
        {
            if (error == null)
            {
                return "未知错误";
            }

            if (string.IsNullOrEmpty(error.Message))
            {
                return error.GetType().Name;
            }

            return error.GetType().Name + ": " + error.Message;
        }

        /// <summary>
        /// Volume descriptors start at sector 16 and are read one 2048-byte sector at a time, at
        /// most 32 of them, stopping at the terminator type 255, at the image end, or at a short
        /// read.
        /// </summary>
        private void ScanIso9660(long imageSize)
        {
            for (int index = 0; index < 32; index++)
            {
                long sector = 16L + index;
                if (sector * SectorSize >= imageSize)
                {
                    break;
                }

                byte[] volume = _reader.Read(sector * SectorSize, SectorSize);
                if (volume.Length < SectorSize)
                {
                    break;
                }

                // A missing identifier on the first descriptor means there is no ISO 9660 volume;
                // a mismatch on a later one is skipped.
                if (!HasIsoMagic(volume))
                {
                    if (index == 0)
                    {
                        AppendDebug("未找到 ISO9660 描述符\n");
                        return;
                    }

                    continue;
                }

                int type = volume[0];
                if (type == 255)
                {
                    break;
                }

                // Only the primary descriptor (type 1) and a supplementary descriptor with a
                // Joliet escape sequence are scanned; both trees are walked, so one file can be
                // offered twice at the same size and the first keeps its place.
                bool joliet = type == 2 && IsJoliet(volume);
                if (type != 1 && !joliet)
                {
                    continue;
                }

                // Logical block size from the little-endian half of its both-endian field; a value
                // outside 1..65536 falls back to 2048.
                int blockSize = U16Le(volume, 128);
                if (blockSize <= 0 || blockSize > 65536)
                {
                    blockSize = SectorSize;
                }

                // The root directory record starts at byte 156; its extent location and data
                // length sit at record offsets 2 and 10.
                long rootLba = U32Le(volume, 158);
                long rootLength = U32Le(volume, 166);
                if (rootLba <= 0 || rootLength <= 0)
                {
                    continue;
                }

                AppendDebug((joliet ? "Joliet" : "ISO9660") + " 根目录: LBA " + rootLba + "，长度 " + rootLength + "\n");
                ScanIsoDirectory(rootLba, rootLength, blockSize, 0, joliet);
            }
        }

        /// <summary>
        /// Checks the escape-sequence field at bytes 88-90 for the three Joliet levels: a percent
        /// sign, a slash, then @, C or E.
        /// </summary>
        private static bool IsJoliet(byte[] descriptor)
        {
            return descriptor.Length >= 91
                && descriptor[88] == 0x25
                && descriptor[89] == 0x2F
                && (descriptor[90] == 0x40 || descriptor[90] == 0x43 || descriptor[90] == 0x45);
        }

        /// <summary>
        /// Reads a directory extent one block at a time, up to MaxDirectoryBytes, and hands each
        /// record to ParseIsoRecord, which recurses back here for subdirectories; depth is capped
        /// at 16.
        /// </summary>
        private void ScanIsoDirectory(long lba, long length, int blockSize, int depth, bool joliet)
        {
            if (depth > 16 || length <= 0 || _entriesSeen > MaxEntries)
            {
                return;
            }

            // The key holds the tree flag, LBA and length, so the same extent reached twice is not
            // rescanned.
            string key = "iso:" + (joliet ? "j" : "p") + ":" + lba + ":" + length;
            if (!_visitedDirectories.Add(key))
            {
                return;
            }

            _isoDirectories++;
            // Example: LBA 20 with 2048-byte blocks starts at byte 40960, and a 6144-byte
            // directory is read as three blocks.
            long offset = lba * blockSize;
            long limit = Math.Min(length, MaxDirectoryBytes);

            for (long done = 0; done < limit; done += blockSize)
            {
                int request = (int)Math.Min(blockSize, limit - done);
                byte[] block = _reader.Read(offset + done, request);
                if (block.Length == 0)
                {
                    break;
                }

                int position = 0;
                while (position < block.Length)
                {
                    int recordLength = block[position];
                    // Records never span a block, so a zero length byte marks padding to the block
                    // end and a record running past the block ends this block; the outer loop then
                    // moves on to the next block.
                    if (recordLength == 0 || position + recordLength > block.Length)
                    {
                        break;
                    }

                    ParseIsoRecord(block, position, blockSize, depth, joliet);
                    position += recordLength;
                }
            }
        }

        /// <summary>
        /// Decodes one directory record: extent LBA at byte 2, data length at 10, flags at 25, name
        /// length at 32, and the name from 33.
        /// </summary>
        private void ParseIsoRecord(byte[] data, int offset, int blockSize, int depth, bool joliet)
        {
            // 34 bytes is the shortest record with a one-byte name; the counter rises for every
            // record reached, including ones skipped below.
            if (offset + 34 > data.Length || ++_entriesSeen > MaxEntries)
            {
                return;
            }

            long lba = U32Le(data, offset + 2);
            long size = U32Le(data, offset + 10);
            int flags = data[offset + 25];
            int nameLength = data[offset + 32];
            if (nameLength <= 0 || offset + 33 + nameLength > data.Length)
            {
                return;
            }

            // One-byte names 0 and 1 are the self and parent entries; following them would rescan
            // the current or parent directory.
            if (nameLength == 1 && (data[offset + 33] == 0 || data[offset + 33] == 1))
            {
                return;
            }

            string name = DecodeIsoName(data, offset + 33, nameLength, joliet);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Flag bit 0x02 marks a directory.
            if ((flags & 0x02) != 0)
            {
                if (size > 0 && depth < 16)
                {
                    ScanIsoDirectory(lba, size, blockSize, depth + 1, joliet);
                }

                return;
            }

            // Only names accepted by MediaTypes.IsVideo become candidates.
            if (!MediaTypes.IsVideo(name))
            {
                return;
            }

            _isoVideos++;
            List<IsoVideo.Extent> extents = new List<IsoVideo.Extent>();
            // The file is taken as one contiguous extent starting at lba times blockSize and
            // running size bytes.
            extents.Add(new IsoVideo.Extent(lba * blockSize, size));
            AddCandidate(extents, size, name);
        }

        /// <summary>
        /// Follows the UDF chain: the anchor at a fixed sector, the main volume descriptor
        /// sequence, the partition and logical volume descriptors, then the file set descriptor,
        /// whose root directory ICB starts the recursive walk.
        /// </summary>
        private void ScanUdf(long imageSize)
        {
            long anchor = FindAnchor(imageSize);
            if (anchor < 0)
            {
                AppendDebug("未找到 UDF Anchor\n");
                return;
            }

            AppendDebug("UDF Anchor: 扇区 " + anchor + "\n");

            // Tag identifier 2 marks the anchor; the main sequence extent gives its length at byte
            // 16 and its starting sector at 20.
            byte[] anchorData = _reader.Read(anchor * SectorSize, 512);
            if (anchorData.Length < 24 || U16Le(anchorData, 0) != 2)
            {
                AppendDebug("UDF Anchor 无效\n");
                return;
            }

            long vdsLength = U32Le(anchorData, 16);
            long vdsStart = U32Le(anchorData, 20);
            if (vdsLength <= 0 || vdsStart <= 0)
            {
                AppendDebug("UDF VDS 无效\n");
                return;
            }

            AppendDebug("UDF VDS: 扇区 " + vdsStart + "，长度 " + vdsLength + "\n");

            // Partition state is rebuilt for this scan, and _blockSize returns to 2048 unless a
            // logical volume descriptor gives another.
            _partitions.Clear();
            _partitionDescriptors.Clear();
            _blockSize = SectorSize;
            // Both stay -1 unless a logical volume descriptor (tag 6) is read; the file set
            // descriptor location comes from that descriptor's contents-use field, block at 252
            // and partition reference at 256.
            long logicalVolumePartitionReference = -1;
            int fileSetPartitionReference = -1;

            // The anchor gives the sequence length in bytes; the read is capped at 4 MiB.
            long vdsBytes = Math.Min(vdsLength, 4 * 1024 * 1024);
            for (long done = 0; done < vdsBytes; done += SectorSize)
            {
                byte[] descriptor = _reader.Read(vdsStart * SectorSize + done, SectorSize);
                if (descriptor.Length < 16)
                {
                    break;
                }

                int tagId = U16Le(descriptor, 0);
                // Tag 5 is a partition descriptor: partition number at 22, starting sector at 188,
                // length in sectors at 192; a later descriptor with the same number replaces an
                // earlier one.
                if (tagId == 5)
                {
                    if (descriptor.Length >= 196)
                    {
                        int number = U16Le(descriptor, 22);
                        _partitionDescriptors[number] = new PartitionDescriptor(U32Le(descriptor, 188), U32Le(descriptor, 192));
                    }
                }
                else if (tagId == 6)
                {
                    // Logical block size at byte 212; a value outside 1..65536 leaves the current
                    // size in place.
                    long blockSize = U32Le(descriptor, 212);
                    if (blockSize > 0 && blockSize <= 65536)
                    {
                        _blockSize = (int)blockSize;
                    }

                    logicalVolumePartitionReference = U32Le(descriptor, 252);
                    fileSetPartitionReference = U16Le(descriptor, 256);
                    ParsePartitionMaps(descriptor);
                }
                else if (tagId == 8)
                {
                    // Tag 8 ends the sequence.
                    break;
                }
            }

            AppendDebug("UDF 分区: " + _partitions.Count + "，块大小 " + _blockSize + "\n");
            // The file set partition reference indexes _partitions, so it must fall inside the map
            // list.
            if (_partitions.Count == 0 || logicalVolumePartitionReference < 0 || fileSetPartitionReference < 0 || fileSetPartitionReference >= _partitions.Count)
            {
                AppendDebug("UDF FSD 信息无效: 位置 " + logicalVolumePartitionReference + "，分区 " + fileSetPartitionReference + "\n");
                return;
            }

            // Order matters: physical maps need their start and length before metadata file
            // entries can be read through them, and the file set descriptor may itself sit in a
            // metadata partition.
            BindPhysicalPartitions();
            LoadMetadataPartitions();

            AppendDebug("UDF FSD: 分区 " + fileSetPartitionReference + "，块 " + logicalVolumePartitionReference + "\n");
            // The descriptor must carry tag 256 and reach byte 416 so that the root directory ICB
            // is included.
            byte[] fileSetDescriptor = ReadPartitionBytes(fileSetPartitionReference, logicalVolumePartitionReference, 512);
            if (fileSetDescriptor.Length < 416 || U16Le(fileSetDescriptor, 0) != 256)
            {
                AppendDebug("UDF FSD 读取失败: " + fileSetDescriptor.Length + " 字节，tag " + (fileSetDescriptor.Length >= 2 ? U16Le(fileSetDescriptor, 0).ToString() : "-1") + "\n");
                return;
            }

            // The root ICB is a long allocation descriptor at byte 400: block number at 404,
            // partition reference at 408.
            long rootBlock = U32Le(fileSetDescriptor, 404);
            int rootPartition = U16Le(fileSetDescriptor, 408);
            AppendDebug("UDF 根目录: 分区 " + rootPartition + "，块 " + rootBlock + "\n");
            ScanUdfDirectory(rootPartition, rootBlock, 0);
        }

        /// <summary>
        /// Walks the map table from byte 440, bounded by the table length at 264 (capped at 4096)
        /// and the map count at 268 (capped at 64). Every map, even an unsupported one, adds one
        /// entry, keeping list index equal to reference number. Example: a 6-byte type 1 map
        /// followed by a 64-byte type 2 map gives references 0 and 1, with the second map read at
        /// offset 446.
        /// </summary>
        private void ParsePartitionMaps(byte[] descriptor)
        {
            if (descriptor.Length < 440)
            {
                return;
            }

            int tableLength = (int)Math.Min(U32Le(descriptor, 264), 4096);
            int mapCount = (int)Math.Min(U32Le(descriptor, 268), 64);
            int offset = 440;
            int limit = Math.Min(descriptor.Length, 440 + tableLength);
            for (int index = 0; index < mapCount && offset + 2 <= limit; index++)
            {
                int type = descriptor[offset];
                int length = descriptor[offset + 1];
                // A length under 2 would stop the offset from advancing, and one past the table
                // would read outside it.
                if (length < 2 || offset + length > limit)
                {
                    break;
                }

                if (type == 1 && length >= 6)
                {
                    Partition partition = new Partition();
                    partition.Kind = Partition.TypePhysical;
                    partition.Number = U16Le(descriptor, offset + 4);
                    _partitions.Add(partition);
                }
                else if (type == 2 && length >= 64 && IsMetadataPartitionMap(descriptor, offset))
                {
                    Partition metadata = new Partition();
                    metadata.Kind = Partition.TypeMetadata;
                    // In a metadata map the partition number is at +38 and the block locations of
                    // the metadata file and its mirror are at +40 and +44.
                    metadata.Number = U16Le(descriptor, offset + 38);
                    metadata.MetadataFileLocation = U32Le(descriptor, offset + 40);
                    metadata.MetadataMirrorLocation = U32Le(descriptor, offset + 44);
                    _partitions.Add(metadata);
                }
                else
                {
                    Partition partition = new Partition();
                    partition.Kind = Partition.TypeUnsupported;
                    _partitions.Add(partition);
                }

                offset += length;
            }
        }

        /// <summary>
        /// Scans bytes 4 to 35 of the map for the ASCII text Metadata at any position.
        /// </summary>
        private static bool IsMetadataPartitionMap(byte[] descriptor, int offset)
        {
            int end = Math.Min(descriptor.Length, offset + 36);
            for (int index = offset + 4; index + 8 <= end; index++)
            {
                if (descriptor[index] == 0x4D && descriptor[index + 1] == 0x65 && descriptor[index + 2] == 0x74 && descriptor[index + 3] == 0x61
                    && descriptor[index + 4] == 0x64 && descriptor[index + 5] == 0x61 && descriptor[index + 6] == 0x74 && descriptor[index + 7] == 0x61)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies start and length from the partition descriptor whose number matches each physical
        /// map; when exactly one descriptor exists it serves any map without a match. A zero-length
        /// descriptor is ignored, leaving the map at zero length, which Translate then rejects.
        /// </summary>
        private void BindPhysicalPartitions()
        {
            PartitionDescriptor single = _partitionDescriptors.Count == 1 ? FirstValue(_partitionDescriptors) : null;
            foreach (Partition partition in _partitions)
            {
                if (partition.Kind != Partition.TypePhysical)
                {
                    continue;
                }

                PartitionDescriptor descriptor;
                if (!_partitionDescriptors.TryGetValue(partition.Number, out descriptor))
                {
                    descriptor = single;
                }

                if (descriptor != null && descriptor.LengthSectors > 0)
                {
                    partition.StartSector = descriptor.StartSector;
                    partition.LengthSectors = descriptor.LengthSectors;
                }
            }
        }

        /// <summary>
        /// Returns the first value in enumeration order, or null for an empty dictionary; called
        /// only when the count is one.
        /// </summary>
        private static PartitionDescriptor FirstValue(Dictionary<int, PartitionDescriptor> values)
        {
            foreach (PartitionDescriptor value in values.Values)
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// For each metadata map, reads the metadata file entry from the physical partition it
        /// points to, tries the mirror when the main entry is missing or has no allocations, and
        /// turns the allocations into byte runs. A map left without runs makes every Translate on
        /// it return null.
        /// </summary>
        private void LoadMetadataPartitions()
        {
            foreach (Partition partition in _partitions)
            {
                if (partition.Kind != Partition.TypeMetadata)
                {
                    continue;
                }

                int physicalReference = FindPhysicalPartition(partition.Number);
                if (physicalReference < 0)
                {
                    continue;
                }

                UdfEntry metadata = ReadUdfEntry(physicalReference, partition.MetadataFileLocation);
                if (metadata == null || metadata.Allocations.Count == 0)
                {
                    if (partition.MetadataMirrorLocation > 0)
                    {
                        metadata = ReadUdfEntry(physicalReference, partition.MetadataMirrorLocation);
                    }
                }

                if (metadata != null && metadata.Allocations.Count > 0)
                {
                    partition.MetadataRuns = BuildMetadataRuns(metadata);
                }
            }
        }

        /// <summary>
        /// Returns the physical map with the given number and a non-zero length, else the first
        /// physical map with a non-zero length, else -1.
        /// </summary>
        private int FindPhysicalPartition(int number)
        {
            for (int index = 0; index < _partitions.Count; index++)
            {
                Partition partition = _partitions[index];
                if (partition.Kind == Partition.TypePhysical && partition.LengthSectors > 0 && partition.Number == number)
                {
                    return index;
                }
            }

            for (int index = 0; index < _partitions.Count; index++)
            {
                Partition partition = _partitions[index];
                if (partition.Kind == Partition.TypePhysical && partition.LengthSectors > 0)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Lays the metadata file's allocations end to end in a logical byte space and records
        /// where each piece sits in the image; unrecorded allocations become hole runs. Example:
        /// with 2048-byte blocks and a physical partition starting at sector 257, a recorded
        /// 4096-byte allocation at block 10 gives a run from logical 0 to image offset 546816,
        /// length 4096.
        /// </summary>
        private List<ByteRun> BuildMetadataRuns(UdfEntry entry)
        {
            List<ByteRun> runs = new List<ByteRun>();
            long logicalOffset = 0;
            foreach (Allocation allocation in entry.Allocations)
            {
                if (!allocation.Recorded)
                {
                    runs.Add(new ByteRun(logicalOffset, 0, allocation.Length, true));
                    logicalOffset += allocation.Length;
                    continue;
                }

                long remaining = allocation.Length;
                long logical = allocation.Location * _blockSize;
                while (remaining > 0)
                {
                    // An allocation can cross a partition end, so it is translated in pieces; a
                    // null result drops the rest of it without advancing logicalOffset.
                    PhysicalRange range = Translate(allocation.Partition, logical, remaining);
                    if (range == null)
                    {
                        break;
                    }

                    runs.Add(new ByteRun(logicalOffset, range.Offset, range.Length, false));
                    logicalOffset += range.Length;
                    logical += range.Length;
                    remaining -= range.Length;
                }
            }

            return runs;
        }

        /// <summary>
        /// Reads length bytes from a block of the given partition, translating piece by piece. It
        /// stops at an unmapped address, an empty read or a short read, so the array can be shorter
        /// than asked, and callers check its length.
        /// </summary>
        private byte[] ReadPartitionBytes(int partitionRef, long block, int length)
        {
            if (partitionRef < 0 || partitionRef >= _partitions.Count || length <= 0)
            {
                return new byte[0];
            }

            using (MemoryStream stream = new MemoryStream(length))
            {
                long logical = block * _blockSize;
                long remaining = length;
                while (remaining > 0)
                {
                    PhysicalRange range = Translate(partitionRef, logical, remaining);
                    if (range == null)
                    {
                        break;
                    }

                    int request = (int)Math.Min(range.Length, remaining);
                    byte[] chunk = _reader.Read(range.Offset, request);
                    if (chunk.Length == 0)
                    {
                        break;
                    }

                    stream.Write(chunk, 0, chunk.Length);
                    logical += chunk.Length;
                    remaining -= chunk.Length;
                    if (chunk.Length < request)
                    {
                        break;
                    }
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Maps a byte offset inside a partition to an image offset plus the count of contiguous
        /// bytes there, never more than limit. Out-of-range references, unsupported maps and holes
        /// give null.
        /// </summary>
        private PhysicalRange Translate(int partitionRef, long logical, long limit)
        {
            if (partitionRef < 0 || partitionRef >= _partitions.Count)
            {
                return null;
            }

            Partition partition = _partitions[partitionRef];
            if (partition.Kind == Partition.TypePhysical)
            {
                // Bytes left before the partition end; example: 100 sectors of 2048 bytes and
                // logical 204000 leave 800 bytes.
                long maximum = partition.LengthSectors * _blockSize - logical;
                if (logical < 0 || maximum <= 0)
                {
                    return null;
                }

                return new PhysicalRange(partition.StartSector * _blockSize + logical, Math.Min(limit, maximum));
            }

            if (partition.Kind == Partition.TypeMetadata)
            {
                // Runs are searched in order, and the first whose span holds the offset answers.
                foreach (ByteRun run in partition.MetadataRuns)
                {
                    if (logical < run.LogicalOffset || logical >= run.LogicalOffset + run.Length)
                    {
                        continue;
                    }

                    if (run.Hole)
                    {
                        return null;
                    }

                    long inside = logical - run.LogicalOffset;
                    return new PhysicalRange(run.PhysicalOffset + inside, Math.Min(limit, run.Length - inside));
                }
            }

            return null;
        }

        /// <summary>
        /// Tries sectors 256 and 32, then 256 before the last and the last sector, taking the first
        /// whose tag identifier is 2; only the tag is checked. Example: a 1,000,000-byte image has
        /// 488 whole sectors, giving 256, 32, 231 and 487; under 257 sectors the third goes
        /// negative and is skipped.
        /// </summary>
        private long FindAnchor(long imageSize)
        {
            long lastSector = imageSize / SectorSize - 1;
            long[] candidates = new long[] { 256L, 32L, lastSector - 256L, lastSector };
            foreach (long candidate in candidates)
            {
                if (candidate < 0)
                {
                    continue;
                }

                byte[] data = _reader.Read(candidate * SectorSize, 16);
                if (data.Length >= 16 && U16Le(data, 0) == 2)
                {
                    return candidate;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads a directory's file entry, loads its data (embedded or from extents, up to
        /// MaxDirectoryBytes) and walks its file identifier descriptors, reading each child's file
        /// entry to decide between recursing and offering it as a video.
        /// </summary>
        private void ScanUdfDirectory(int partitionRef, long fileEntryBlock, int depth)
        {
            if (depth > 16 || _entriesSeen > MaxEntries)
            {
                return;
            }

            // Keyed by partition reference and ICB block, so a directory linked from two places or
            // through a cycle is walked once.
            string key = "udf:" + partitionRef + ":" + fileEntryBlock;
            if (!_visitedDirectories.Add(key))
            {
                return;
            }

            // Counted before the entry is read, so a block that turns out not to be a directory
            // still counts.
            _udfDirectories++;
            UdfEntry directory = ReadUdfEntry(partitionRef, fileEntryBlock);
            if (directory == null || !directory.IsDirectory)
            {
                return;
            }

            byte[] data = ReadUdfData(directory);
            int offset = 0;
            while (offset + 38 <= data.Length && _entriesSeen <= MaxEntries)
            {
                // Tag 257 marks a file identifier descriptor; anything else, including zero
                // padding, ends the walk.
                int tagId = U16Le(data, offset);
                if (tagId != 257)
                {
                    break;
                }

                // Characteristics at 18, name length at 19, child ICB block at 24 and partition
                // reference at 28, implementation-use length at 36; the name follows the
                // implementation-use area.
                int fileCharacteristics = data[offset + 18];
                int nameLength = data[offset + 19];
                int impUseLength = U16Le(data, offset + 36);
                // Records are padded to a multiple of four. Example: no implementation use and a
                // 13-byte name give 38 + 13 = 51, rounded to 52.
                int recordLength = 38 + impUseLength + nameLength;
                recordLength = (recordLength + 3) & ~3;
                if (recordLength <= 0 || offset + recordLength > data.Length)
                {
                    break;
                }

                // Entries with characteristic bit 0x04 set are skipped, as are nameless ones.
                if ((fileCharacteristics & 0x04) == 0 && nameLength > 0)
                {
                    long blockLocation = U32Le(data, offset + 24);
                    int childPartition = U16Le(data, offset + 28);
                    string name = DecodeUdfName(data, offset + 38 + impUseLength, nameLength);
                    if (!string.IsNullOrEmpty(name) && name != "." && name != "..")
                    {
                        _entriesSeen++;
                        UdfEntry child = ReadUdfEntry(childPartition, blockLocation);
                        if (child != null)
                        {
                            // Whether a child is a directory comes from its own file entry, not
                            // from the identifier's characteristics.
                            if (child.IsDirectory)
                            {
                                AppendDebug("UDF 目录: " + name + "\n");
                                if (string.Equals(name, "AACS", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(name, "CERTIFICATE", StringComparison.OrdinalIgnoreCase))
                                {
                                    _aacsSeen = true;
                                }

                                if (depth < 16)
                                {
                                    ScanUdfDirectory(childPartition, blockLocation, depth + 1);
                                }
                            }
                            else if (MediaTypes.IsVideo(name))
                            {
                                _udfVideos++;
                                AddCandidate(child.Extents, child.Size, name);
                            }
                        }
                    }
                }

                offset += recordLength;
            }
        }

        private UdfEntry ReadUdfEntry(int partitionRef, long fileEntryBlock)
        {
            return ReadUdfEntry(partitionRef, fileEntryBlock, 0);
        }

        /// <summary>
        /// Reads one block at the ICB and decodes a file entry (tag 261) or extended file entry
        /// (tag 266); an indirect entry (tag 259) is followed to the entry it points at, up to four
        /// hops. Anything else, or under 176 bytes, gives null.
        /// </summary>
        private UdfEntry ReadUdfEntry(int partitionRef, long fileEntryBlock, int depth)
        {
            byte[] data = ReadPartitionBytes(partitionRef, fileEntryBlock, _blockSize);
            if (data.Length < 176)
            {
                return null;
            }

            int tagId = U16Le(data, 0);
            if (tagId == 259 && depth < 4 && data.Length >= 46)
            {
                long extendedBlock = U32Le(data, 40);
                int extendedPartition = U16Le(data, 44);
                return ReadUdfEntry(extendedPartition, extendedBlock, depth + 1);
            }

            if (tagId != 261 && tagId != 266)
            {
                return null;
            }

            bool extended = tagId == 266;
            // File type is at byte 27 inside the ICB tag, with 4 meaning directory; the
            // information length, the file size, is the 64-bit value at 56.
            int fileType = data[27];
            long informationLength = U64Le(data, 56);
            // Extended entries keep these two lengths 40 bytes later; allocation descriptors begin
            // after the extended attributes.
            int allocationDescriptorLength = (int)U32Le(data, extended ? 212 : 172);
            int extendedAttributeLength = (int)U32Le(data, extended ? 208 : 168);
            int allocationOffset = (extended ? 216 : 176) + extendedAttributeLength;
            int allocationEnd = allocationOffset + allocationDescriptorLength;
            // When the allocation area runs past the first block, the entry is reread at full
            // length, up to MaxDirectoryBytes; otherwise the end is clamped to what was read.
            if (allocationEnd > data.Length && allocationEnd <= MaxDirectoryBytes)
            {
                data = ReadPartitionBytes(partitionRef, fileEntryBlock, allocationEnd);
                if (data.Length < allocationOffset)
                {
                    return null;
                }

                allocationEnd = Math.Min(data.Length, allocationEnd);
            }
            else
            {
                allocationEnd = Math.Min(data.Length, allocationEnd);
            }

            // The low three bits of the ICB flags at byte 34 give the descriptor form: 0 short, 1
            // long, 2 extended, 3 data stored inside the entry.
            int allocationType = U16Le(data, 34) & 0x07;
            UdfEntry entry = new UdfEntry(fileType == 4, informationLength);
            if (allocationType == 3)
            {
                if (allocationOffset < allocationEnd)
                {
                    // For embedded data the allocation area is the content itself, kept whole even
                    // when longer than the information length.
                    entry.EmbeddedData = new byte[allocationEnd - allocationOffset];
                    Array.Copy(data, allocationOffset, entry.EmbeddedData, 0, entry.EmbeddedData.Length);
                }

                return entry;
            }

            ParseAllocationDescriptors(data, allocationOffset, allocationEnd, allocationType, partitionRef, entry, 0, 0);
            return entry;
        }

        /// <summary>
        /// Walks short (8-byte), long (16) or extended (20) descriptors between start and end,
        /// adding each extent to Allocations and recorded ones also to Extents. It returns the
        /// running logical offset so a continuation block parsed through ReadNextDescriptors keeps
        /// numbering where this one stopped; recursion stops past depth 8.
        /// </summary>
        private long ParseAllocationDescriptors(byte[] data, int start, int end, int allocationType, int defaultPartition, UdfEntry entry, long logicalOffset, int depth)
        {
            if (depth > 8 || start < 0 || end > data.Length || start >= end)
            {
                return logicalOffset;
            }

            // Any type other than 0 or 1 is read as the 20-byte extended form.
            int descriptorLength = allocationType == 1 ? 16 : (allocationType == 0 ? 8 : 20);
            int offset = start;
            while (offset + descriptorLength <= end)
            {
                long length;
                long blockLocation;
                // Short descriptors carry no partition field and use the entry's own partition.
                int partition = defaultPartition;
                int allocationExtentType = 0;
                if (descriptorLength == 8)
                {
                    // The top two bits of a length word are the extent type, in every form.
                    length = U32Le(data, offset) & 0x3FFFFFFF;
                    allocationExtentType = (int)(U32Le(data, offset) >> 30);
                    blockLocation = U32Le(data, offset + 4);
                }
                else if (descriptorLength == 16)
                {
                    length = U32Le(data, offset) & 0x3FFFFFFF;
                    allocationExtentType = (int)(U32Le(data, offset) >> 30);
                    blockLocation = U32Le(data, offset + 4);
                    partition = U16Le(data, offset + 8);
                }
                else
                {
                    long rawLength = U32Le(data, offset);
                    length = rawLength & 0x3FFFFFFF;
                    allocationExtentType = (int)(rawLength >> 30);
                    // In the extended form the recorded and information lengths fill bytes 4-11,
                    // so location and partition reference sit at 12 and 16.
                    blockLocation = U32Le(data, offset + 12);
                    partition = U16Le(data, offset + 16);
                }

                offset += descriptorLength;
                // Zero-length descriptors are skipped rather than ending the list.
                if (length <= 0)
                {
                    continue;
                }

                // Type 3 points to the next block of descriptors; its length is that block's size,
                // not file data, so logicalOffset is not advanced here.
                if (allocationExtentType == 3)
                {
                    logicalOffset = ReadNextDescriptors(partition, blockLocation, length, allocationType, defaultPartition, entry, logicalOffset, depth + 1);
                    continue;
                }

                // Types 1 and 2 take logical space but add no image extent, so Extents holds only
                // recorded data back to back. Example: recorded 6144 then 2048 bytes give
                // allocations at logical 0 and 6144 and a return of 8192.
                bool recorded = allocationExtentType == 0;
                entry.Allocations.Add(new Allocation(recorded, partition, blockLocation, length, logicalOffset));
                if (recorded)
                {
                    AddPhysicalExtents(entry.Extents, partition, blockLocation, length);
                }

                logicalOffset += length;
            }

            return logicalOffset;
        }

        /// <summary>
        /// Loads a continuation extent of at most 16 MiB that must begin with tag 258; its
        /// descriptor area length at byte 20 is clamped to the bytes read and parsed from byte 24
        /// with the same form and default partition.
        /// </summary>
        private long ReadNextDescriptors(int partitionRef, long location, long length, int allocationType, int defaultPartition, UdfEntry entry, long logicalOffset, int depth)
        {
            if (depth > 8 || length <= 0 || length > 16 * 1024 * 1024)
            {
                return logicalOffset;
            }

            byte[] data = ReadPartitionBytes(partitionRef, location, (int)length);
            if (data.Length < 24 || U16Le(data, 0) != 258)
            {
                return logicalOffset;
            }

            int allocationLength = (int)Math.Min(U32Le(data, 20), data.Length - 24);
            return ParseAllocationDescriptors(data, 24, 24 + allocationLength, allocationType, defaultPartition, entry, logicalOffset, depth);
        }

        /// <summary>
        /// Splits one recorded extent into image byte ranges, one per contiguous piece from
        /// Translate; an unmapped part ends the split, so the ranges can cover less than length.
        /// </summary>
        private void AddPhysicalExtents(List<IsoVideo.Extent> extents, int partitionRef, long location, long length)
        {
            long logical = location * _blockSize;
            long remaining = length;
            while (remaining > 0)
            {
                PhysicalRange range = Translate(partitionRef, logical, remaining);
                if (range == null)
                {
                    break;
                }

                extents.Add(new IsoVideo.Extent(range.Offset, range.Length));
                logical += range.Length;
                remaining -= range.Length;
            }
        }

        /// <summary>
        /// Returns embedded content directly; otherwise reads extents in order up to the
        /// information length, or the extents' total when that length is zero, capped at
        /// MaxDirectoryBytes and stopping on an empty or short read.
        /// </summary>
        private byte[] ReadUdfData(UdfEntry entry)
        {
            if (entry.EmbeddedData != null)
            {
                return entry.EmbeddedData;
            }

            long size = entry.Size;
            if (size <= 0)
            {
                size = 0;
                foreach (IsoVideo.Extent extent in entry.Extents)
                {
                    size += extent.Length;
                }
            }

            size = Math.Min(size, MaxDirectoryBytes);
            if (size <= 0)
            {
                return new byte[0];
            }

            using (MemoryStream stream = new MemoryStream((int)size))
            {
                long remaining = size;
                foreach (IsoVideo.Extent extent in entry.Extents)
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    int request = (int)Math.Min(remaining, extent.Length);
                    byte[] data = _reader.Read(extent.Offset, request);
                    if (data.Length == 0)
                    {
                        break;
                    }

                    stream.Write(data, 0, data.Length);
                    remaining -= data.Length;
                    if (data.Length < request)
                    {
                        break;
                    }
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Trims extents to size so block padding past the end of file is dropped, then keeps the
        /// candidate if its covered byte count beats the current best; an equal count keeps the
        /// earlier one. Example: size 5000 over two 4096-byte extents gives 4096 and 904, total
        /// 5000. Extents shorter than size give a smaller total.
        /// </summary>
        private void AddCandidate(IList<IsoVideo.Extent> extents, long size, string name)
        {
            if (size <= 0 || extents == null || extents.Count == 0)
            {
                return;
            }

            List<IsoVideo.Extent> trimmed = new List<IsoVideo.Extent>();
            long remaining = size;
            foreach (IsoVideo.Extent extent in extents)
            {
                if (remaining <= 0)
                {
                    break;
                }

                long length = Math.Min(extent.Length, remaining);
                if (length <= 0)
                {
                    continue;
                }

                trimmed.Add(new IsoVideo.Extent(extent.Offset, length));
                remaining -= length;
            }

            long total = size - remaining;
            AppendDebug("候选视频: " + name + "，" + total + " 字节，起点 " + extents[0].Offset + "\n");
            if (total > _bestSize)
            {
                _bestSize = total;
                _bestName = name;
                _bestExtents.Clear();
                _bestExtents.AddRange(trimmed);
            }
        }

        /// <summary>
        /// Checks the standard identifier CD001 in bytes 1-5 of a volume descriptor.
        /// </summary>
        private static bool HasIsoMagic(byte[] data)
        {
            return data.Length >= 6
                && data[1] == 0x43
                && data[2] == 0x44
                && data[3] == 0x30
                && data[4] == 0x30
                && data[5] == 0x31;
        }

        /// <summary>
        /// Joliet names are UCS-2 big-endian, others are read as UTF-8; the ;version suffix, nulls,
        /// outer spaces and trailing dots are removed. Example: README.;1 becomes README and
        /// VIDEO.MP4;1 becomes VIDEO.MP4.
        /// </summary>
        private static string DecodeIsoName(byte[] data, int offset, int length, bool joliet)
        {
            string name = (joliet ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(data, offset, length);
            int semicolon = name.IndexOf(';');
            if (semicolon >= 0)
            {
                name = name.Substring(0, semicolon);
            }

            name = name.Replace("\0", string.Empty).Trim();
            while (name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 1);
            }

            return name;
        }

        /// <summary>
        /// The first byte is the compression ID: 8 means one byte per character, 16 two bytes
        /// big-endian. For any other value a zero byte anywhere selects big-endian UTF-16,
        /// otherwise UTF-8, and the whole field, first byte included, is decoded.
        /// </summary>
        private static string DecodeUdfName(byte[] data, int offset, int length)
        {
            if (length <= 0 || offset < 0 || offset + length > data.Length)
            {
                return string.Empty;
            }

            int compressionId = data[offset];
            if (compressionId == 8 && length > 1)
            {
                char[] chars = new char[length - 1];
                for (int index = 1; index < length; index++)
                {
                    chars[index - 1] = (char)data[offset + index];
                }

                return StripUdfVersion(new string(chars));
            }

            if (compressionId == 16 && length > 2)
            {
                // An odd trailing byte is dropped: a 6-byte field with ID 16 yields (6 - 1) / 2 =
                // 2 characters.
                char[] chars = new char[(length - 1) / 2];
                int target = 0;
                for (int index = 1; index + 1 < length; index += 2)
                {
                    chars[target++] = (char)((data[offset + index] << 8) | data[offset + index + 1]);
                }

                return StripUdfVersion(new string(chars));
            }

            bool containsNull = false;
            for (int index = offset; index < offset + length; index++)
            {
                if (data[index] == 0)
                {
                    containsNull = true;
                    break;
                }
            }

            string name = (containsNull ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(data, offset, length)
                .Replace("\0", string.Empty)
                .Trim();
            return StripUdfVersion(name);
        }

        private static string StripUdfVersion(string value)
        {
            // Cuts at the first semicolon, so a name containing one elsewhere is shortened too.
            int semicolon = value.IndexOf(';');
            if (semicolon >= 0)
            {
                value = value.Substring(0, semicolon);
            }

            return value.Trim();
        }

        /// <summary>
        /// These readers do no bounds checks; an offset past the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static int U16Le(byte[] data, int offset)
        {
            return data[offset] | (data[offset + 1] << 8);
        }

        private static long U32Le(byte[] data, int offset)
        {
            // Returns 0 to 4294967295 as a long, so the result is never negative.
            return data[offset] | ((long)data[offset + 1] << 8) | ((long)data[offset + 2] << 16) | ((long)data[offset + 3] << 24);
        }

        private static long U64Le(byte[] data, int offset)
        {
            // Built from byte 7 down to byte 0; a value with the top bit set comes out negative.
            long value = 0;
            for (int index = 7; index >= 0; index--)
            {
                value = (value << 8) | data[offset + index];
            }

            return value;
        }

        /// <summary>
        /// One partition map entry. Number is the partition number from the map, while its position
        /// in _partitions is the reference used elsewhere; StartSector and LengthSectors come from
        /// BindPhysicalPartitions, and metadata locations are block numbers inside the physical
        /// partition.
        /// </summary>
        private sealed class Partition
        {
            public const int TypePhysical = 1;
            public const int TypeMetadata = 2;
            public const int TypeUnsupported = 3;

            public int Kind;
            public int Number;
            public long StartSector;
            public long LengthSectors;
            public long MetadataFileLocation;
            public long MetadataMirrorLocation;
            public List<ByteRun> MetadataRuns = new List<ByteRun>();
        }

        private sealed class PartitionDescriptor
        {
            public PartitionDescriptor(long startSector, long lengthSectors)
            {
                StartSector = startSector;
                LengthSectors = lengthSectors;
            }

            public long StartSector { get; private set; }
            public long LengthSectors { get; private set; }
        }

        /// <summary>
        /// One piece of the metadata file: LogicalOffset and Length in the metadata partition's
        /// byte space, PhysicalOffset in the image; hole runs have no backing bytes.
        /// </summary>
        private sealed class ByteRun
        {
            public ByteRun(long logicalOffset, long physicalOffset, long length, bool hole)
            {
                LogicalOffset = logicalOffset;
                PhysicalOffset = physicalOffset;
                Length = length;
                Hole = hole;
            }

            public long LogicalOffset { get; private set; }
            public long PhysicalOffset { get; private set; }
            public long Length { get; private set; }
            public bool Hole { get; private set; }
        }

        /// <summary>
        /// One allocation descriptor as read: Location is a block number in Partition, Length is in
        /// bytes, LogicalOffset is its position within the file.
        /// </summary>
        private sealed class Allocation
        {
            public Allocation(bool recorded, int partition, long location, long length, long logicalOffset)
            {
                Recorded = recorded;
                Partition = partition;
                Location = location;
                Length = length;
                LogicalOffset = logicalOffset;
            }

            public bool Recorded { get; private set; }
            public int Partition { get; private set; }
            public long Location { get; private set; }
            public long Length { get; private set; }
            public long LogicalOffset { get; private set; }
        }

        /// <summary>
        /// An image offset plus the count of contiguous bytes from it, as returned by Translate.
        /// </summary>
        private sealed class PhysicalRange
        {
            public PhysicalRange(long offset, long length)
            {
                Offset = offset;
                Length = length;
            }

            public long Offset { get; private set; }
            public long Length { get; private set; }
        }

        /// <summary>
        /// A decoded file entry: Size is the information length, Extents are the image ranges of
        /// recorded data, and EmbeddedData is set only for allocation type 3.
        /// </summary>
        private sealed class UdfEntry
        {
            public UdfEntry(bool isDirectory, long size)
            {
                IsDirectory = isDirectory;
                Size = size;
                Extents = new List<IsoVideo.Extent>();
                Allocations = new List<Allocation>();
            }

            public bool IsDirectory { get; private set; }
            public long Size { get; private set; }
            public List<IsoVideo.Extent> Extents { get; private set; }
            public List<Allocation> Allocations { get; private set; }
            public byte[] EmbeddedData { get; set; }
        }
    }
}
