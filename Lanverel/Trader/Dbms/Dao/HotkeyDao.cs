/*
 * Loads, finds, deletes and saves Hotkey records through the shared database manager, matching on
 * the stored HotkeyID value rather than the object key.
 */
#region Imports
using System.Linq;
using Lanverel.Trader.Dbms.Xpo;
#endregion

namespace Lanverel.Trader.Dbms.Dao
{
    public class HotkeyDao
    {
        public System.Collections.Generic.List<Xpo.Hotkey> GetHotkeys()
        {
            return XDatabaseManager.Singleton.LoadAllDataEntries<Xpo.Hotkey>();
        }

        /// <summary>
        /// Returns the first record with the given HotkeyID, or null when none matches.
        /// </summary>
        public Xpo.Hotkey GetHotkey(int hotkeyId)
        {
            var results = XDatabaseManager.Singleton.LoadAllDataEntries<Xpo.Hotkey>().Where(c => c.HotkeyID == hotkeyId);

            if (!results.Any())
                return null;

            return results.First();
        }

        /// <summary>
        /// Every record with the id is marked deleted and then purged, so it is removed from
        /// storage rather than only flagged; an id with no records passes an empty list.
        /// </summary>
        public void Delete(int hotkeyId)
        {
            var results = XDatabaseManager.Singleton.LoadAllDataEntries<Xpo.Hotkey>().Where(c => c.HotkeyID == hotkeyId).ToList();

            XDatabaseManager.Singleton.Delete(results);
            XDatabaseManager.Singleton.PurgeDeletedObjects();
        }

        public void DeleteAll()
        {
            XDatabaseManager.Singleton.DeleteAll<Xpo.Hotkey>();
        }

        public void Save(Xpo.Hotkey obj)
        {
            XDatabaseManager.Singleton.Save(obj);
        }
    }
}
