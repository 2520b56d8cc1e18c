using System;
using System.Data;
using System.Runtime.InteropServices;
using PrinoVex.Recovery.NTFSPartition.Core;

namespace PrinoVex.Recovery.NTFSPartition
{
    public partial class NTFSPartitionManager
    {
        /// <summary>
        /// Reads one extended boot record of an extended partition, adds a row for its logical
        /// NTFS or FAT32 partition and goes on to the next record of the chain; returns the
        /// partition number after the last row added.
        /// </summary>
        /// <param name="l_ulEbrOffset">This record's byte offset one sector back, the form in which NTFS rows store a start.</param>
        /// <param name="l_ulExtendedOffset">The extended partition's start in the same form.</param>
        /// <param name="l_iEbrLink">This record's sector offset inside the extended partition, 0 for the first.</param>
        /// <param name="l_ulExtendedStart">The extended partition's byte offset.</param>
        public int addebr(DataTable partitionTable, IntPtr Drive, string DriveName, ulong l_ulEbrOffset, ulong l_ulExtendedOffset, int PartitionNumber, int l_iEbrLink, string volumenumber, ulong l_ulExtendedStart, int DiskNumber, string Model)
        {
            int BytesRead = 0;
            byte[] ebr = new byte[512];
            MBR_STRUCTURE_PARTITION_TBL l_PartitionTable;
            ulong l_ulEbrStart = l_ulExtendedStart + (ulong)l_iEbrLink * 512;
            unsafe
            {
                fixed (byte* NewEbr = ebr)
                {
                    NTFSPartitionManager.SetFilePointerEx(Drive, (long)l_ulEbrStart, IntPtr.Zero, 0u);
                    NTFSPartitionManager.ReadFile(Drive, NewEbr, 512, &BytesRead, 0);
                    l_PartitionTable = (MBR_STRUCTURE_PARTITION_TBL)Marshal.PtrToStructure(new IntPtr(NewEbr + 446), typeof(MBR_STRUCTURE_PARTITION_TBL));
                }
            }

            // The first entry is the logical partition, its start relative to this record; type 7
            // is listed only for an NTFS volume.
            PARTITIONENTRY part = l_PartitionTable.partition[0];
            ulong SectorOffset = l_ulEbrStart + Convert.ToUInt64(part.dwd_PartitionOffest) * 512;
            ulong TotalSector = Convert.ToUInt64(part.dwd_PartitionSize) * 512;
            if ((part.by_PartitionType == 7 && IsNtfsVolume(Drive, SectorOffset)) || part.by_PartitionType == 0x0B || part.by_PartitionType == 0x0C)
            {
                // Matched in MountedDevices as the primary entries are: disk signature, 0x00, then
                // the doubled sector offset.
                string namefoundviaregistry = "USB Drive";
                string sectorOffset = BitConverter.ToString(BitConverter.GetBytes((uint)(SectorOffset / 512) * 2u));
                foreach (string str in driveletter.Keys)
                {
                    if (str.StartsWith("\\Dos") && BitConverter.ToString((byte[])driveletter[str]).StartsWith(volumenumber + "-00-" + sectorOffset))
                    {
                        namefoundviaregistry = str.Substring(str.LastIndexOf('\\') + 1);
                        namefoundviaregistry = namefoundviaregistry.Remove(namefoundviaregistry.LastIndexOf(':'));
                        driveletter.Remove(str);
                        break;
                    }
                }
                string disk = (String.Compare(namefoundviaregistry, "USB Drive") == 0 ? "Disk " : "Hard-Drive Disk ") + DiskNumber;
                if (part.by_PartitionType == 7)
                    partitionTable.Rows.Add(new object[] { disk, namefoundviaregistry, "NTFS Partition", TotalSector / 1073741824, (l_ulEbrOffset + Convert.ToUInt64(part.dwd_PartitionOffest) * 512).ToString(), TotalSector, Model });
                else
                    partitionTable.Rows.Add(new object[] { disk, namefoundviaregistry, "FAT32 Partition", TotalSector / 1073741824, (SectorOffset).ToString(), TotalSector, Model });
                PartitionNumber++;
            }

            // The second entry links to the next record, relative to the extended partition; zero
            // ends the chain.
            uint l_uiNextLink = l_PartitionTable.partition[1].dwd_PartitionOffest;
            if (l_uiNextLink == 0)
                return PartitionNumber;
            return addebr(partitionTable, Drive, DriveName, l_ulExtendedOffset + (ulong)l_uiNextLink * 512, l_ulExtendedOffset, PartitionNumber, (int)l_uiNextLink, volumenumber, l_ulExtendedStart, DiskNumber, Model);
        }
    }
}
