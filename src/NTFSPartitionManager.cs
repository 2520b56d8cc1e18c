/*
 * Lists the partitions of USB-attached disks into a caller's DataTable. PopulatePartitions first
 * asks WMI for each USB disk's number, model and lettered volumes, and has readRegistry load the
 * MountedDevices values. It then opens each disk raw and reads sector 0. If that sector is a boot
 * sector, the whole disk is one NTFS or FAT32 volume. Otherwise the four MBR entries are walked:
 * type 7 is confirmed through IsNtfsVolume and type 0x0F goes to addebr. Matched registry entries
 * are removed from driveletter, and each disk's row count is kept in MapDriveNametoNoPartiton.
 */
#region "Using Namespaces"

using System;
using System.Runtime.InteropServices;
using System.Management;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text;
using System.CodeDom.Compiler;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Collections;
using PrinoVex.Recovery.NTFSPartition.Core;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using PrinoVex.Recovery.NTFSPartition.Properties;

#endregion "Using Namespaces"

namespace PrinoVex.Recovery.NTFSPartition
{
    public partial class NTFSPartitionManager : DllImportClass
    {
        /// <summary>
        /// Sequential byte-for-byte view of the first 84 bytes of an NTFS boot sector. Every member
        /// is a byte or byte array, so no padding is inserted and multi-byte values stay as raw
        /// little-endian bytes. Offsets follow from the sizes: BytesPerSector at 11,
        /// SectorPerCluster 13, HiddenSectors 28, TotalSector 40, MftStartCluster 48, MftMirCluster
        /// 56, VolumeSerialNumber 72, CRC 80.
        /// </summary>
        public struct NTFSBOOTSECTOR
        {
            /// <summary>
            /// Eleven bytes covering the jump instruction and the eight-character OEM id, the same
            /// bytes 0 to 10 that the signature tests in PopulatePartitions check.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public byte[] TypeOfPartition;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] BytesPerSector;
            [MarshalAs(UnmanagedType.U1, SizeConst = 1)]
            public byte SectorPerCluster;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] ReservedSector;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
            public byte[] Reserved;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U1)]
            public byte[] NotUsed;
            [MarshalAs(UnmanagedType.U1, SizeConst = 1)]
            public byte MediaDescriptor;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U1)]
            public byte[] SecondReserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U1)]
            public byte[] SectorsPerTrack;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U1)]
            public byte[] NumberOfHead;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] HiddenSectors;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] NoUse1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] NoUse2;
            /// <summary>
            /// Volume length in sectors, not bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] TotalSector;

            /// <summary>
            /// Cluster numbers of the MFT and its mirror, not byte offsets; a byte position also
            /// needs BytesPerSector and SectorPerCluster.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] MftStartCluster;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] MftMirCluster;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] ClusterPerFR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] ClusterPerIndex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] VolumeSerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] CRC;
        }
        /// <summary>
        /// Loop index for PopulatePartitions' walk over the WMI disk list, reset to 0 at the start
        /// of each walk.
        /// </summary>
        int count = 0;
        /// <summary>
        /// Inside PopulatePartitions this field is hidden by the parameter of the same name.
        /// </summary>
        public DataTable partitionTable;
        /// <summary>
        /// Filled by PopulatePartitions with the lower-case \\.\physicaldriveN path mapped to that
        /// disk's row count as a string. Hashtable.Add throws if the same path is added again, for
        /// example by a second PopulatePartitions call on the same instance.
        /// </summary>
        public Hashtable MapDriveNametoNoPartiton = new Hashtable();
        /// <summary>
        /// MountedDevices value name mapped to its raw value, filled by readRegistry.
        /// PopulatePartitions removes each entry it matches to a partition, so one letter is given
        /// out once per scan.
        /// </summary>
        public Hashtable driveletter = new Hashtable();
        /// <summary>
        /// Shared by all instances; readRegistry and PopulatePartitions log caught errors here,
        /// prefixed with the method name.
        /// </summary>
        public static log4net.ILog m_objLogFile = log4net.LogManager.GetLogger(" class");


        /// <summary>
        /// Method to read the mounted Drive iformation from the registery
        /// </summary>
        public void readRegistry()
        {
            // OpenSubKey with one argument opens read-only and returns null when the key is
            // absent, which the check below turns into an early return with driveletter unchanged.
            RegistryKey TheRegistry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices");

            if (TheRegistry == null)
                return;

            try
            {
                string[] valuesOfTheRegistry = TheRegistry.GetValueNames();
                foreach (string name in valuesOfTheRegistry)
                {
                    // Hashtable.Add throws on a name already present, so on a repeated call the
                    // loop stops at the first name still held and the catch only logs it. Binary
                    // values come back from GetValue as byte[], which PopulatePartitions casts to.
                    driveletter.Add(name, TheRegistry.GetValue(name));
                }
            }
            catch (Exception ex)
            {
                m_objLogFile.Error("NTFSPartitionManager -> readRegistry() : " + ex.Message);
            }
            // Placed after the catch so the key is released whether or not reading the values
            // failed.
            TheRegistry.Close();
        }
        /// <summary>
        /// Tells an NTFS volume from the others that share partition type 7, such as exFAT, by the
        /// "NTFS    " OEM id of the boot sector at the given byte offset.
        /// </summary>
        unsafe bool IsNtfsVolume(IntPtr Drive, ulong l_ulOffset)
        {
            int BytesRead = 0;
            byte[] bootsector = new byte[512];
            fixed (byte* NewBootst = bootsector)
            {
                // Move method 0 is FILE_BEGIN, so l_ulOffset is an absolute byte offset from the
                // disk start. The fixed block pins the array so ReadFile can write straight into
                // it.
                NTFSPartitionManager.SetFilePointerEx(Drive, (long)l_ulOffset, IntPtr.Zero, 0u);
                NTFSPartitionManager.ReadFile(Drive, NewBootst, 512, &BytesRead, 0);
            }
            // Bytes 3 to 10 hold the OEM id. A read that fills nothing leaves the buffer zeroed,
            // which compares unequal and gives false.
            return Encoding.ASCII.GetString(bootsector, 3, 8) == "NTFS    ";
        }
        /// <summary>
        /// This function is used to determine the Partition Table of the drive;
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2004:RemoveCallsToGCKeepAlive")]
        public DataTable PopulatePartitions(DataTable partitionTable)
        {
            string UsbDriveNumber = "";
            int DiskNumber = 0;
            int HardDrivePartitionNumber = 0;
            var imagelist = new ImageList();
            // Indexed by disk number. A slot is set only when that disk's handle opens, and that
            // later decides whether MapDriveNametoNoPartiton gets an entry for the disk.
            string[] PhysicalDriveNumber = new string[50];
            ArrayList NoUsbDrive = new ArrayList();

            // Model and NoUsbDrive gain one item each per WMI disk, so index i of both describes
            // the same disk; the loop below walks them in step.
            ArrayList Model = new ArrayList();
            Hashtable letter_map = new Hashtable();
            Hashtable DeviceIDMapToModel = new Hashtable();
            // Loads driveletter before any disk is read, because the MBR branch matches partitions
            // against it.
            readRegistry();

            try
            {
                // Only disks whose WMI InterfaceType is USB are gathered, so other disks never
                // reach the loop below.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_DiskDrive where InterfaceType='USB'");
                foreach (ManagementObject drive in searcher.Get())
                {
                    Model.Add(drive["Model"].ToString());
                    DeviceIDMapToModel[drive["DeviceID"]] = drive["Model"].ToString();

                    // Takes the text after the last 'E' of the device id as the disk number:
                    // \\.\PHYSICALDRIVE3 gives "3", which Convert.ToInt32 parses below.
                    UsbDriveNumber = drive["DeviceID"].ToString().Substring(drive["DeviceID"].ToString().LastIndexOf('E') + 1);
                    NoUsbDrive.Add(UsbDriveNumber);

                    // Walks from disk to partitions to logical disks through the WMI association
                    // classes to find the drive letters on this disk.
                    foreach (ManagementObject partition in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='"
                                             + drive["DeviceID"]
                                             + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
                    {

                        foreach (ManagementObject logical in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='"
                                                 + partition["DeviceID"]
                                                 + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                        {
                            // Keyed by model, so of two sticks of the same model, or a stick with
                            // two lettered volumes, the last letter found is kept.
                            letter_map[drive["Model"].ToString()] = logical["Name"].ToString();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // An error here ends the WMI walk, but disks already gathered are still read
                // below.
                m_objLogFile.Error("NTFSPartitionManager -> PopulatePartitions() ->  " + ex.Message);
            }
            count = 0;
            while (count < Model.Count)
            {
                IntPtr Drive;
                long TotalSectors = 0;
                string m_Model;
                DiskNumber = Convert.ToInt32(NoUsbDrive[count]);
                // Rebuilds the key in the upper-case form WMI returned as DeviceID, so the model
                // is found again from the number.
                m_Model = DeviceIDMapToModel[@"\\.\PHYSICALDRIVE" + DiskNumber].ToString();
                // A disk with no lettered volume has no entry in letter_map; ":" gives it an empty
                // letter once the colon is removed below.
                if (letter_map[m_Model] == null)
                    letter_map[m_Model] = ":";

                // 0xC0000000 requests read and write access, share mode 1 lets others only read,
                // and 3 is OPEN_EXISTING. A result of -1 is INVALID_HANDLE_VALUE; then nothing is
                // read and no row is added.
                Drive = NTFSPartitionManager.CreateFile(@"\\.\PhysicalDrive" + DiskNumber, 0xC0000000u, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                if (Drive.ToInt32() != -1)
                {
                    int BytesRead = 0;
                    byte[] bootstrap = new byte[512];
                    PhysicalDriveNumber[DiskNumber] = @"\\.\PhysicalDrive" + DiskNumber;
                    // Row counter for this disk starts at 1 and rises once per row, so the value
                    // stored at the end minus one is the number of rows.
                    HardDrivePartitionNumber = 1;
                    unsafe
                    {

                        fixed (byte* NewBootst = bootstrap)
                        {
                            MBR_STRUTURE_VOLUME_NO l_VolumeNo = new MBR_STRUTURE_VOLUME_NO();
                            MBR_STRUCTURE_PARTITION_TBL l_PartitionTable = new MBR_STRUCTURE_PARTITION_TBL();
                            MBR_STRUCTURE_EXE_CODE l_BootCode = new MBR_STRUCTURE_EXE_CODE();

                            ulong SectorOffset = 0;
                            ulong TotalSector = 0;
                            string label = "";

                            // A freshly opened handle sits at offset 0, so this reads sector 0.
                            // That sector is either a volume boot sector on a disk with no
                            // partition table, or the MBR.
                            NTFSPartitionManager.ReadFile(Drive, NewBootst, 512, &BytesRead, 0);
                            // adsress points at the pinned bootstrap array itself, so every
                            // Marshal.Copy below writes over the start of that same buffer. Each
                            // structure is read right after its copy, before the next copy
                            // overwrites it, and all signature tests run on the unchanged sector.
                            IntPtr adsress = new IntPtr(NewBootst);
                            // Jump bytes EB 52 90, OEM id "NTFS    " and the 55 AA end marker
                            // identify an NTFS boot sector in sector 0, so the whole disk is one
                            // volume with no MBR.
                            if (((bootstrap[0] == 0xEB && bootstrap[1] == 0x52 && bootstrap[2] == 0x90 && bootstrap[3] == 'N' && bootstrap[4] == 'T' && bootstrap[5] == 'F' && bootstrap[6] == 'S' && bootstrap[7] == ' ' && bootstrap[8] == ' ' && bootstrap[9] == ' ' && bootstrap[10] == ' ')) && (bootstrap[510] == 0x55 && bootstrap[511] == 0xAA))
                            {
                                #region TestingBootSector

                                BOOTSECTOR l_BootSector = new BOOTSECTOR();

                                Marshal.Copy(bootstrap, 0, adsress, 79);
                                l_BootSector = (BOOTSECTOR)Marshal.PtrToStructure(adsress, typeof(BOOTSECTOR));
                                TotalSectors = l_BootSector.lng_TotalSectors;
                                // Sector count times 512 gives bytes. The GB column is bytes /
                                // 2^30 by integer division: 31,266,750 sectors gives
                                // 16,008,576,000 bytes, which gives 14.
                                TotalSectors = TotalSectors * 512;

                                // A superfloppy has no partition table, so its letter comes from
                                // the WMI model map, empty for a model with no letter.
                                label = letter_map[m_Model].ToString();
                                // Remove cuts from the colon to the end: "E:" becomes "E", and the
                                // ":" default becomes an empty string.
                                label = label.Remove(label.LastIndexOf(':'));
                                // Offset is 0 because the volume starts at the first sector; the
                                // size column here holds the byte count plus 511.
                                partitionTable.Rows.Add(new object[] { "Disk " + DiskNumber, label, "NTFS Partition", TotalSectors / 1073741824, 0, TotalSectors + 511, m_Model });
                                HardDrivePartitionNumber++;
                                #endregion
                            }

                            #region Testing FAT Boot Sector
                            else if (((bootstrap[0] == 0xEB && bootstrap[1] == 0x58 && (bootstrap[2] == 0x90 && bootstrap[3] == 'M' && bootstrap[4] == 'S' && bootstrap[5] == 'D' && bootstrap[6] == 'O' && bootstrap[7] == 'S' && bootstrap[8] == '5' && bootstrap[9] == '.' && bootstrap[10] == '0'))) && (bootstrap[510] == 0x55 && bootstrap[511] == 0xAA))
                            //In case of formatted from windows bootsector is not same as bootsector available in document FAT_File_Structure_SP
                            {
                                // EB 58 90 with OEM id MSDOS5.0 marks a FAT32 boot sector in
                                // sector 0. FATBootSector is read from the first 90 bytes, its
                                // TotalSectors times 512 gives the size, and the offset is stored
                                // as the string "0".
                                FATBootSector l_FATBootSector = new FATBootSector();

                                Marshal.Copy(bootstrap, 0, adsress, 90);
                                l_FATBootSector = (FATBootSector)Marshal.PtrToStructure(adsress, typeof(FATBootSector));
                                TotalSector = l_FATBootSector.TotalSectors;
                                TotalSector = TotalSector * 512;

                                label = letter_map[m_Model].ToString();
                                label = label.Remove(label.LastIndexOf(':'));
                                partitionTable.Rows.Add(new object[] { "Disk " + DiskNumber, label, "FAT32 Partition", TotalSector / 1073741824, (0).ToString(), TotalSector, m_Model });
                                HardDrivePartitionNumber++;

                            }
                            else if (((bootstrap[0] == 0xEB && bootstrap[1] == 0x58 && bootstrap[2] == 0x90 && bootstrap[3] == 'M' && bootstrap[4] == 'a' && bootstrap[5] == 'e' && bootstrap[6] == 'm' && bootstrap[7] == 'o' && bootstrap[8] == 0x00 && bootstrap[9] == 0x00 && bootstrap[10] == 0x00))
                                && (bootstrap[510] == 0x55 && bootstrap[511] == 0xAA))
                            {
                                // Handles a FAT32 boot sector whose OEM id is five letters
                                // followed by three zero bytes the same way, producing a row of
                                // the same form.
                                FATBootSector l_FATBootSector = new FATBootSector();

                                Marshal.Copy(bootstrap, 0, adsress, 90);
                                l_FATBootSector = (FATBootSector)Marshal.PtrToStructure(adsress, typeof(FATBootSector));
                                TotalSector = l_FATBootSector.TotalSectors;
                                TotalSector = TotalSector * 512;

                                label = letter_map[m_Model].ToString();
                                label = label.Remove(label.LastIndexOf(':'));
                                partitionTable.Rows.Add(new object[] { "Disk " + DiskNumber, label, "FAT32 Partition", TotalSector / 1073741824, (0).ToString(), TotalSector, m_Model });
                                HardDrivePartitionNumber++;

                            }

                            #endregion
                            else
                            {
                                // In the MBR, the 4-byte disk signature sits at offset 440 and the
                                // four 16-byte partition entries at 446 to 509.
                                Marshal.Copy(bootstrap, 440, adsress, 4);
                                l_VolumeNo = (MBR_STRUTURE_VOLUME_NO)Marshal.PtrToStructure(adsress, typeof(MBR_STRUTURE_VOLUME_NO));

                                Marshal.Copy(bootstrap, 446, adsress, 64);
                                l_PartitionTable = (MBR_STRUCTURE_PARTITION_TBL)Marshal.PtrToStructure(adsress, typeof(MBR_STRUCTURE_PARTITION_TBL));



                                #region Autorun virus size undetermined so used = 439
                                Marshal.Copy(bootstrap, 0, adsress, 439);
                                l_BootCode = (MBR_STRUCTURE_EXE_CODE)Marshal.PtrToStructure(adsress, typeof(MBR_STRUCTURE_EXE_CODE));
                                #endregion

                                // Holds the letter chosen for the current entry; "USB Drive" marks
                                // that no registry value matched.
                                string namefoundviaregistry = "";
                                foreach (PARTITIONENTRY part in l_PartitionTable.partition)
                                {
                                    // Hex text of the disk signature, for example "1A-2B-3C-4D",
                                    // passed on to addebr.
                                    string volumenumber = BitConverter.ToString(l_VolumeNo.dwd_VolumeNo);

                                    // Entry fields count sectors, and multiplying by 512 gives
                                    // bytes: start sector 2048 becomes 1,048,576.
                                    SectorOffset = Convert.ToUInt64(part.dwd_PartitionOffest) * 512;
                                    TotalSector = Convert.ToUInt64(part.dwd_PartitionSize) * 512;

                                    // Type 0 marks an empty entry, which is skipped.
                                    if (part.by_PartitionType != 0X0)
                                    {
                                        // Reset for every entry, so after the loop it holds either
                                        // the matched letter or "USB Drive".
                                        namefoundviaregistry = "USB Drive";
                                        // The search runs for every non-empty entry before its
                                        // type is tested. An entry that then adds no row, such as
                                        // type 7 failing the NTFS check, still consumes its
                                        // matched registry entry.
                                        foreach (string str in driveletter.Keys)
                                        {
                                            // Only \DosDevices\X: style names carry a drive
                                            // letter; other MountedDevices names are passed over.
                                            if (str.StartsWith("\\Dos"))
                                            {
                                                byte[] regletter = (byte[])driveletter[str];

                                                string letterbytes = BitConverter.ToString(regletter);
                                                // First test: the value's hex text must begin with
                                                // this disk's signature.
                                                if (letterbytes.StartsWith(BitConverter.ToString(l_VolumeNo.dwd_VolumeNo)))
                                                {
                                                    // The match expects the signature to be followed by
                                                    // the partition's byte offset in little-endian
                                                    // order. Start sector times 512 always has a zero
                                                    // low byte, which is the "-00-" below, and its
                                                    // remaining bytes are those of sector times 2. For
                                                    // example, sector 2048 gives offset 0x100000, stored
                                                    // as 00-00-10-00, and 2048 times 2 is 0x1000, whose
                                                    // bytes begin 00-10.
                                                    byte[] bytes = BitConverter.GetBytes(part.dwd_PartitionOffest * 2u);
                                                    string sectorOffset = BitConverter.ToString(bytes);
                                                    //3 Stands for Volume rather then  extra Hexadecimal
                                                    if (letterbytes.StartsWith(BitConverter.ToString(l_VolumeNo.dwd_VolumeNo) + "-00-" + sectorOffset))
                                                    {
                                                        // "\DosDevices\F:" becomes "F:" here and then "F" on
                                                        // the next line.
                                                        namefoundviaregistry = str.Substring(str.LastIndexOf('\\') + 1);
                                                        namefoundviaregistry = namefoundviaregistry.Remove(namefoundviaregistry.LastIndexOf(':'));
                                                        // Removing the matched entry keeps its letter from
                                                        // going to a second partition. The break follows at
                                                        // once because a Hashtable's Keys enumeration throws
                                                        // if it continues after the table changes.
                                                        driveletter.Remove(str);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        // Type 7 is NTFS where its boot sector says so (exFAT
                                        // shares the type). Its stored offset is one sector before
                                        // the partition start, while the FAT32 rows below store
                                        // the start itself.
                                        if (part.by_PartitionType == 7 && IsNtfsVolume(Drive, SectorOffset))
                                        {
                                            // With no registry match, the letter comes from the
                                            // WMI map for the model and the row is labelled "Disk
                                            // n"; with a match it is labelled "Hard-Drive Disk n".
                                            // Example: start sector 2048 is stored as offset
                                            // 1,048,064.
                                            if (String.Compare(namefoundviaregistry, "USB Drive") == 0)
                                            {
                                                namefoundviaregistry = letter_map[m_Model].ToString();
                                                namefoundviaregistry = namefoundviaregistry.Remove(namefoundviaregistry.LastIndexOf(':'));
                                                partitionTable.Rows.Add(new object[] { "Disk " + DiskNumber, namefoundviaregistry, "NTFS Partition", TotalSector / 1073741824, (SectorOffset - 0x200).ToString(), TotalSector, m_Model });
                                                HardDrivePartitionNumber++;
                                            }
                                            else if (String.Compare(namefoundviaregistry, "USB Drive") != 0)
                                            {
                                                HardDrivePartitionNumber++;
                                                partitionTable.Rows.Add(new object[] { "Hard-Drive Disk " + DiskNumber, namefoundviaregistry, "NTFS Partition", TotalSector / 1073741824, (SectorOffset - 0x200).ToString(), TotalSector, m_Model });
                                            }
                                        }
                                        else if (part.by_PartitionType == 0x0B || part.by_PartitionType == 0x0C)
                                        {
                                            // Types 0x0B and 0x0C are FAT32 with CHS and LBA
                                            // addressing. Rows get the same two labels as NTFS but
                                            // store the start offset unchanged.
                                            if (String.Compare(namefoundviaregistry, "USB Drive") == 0)
                                            {
                                                namefoundviaregistry = letter_map[m_Model].ToString();
                                                namefoundviaregistry = namefoundviaregistry.Remove(namefoundviaregistry.LastIndexOf(':'));
                                                HardDrivePartitionNumber++;
                                                partitionTable.Rows.Add(new object[] { "Disk " + DiskNumber, namefoundviaregistry, "FAT32 Partition", TotalSector / 1073741824, (SectorOffset).ToString(), TotalSector, m_Model });
                                            }
                                            else if (String.Compare(namefoundviaregistry, "USB Drive") != 0)
                                            {
                                                HardDrivePartitionNumber++;
                                                partitionTable.Rows.Add(new object[] { "Hard-Drive Disk " + DiskNumber, namefoundviaregistry, "FAT32 Partition", TotalSector / 1073741824, (SectorOffset).ToString(), TotalSector, m_Model });
                                            }
                                        }
                                        else if (part.by_PartitionType == 0x0F)
                                        {
                                            // Type 0x0F is an LBA extended partition. Its volumes
                                            // are left to addebr, which is given the start minus
                                            // one sector as well as the start itself.
                                            ulong l_ulSectOffset = part.dwd_PartitionOffest;
                                            l_ulSectOffset *= 512;

                                            // addebr receives the current counter, because this
                                            // assignment overwrites the post-increment. Its return
                                            // value becomes the counter for later entries and for
                                            // MapDriveNametoNoPartiton.
                                            HardDrivePartitionNumber = addebr(partitionTable, Drive, PhysicalDriveNumber[DiskNumber], l_ulSectOffset - 512, l_ulSectOffset - 512, HardDrivePartitionNumber++, 0, volumenumber, l_ulSectOffset, DiskNumber, m_Model);
                                        }
                                    }

                                }
                            }
                        }
                    }

                }

                // Skips drives whose handle never opened and numbers past the 50 slots.
                if (DiskNumber < 50 && PhysicalDriveNumber[DiskNumber] != null)
                    MapDriveNametoNoPartiton.Add(PhysicalDriveNumber[DiskNumber].ToLower(), (HardDrivePartitionNumber - 1).ToString());

                // Runs for every disk in the list, including those whose handle did not open.
                NTFSPartitionManager.CloseHandle(Drive);
                count++;
            }

            // Returns the same DataTable that was passed in, with this call's rows appended.
            return partitionTable;


        }
    }
}
///////////////////////////////////////////////////EndFile/////////////////////////////////////////////////////////////
