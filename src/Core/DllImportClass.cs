using System;
using System.Runtime.InteropServices;

namespace PrinoVex.Recovery.NTFSPartition.Core
{
    /// <summary>
    /// The kernel32 calls used to read raw sectors of a physical drive.
    /// </summary>
    public class DllImportClass
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern unsafe bool ReadFile(IntPtr hFile, byte* lpBuffer, int nNumberOfBytesToRead, int* lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, IntPtr lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }

    /// <summary>
    /// NTFS boot sector: total sectors of the volume at 0x28.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct BOOTSECTOR
    {
        [FieldOffset(0x28)]
        public long lng_TotalSectors;
    }

    /// <summary>
    /// FAT32 boot sector: total sectors of the volume at 0x20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FATBootSector
    {
        [FieldOffset(0x20)]
        public uint TotalSectors;
    }

    /// <summary>
    /// The 4-byte disk signature of an MBR (offset 440).
    /// </summary>
    public struct MBR_STRUTURE_VOLUME_NO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] dwd_VolumeNo;
    }

    /// <summary>
    /// One 16-byte entry of a partition table; offset and size count 512-byte sectors.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct PARTITIONENTRY
    {
        [FieldOffset(4)]
        public byte by_PartitionType;
        [FieldOffset(8)]
        public uint dwd_PartitionOffest;
        [FieldOffset(12)]
        public uint dwd_PartitionSize;
    }

    /// <summary>
    /// The four entries of a partition table (offset 446 of an MBR or EBR).
    /// </summary>
    public struct MBR_STRUCTURE_PARTITION_TBL
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public PARTITIONENTRY[] partition;
    }

    /// <summary>
    /// The boot code area of an MBR, before the disk signature.
    /// </summary>
    public struct MBR_STRUCTURE_EXE_CODE
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 440)]
        public byte[] by_ExeCode;
    }
}
