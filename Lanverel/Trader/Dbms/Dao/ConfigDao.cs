/*
 * Reads the single application Config record, creating and saving a default with hotkeys disabled
 * when the table is empty; when several exist, the first one loaded is used.
 */
#region Imports
using System.Linq;
using Lanverel.Trader.Dbms.Xpo;
#endregion

namespace Lanverel.Trader.Dbms.Dao
{
    public class ConfigDao
    {
        /// <summary>
        /// The new object is bound to the shared manager's session but is not saved here; GetConfig
        /// saves it.
        /// </summary>
        public Config CreateDefaultConfig()
        {
            return new Config(XDatabaseManager.Singleton.session)
                       {
                           HotkeyEnabled = false
                       };
        }
        public Config GetConfig()
        {
            Config config = null;

            var configs = XDatabaseManager.Singleton.LoadAllDataEntries<Config>();

            if (configs.Any())
            {
                config = configs.First();
            }
            else
            {
                config = CreateDefaultConfig();
                XDatabaseManager.Singleton.Save(config);
            }

            return config;
        }

        public void Save(Config config)
        {
            XDatabaseManager.Singleton.Save(config);
        }
    }
}
