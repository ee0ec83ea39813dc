/*
 * Holds one process-wide Config record loaded from the database and keeps it current by listening
 * to the database manager's save and change events. The instance lives in the AppDomain's data
 * slot, so every caller in the domain gets the same object. Initialize must run before Config or
 * Save is used, because both the DAO and Config stay null until then.
 */
#region Imports

using System;

using DevExpress.Xpo;

using Lanverel.Trader;
using Lanverel.Trader.Dbms;
using Lanverel.Trader.Dbms.Dao;
using Lanverel.Trader.Dbms.Xpo;
using WlmTrader.Common.Services;
#endregion

namespace Lanverel.Trader.Configuration
{
    public class XConfigManager
    {
        private ConfigDao _dao;

        /// <summary>
        /// Looks up the instance under a fixed key in the current AppDomain's data, and creates and
        /// stores it on first access.
        /// </summary>
        public static XConfigManager Singleton
        {
            get
            {
                var mgr = AppDomain.CurrentDomain.GetData("XConfigManager") as XConfigManager;
                if (mgr == null)
                {
                    mgr = new XConfigManager();
                    AppDomain.CurrentDomain.SetData("XConfigManager", mgr);
                }
                return mgr;
            }
        }
        
        private XConfigManager()
        {
            
        }

        public void Initialize()
        {
            // Any Config object saved or changed through the database manager replaces the held
            // Config, so later Save calls write that object.
            XDatabaseManager.Singleton.ObjectSaved += session_ObjectSaved;
            XDatabaseManager.Singleton.ObjectChanged += session_ObjectChanged;

            _dao = new ConfigDao();
            Config = _dao.GetConfig();

        }
        void session_ObjectChanged(object sender, ObjectChangeEventArgs e)
        {
            if (e.Object != null && e.Object is Config)
            {
                Config = e.Object as Config;
            }
        }
        void session_ObjectSaved(object sender, ObjectManipulationEventArgs e)
        {
            if (e.Object != null && e.Object is Config)
            {
                Config = e.Object as Config;
            }
        }
        
        #region Objects

        public Config Config { get; private set; }

        #endregion

        #region APIs

        public void Save()
        {
            _dao.Save(Config);
        }

        #endregion
    }
}
