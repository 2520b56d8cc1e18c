/*
 * Thin entry point for the partition scan: WMIRead passes the table given to the constructor to a
 * new NTFSPartitionManager and returns the filled table.
 */
using Microsoft.Win32;
using System.CodeDom.Compiler;
using System.Data;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace PrinoVex.Recovery.NTFSPartition
{
    class WMIManager
    {
        public bool useWMI = true;
        public DataTable partitionTable;
        public DataTable DriveInfo = new System.Data.DataTable();
        public WMIManager(DataTable p_partitionTable)
        {
            HDDModel = new string[50];
            partitionTable = p_partitionTable;
        }
        public string[] HDDModel = new string[50];

        public DataTable WMIRead()
        {
            NTFSPartitionManager l_objNTFSPartitionManager = new NTFSPartitionManager();
            System.Data.DataTable dt = l_objNTFSPartitionManager.PopulatePartitions(partitionTable);
            // useWMI turns false only after a scan returns; if PopulatePartitions throws, it stays
            // true.
            useWMI = false;
            return dt;
        }
    }
}
