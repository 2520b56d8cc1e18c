using System;
using System.Data;
using PrinoVex.Recovery.NTFSPartition;

// Lists the partitions of the USB disks and prints one line a row, the columns joined by tabs.
class Program
{
    static void Main()
    {
        DataTable table = new DataTable();
        foreach (string column in new[] { "Disk", "Letter", "Type", "Size in GB", "Start offset", "Byte size", "Model" })
            table.Columns.Add(column);
        new NTFSPartitionManager().PopulatePartitions(table);
        foreach (DataRow row in table.Rows)
            Console.WriteLine(string.Join("\t", row.ItemArray));
    }
}
