/*
 * Tests the partition listing end to end: each test writes wmi.txt lines and raw disk images into
 * its own temp directory named by STUB_DISKS, may add MountedDevices values to a registry kept
 * under a temp path, then calls PopulatePartitions and compares rows joined by '|'. The sector
 * builders lay bytes out at the offsets the Core structs read: boot sector totals, the MBR disk
 * signature and 16-byte partition entries. Each test instance clears MountedDevices first, so
 * letters set by one test never reach another.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PrinoVex.Recovery.NTFSPartition;
using Xunit;

public class PartitionTests : IDisposable
{
    /// <summary>
    /// Static and shared by every test of the run, unlike the disks directory, which is why the
    /// constructor clears MountedDevices; the name hides the Registry class, so registry calls
    /// spell out Microsoft.Win32.Registry.
    /// </summary>
    static readonly string Registry = Path.Combine(Path.GetTempPath(), "ntfs-tests-registry-" + Guid.NewGuid());
    readonly string disks = Path.Combine(Path.GetTempPath(), "ntfs-tests-disks-" + Guid.NewGuid());
    readonly NTFSPartitionManager manager = new NTFSPartitionManager();

    static PartitionTests()
    {
        // Set in the static constructor so the registry is redirected before any test first
        // touches it.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
    }

    public PartitionTests()
    {
        Directory.CreateDirectory(disks);
        Environment.SetEnvironmentVariable("STUB_DISKS", disks);
        // The false argument avoids an exception when the key does not exist yet.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\MountedDevices", false);
    }

    public void Dispose()
    {
        Directory.Delete(disks, true);
    }

    static DataTable Table()
    {
        var table = new DataTable();
        foreach (string column in new[] { "Disk", "Letter", "Type", "Size", "Start", "Bytes", "Model" })
            table.Columns.Add(column);
        return table;
    }

    static string[] Rows(DataTable table)
    {
        return table.Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray)).ToArray();
    }

    string[] Populate()
    {
        return Rows(manager.PopulatePartitions(Table()));
    }

    void Wmi(params string[] lines)
    {
        File.WriteAllLines(Path.Combine(disks, "wmi.txt"), lines);
    }

    /// <summary>
    /// Each tuple writes 512 bytes at its byte offset into a file PhysicalDrive plus the number; a
    /// wmi.txt line without such a file tests the skip path.
    /// </summary>
    void Disk(int number, params Tuple<long, byte[]>[] sectors)
    {
        using (var file = File.Create(Path.Combine(disks, "PhysicalDrive" + number)))
            foreach (var sector in sectors)
            {
                file.Position = sector.Item1;
                file.Write(sector.Item2, 0, 512);
            }
    }

    static Tuple<long, byte[]> At(long offset, byte[] sector)
    {
        return Tuple.Create(offset, sector);
    }

    /// <summary>
    /// Total sectors go in as 8 little-endian bytes: 0x28 is where BOOTSECTOR reads its long, 0x20
    /// where FATBootSector reads the low 4 bytes as a uint.
    /// </summary>
    static byte[] BootSector(string jumpAndOemId, int totalSectorsAt, long totalSectors)
    {
        var sector = new byte[512];
        jumpAndOemId.Select(c => (byte)c).ToArray().CopyTo(sector, 0);
        BitConverter.GetBytes(totalSectors).CopyTo(sector, totalSectorsAt);
        sector[510] = 0x55;
        sector[511] = 0xAA;
        return sector;
    }

    static readonly byte[] NtfsVolume = BootSector("\xEB\x52\x90NTFS    ", 0x28, 2097152), ExfatVolume = BootSector("\xEB\x76\x90EXFAT   ", 0x48, 2097152);

    // A sector with a partition table of (type, start, size) entries, and a disk signature.
    static byte[] Table(uint signature, params uint[][] entries)
    {
        // Reuses BootSector to put the disk signature at 440, where the MBR signature lies, and
        // the 0x55 0xAA end mark.
        var sector = BootSector("", 440, signature);
        for (int i = 0; i < entries.Length; i++)
        {
            // Entry i starts at 446 + 16 * i, with type at +4, start sector at +8 and size at +12,
            // as PARTITIONENTRY reads them.
            sector[446 + 16 * i + 4] = (byte)entries[i][0];
            BitConverter.GetBytes(entries[i][1]).CopyTo(sector, 446 + 16 * i + 8);
            BitConverter.GetBytes(entries[i][2]).CopyTo(sector, 446 + 16 * i + 12);
        }
        return sector;
    }

    // A MountedDevices value of an MBR partition: the disk signature, then its byte offset.
    static void Mounted(string letter, uint signature, long byteOffset)
    {
        // Byte offset 1048576 (sector 2048) is 00-00-10-00-00..., so after the signature comes 00,
        // then 00-10-00-00, which is 2048 doubled (0x1000): the signature-00-doubled-sector form
        // addebr matches.
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\MountedDevices"))
            key.SetValue(@"\DosDevices\" + letter, BitConverter.GetBytes(signature).Concat(BitConverter.GetBytes(byteOffset)).ToArray(), RegistryValueKind.Binary);
    }

    [Fact]
    public void NtfsDiskWithoutPartitionTableIsOneRowWithTheWmiLetter()
    {
        Wmi(@"\\.\PHYSICALDRIVE1|USB|NTFS Stick|E:", @"\\.\PHYSICALDRIVE2|USB|Unlettered Stick|");
        Disk(1, At(0, BootSector("\xEB\x52\x90NTFS    ", 0x28, 30000000)));
        Disk(2, At(0, NtfsVolume));

        // NTFS bytes are expected as total sectors times 512 plus 511: 30000000 * 512 + 511 =
        // 15360000511, which is 14 whole GB; disk 2 has no WMI letter, so its Letter cell is
        // empty.
        Assert.Equal(new[] { "Disk 1|E|NTFS Partition|14|0|15360000511|NTFS Stick", "Disk 2||NTFS Partition|1|0|1073742335|Unlettered Stick" }, Populate());
        Assert.Equal("1", manager.MapDriveNametoNoPartiton[@"\\.\physicaldrive1"]);
    }

    [Fact]
    public void Fat32DisksWithoutPartitionTableAreOneRowEachWithTheWmiLetter()
    {
        Wmi(@"\\.\PHYSICALDRIVE1|USB|Windows Stick|F:", @"\\.\PHYSICALDRIVE2|USB|Maemo Phone|G:");
        Disk(1, At(0, BootSector("\xEB\x58\x90MSDOS5.0", 0x20, 8000000)));
        Disk(2, At(0, BootSector("\xEB\x58\x90Maemo\0\0\0", 0x20, 4000000)));

        // FAT32 sizes have no +511: 8000000 * 512 = 4096000000, which is 3 whole GB.
        Assert.Equal(new[] { "Disk 1|F|FAT32 Partition|3|0|4096000000|Windows Stick", "Disk 2|G|FAT32 Partition|1|0|2048000000|Maemo Phone" }, Populate());
    }

    [Fact]
    public void MbrPrimariesTakeTheRegistryLetterWhereSignatureAndOffsetMatchElseTheWmiOne()
    {
        Wmi(@"\\.\PHYSICALDRIVE3|USB|Passport|G:,H:");
        Disk(3, At(0, Table(0x12345678, new uint[] { 7, 2048, 4096000 }, new uint[] { 0, 0, 0 }, new uint[] { 0x0C, 4098048, 2048000 }, new uint[] { 7, 6146048, 2048000 })),
            At(2048 * 512, NtfsVolume), At(6146048L * 512, ExfatVolume));
        Mounted("G:", 0x12345678, 2048 * 512);
        Mounted("K:", 0x12345678, 4096 * 512);

        // G: matches the signature and 2048 * 512, giving the Hard-Drive label; the NTFS start is
        // one sector back: 1048576 - 512 = 1048064. K: matches nothing. The FAT32 entry takes the
        // next WMI letter, H. The type 0 entry and the type 7 entry over an exFAT boot sector add
        // no row.
        Assert.Equal(new[] { "Hard-Drive Disk 3|G|NTFS Partition|1|1048064|2097152000|Passport", "Disk 3|H|FAT32 Partition|0|2098200576|1048576000|Passport" }, Populate());
        // The number of rows added for the disk.
        Assert.Equal("2", manager.MapDriveNametoNoPartiton[@"\\.\physicaldrive3"]);
    }

    [Fact]
    public void ExtendedPartitionAddsItsLogicalPartitionsAndNumberingGoesOn()
    {
        // Byte offsets of the three EBRs; the links 1026048 and 2052096 count sectors from the
        // extended start.
        const long extended = 6146048L * 512, second = extended + 1026048L * 512, third = extended + 2052096L * 512;
        Wmi(@"\\.\PHYSICALDRIVE3|USB|Passport|G:");
        Disk(3, At(0, Table(0x12345678, new uint[] { 0x0B, 2048, 2048000 }, new uint[] { 0x0F, 6146048, 4096000 })),
            At(extended, Table(0, new uint[] { 7, 2048, 1024000 }, new uint[] { 5, 1026048, 1002048 })), At(extended + 2048 * 512, NtfsVolume),
            At(second, Table(0, new uint[] { 0x0C, 2048, 1000000 }, new uint[] { 5, 2052096, 1002048 })),
            At(third, Table(0, new uint[] { 7, 2048, 1000000 })), At(third + 2048 * 512, ExfatVolume));
        Mounted("I:", 0x12345678, extended + 2048 * 512);

        // The NTFS logical starts at extended + 2048 * 512 - 512 = 3147824640 and matches I:. The
        // unmatched FAT32 logical gets "USB Drive". The third record's type 7 sits over exFAT and
        // has no link, so it adds nothing and ends the chain.
        Assert.Equal(new[] {
            "Disk 3|G|FAT32 Partition|0|1048576|1048576000|Passport",
            "Hard-Drive Disk 3|I|NTFS Partition|0|3147824640|524288000|Passport",
            "Disk 3|USB Drive|FAT32 Partition|0|" + (second + 2048 * 512) + "|512000000|Passport" }, Populate());
        // The primary FAT32 partition plus the two logicals.
        Assert.Equal("3", manager.MapDriveNametoNoPartiton[@"\\.\physicaldrive3"]);
    }

    [Fact]
    public void ReadRegistryReadsMountedDevices()
    {
        Mounted("G:", 0x12345678, 1048576);

        manager.readRegistry();

        // 0x12345678 little-endian, then 1048576 as 8 bytes.
        Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0, 0, 0x10, 0, 0, 0, 0, 0 }, manager.driveletter[@"\DosDevices\G:"]);
    }

    [Fact]
    public void WithNoMountedDevicesMbrPartitionsTakeTheWmiLetter()
    {
        Wmi(@"\\.\PHYSICALDRIVE3|USB|Passport|G:");
        Disk(3, At(0, Table(0x12345678, new uint[] { 7, 2048, 4096000 }, new uint[] { 0x0B, 4098048, 2048000 })), At(2048 * 512, NtfsVolume));

        // There is only one WMI letter, yet both rows expect G.
        Assert.Equal(new[] { "Disk 3|G|NTFS Partition|1|1048064|2097152000|Passport", "Disk 3|G|FAT32 Partition|0|2098200576|1048576000|Passport" }, Populate());
        Assert.Empty(manager.driveletter);
    }

    [Fact]
    public void WmiManagerListsThroughTheManagerAndClearsUseWmi()
    {
        Wmi(@"\\.\PHYSICALDRIVE1|USB|NTFS Stick|E:");
        Disk(1, At(0, NtfsVolume));
        var wmi = new WMIManager(Table());

        Assert.Equal(new[] { "Disk 1|E|NTFS Partition|1|0|1073742335|NTFS Stick" }, Rows(wmi.WMIRead()));
        // WMIRead is expected to leave useWMI false.
        Assert.False(wmi.useWMI);
    }

    [Fact]
    public void NonUsbDisksAndUsbDisksThatWontOpenAreSkipped()
    {
        Wmi(@"\\.\PHYSICALDRIVE0|IDE|Internal|C:", @"\\.\PHYSICALDRIVE2|USB|Lost Stick|K:", @"\\.\PHYSICALDRIVE57|USB|Far Stick|L:", @"\\.\PHYSICALDRIVE1|USB|NTFS Stick|E:");
        Disk(0, At(0, NtfsVolume));
        Disk(1, At(0, NtfsVolume));

        // The IDE disk is skipped despite its image; drives 2 and 57 have no image to open.
        Assert.Equal(new[] { "Disk 1|E|NTFS Partition|1|0|1073742335|NTFS Stick" }, Populate());
        // Keys are lowercased device IDs.
        Assert.Equal(new[] { @"\\.\physicaldrive1" }, manager.MapDriveNametoNoPartiton.Keys.Cast<string>());
    }

    [Fact]
    public void DisksAfterOneWithTwoLettersAreStillListed()
    {
        Wmi(@"\\.\PHYSICALDRIVE3|USB|Passport|G:,H:", @"\\.\PHYSICALDRIVE1|USB|NTFS Stick|E:");
        Disk(1, At(0, NtfsVolume));

        // Disk 3 has two letters but no image; disk 1, listed after it, must still appear.
        Assert.Equal(new[] { "Disk 1|E|NTFS Partition|1|0|1073742335|NTFS Stick" }, Populate());
    }
}
