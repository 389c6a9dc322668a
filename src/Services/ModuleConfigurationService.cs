/*
 * Loads a module's scheduling configuration from the ModuleConfigurations table by module name and
 * GUID, and creates the row from the caller's values when none exists.
 */
using Newtonsoft.Json;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RCM_WinSvc.ViewModels;
using System.Data;
using System.Linq;

namespace RCM_WinSvc.Services
{
    public class ModuleConfigurationService
    {
        public static ModuleConfiguration GetModuleConfiguration(ModuleConfiguration module)
        {
            using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
            {
                    ModuleConfiguration data = _ixroLinModuleEntities.ModuleConfigurations.Where(w => w.ModuleName == module.ModuleName && w.ModuleGUID == module.ModuleGUID).FirstOrDefault();
                    // When IsNull reports no matching row, the caller's values are inserted
                    // unchanged and returned, so intervals below 1000 are stored as given.
                    if (VariableExtensions.IsNull(data))
                    {
                    ModuleConfiguration temp = new ModuleConfiguration()
                    {
                        ModuleName = module.ModuleName,
                        StartInterval = module.StartInterval,
                        RepeatInterval = module.RepeatInterval,
                        IsEnabled = module.IsEnabled,
                        ModuleGUID = module.ModuleGUID
                    };
                    _ixroLinModuleEntities.ModuleConfigurations.Add(temp);
                    _ixroLinModuleEntities.SaveChanges();
                    module = temp;
                    }
                    else
                    {
                        module = data;
                        // Stored intervals below 1000 are raised to 1000 only in the returned
                        // object. For example, a stored StartInterval of 500 comes back as 1000,
                        // but no SaveChanges follows, so the row keeps 500.
                        module.StartInterval = module.StartInterval < 1000 ? 1000 : module.StartInterval;
                        module.RepeatInterval = module.RepeatInterval < 1000 ? 1000 : module.RepeatInterval;
                }
               
            }
            return module;
        }
    }
}
