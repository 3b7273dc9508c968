using System;
using System.Reflection;
using Microsoft.Win32;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace teltaVik.Utilities.DemandLoading
{
    /// <summary>
    /// Registers this assembly with AutoCAD for demand loading, and removes that registration.
    /// </summary>
    public static class RegistryUpdate
    {
        /// <summary>
        /// Writes Applications\(assembly name) below the user's AutoCAD key, so AutoCAD loads this
        /// assembly at its start (LOADCTRLS 2) and knows its commands.
        /// </summary>
        public static void RegisterForDemandLoading()
        {
            Assembly assem = Assembly.GetExecutingAssembly();

            using (RegistryKey appKey = Registry.CurrentUser.CreateSubKey(ApplicationKey()))
            {
                appKey.SetValue("DESCRIPTION", assem.GetName().Name, RegistryValueKind.String);
                appKey.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                appKey.SetValue("LOADER", assem.Location, RegistryValueKind.String);
                appKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);

                using (RegistryKey cmdKey = appKey.CreateSubKey("Commands"))
                {
                    foreach (Type type in assem.GetExportedTypes())
                    {
                        foreach (MethodInfo method in type.GetMethods())
                        {
                            foreach (CommandMethodAttribute cmd in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            {
                                cmdKey.SetValue(cmd.GlobalName, cmd.GlobalName, RegistryValueKind.String);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the key written by RegisterForDemandLoading with everything under it.
        /// </summary>
        public static void UnregisterForDemandLoading()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ApplicationKey(), false);
        }

        private static string ApplicationKey()
        {
            return HostApplicationServices.Current.UserRegistryProductRootKey + "\\Applications\\" + Assembly.GetExecutingAssembly().GetName().Name;
        }
    }
}
