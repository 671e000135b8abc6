// Stand-in for the maker's configuration library, which cannot be had here: the member DB<T> calls.
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
namespace Minotia.Configuration
{
    public static class ConfigurationManager
    {
        /// <summary>
        /// Opens "ServiceName.config" in the application's base folder for the service that the
        /// current operation runs in; null when there is no such file.
        /// </summary>
        public static System.Configuration.Configuration GetCurrentServiceConfiguration()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                OperationContext.Current.Host.Description.Name + ".config");
            if (!File.Exists(path))
                return null;
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = path;
            return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
