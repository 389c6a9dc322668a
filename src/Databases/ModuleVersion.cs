using System;

namespace RCM_WinSvc.Databases
{
    /// <summary>
    /// One revision of an update archive as the central server lists it; read from JSON, not a
    /// table.
    /// </summary>
    public class ModuleVersion
    {
        public string ModuleId { get; set; }
        public long Revision { get; set; }
        public string ZipFileName { get; set; }
        public string UpdateArchiveMd5 { get; set; }
    }
}
