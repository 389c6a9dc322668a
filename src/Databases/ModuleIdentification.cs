/*
 * One server's module identity by GUID, with address, primary-server flag and creation time.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class ModuleIdentification
    {
        public System.Guid GUID { get; set; }
        public string ServerAddress { get; set; }
        public bool IsPrimaryServer { get; set; }
        public System.DateTime CreationDateTime { get; set; }
    }
}
