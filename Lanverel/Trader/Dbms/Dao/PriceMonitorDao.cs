/*
 * Reads and edits PriceMonitor records through the shared database manager, finding single records
 * by their Oid key and groups by Contract. Every lookup loads all records and filters them in
 * memory before changing or saving them.
 */
#region Imports
using System.Collections.Generic;
using System.Linq;
using Lanverel.Trader.Dbms.Xpo;
#endregion

namespace Lanverel.Trader.Dbms.Dao
{
    public class PriceMonitorDao
    {
        public List<PriceMonitor> GetPriceMonitor()
        {
            return XDatabaseManager.Singleton.LoadAllDataEntries<PriceMonitor>();
        }

        /// <summary>
        /// First throws InvalidOperationException when no record has the id.
        /// </summary>
        public PriceMonitor GetPriceMonitorById(int id)
        {
            return
                (from c in XDatabaseManager.Singleton.LoadAllDataEntries<PriceMonitor>()
                 where c.Oid == id
                 select c).First();
        }

        /// <summary>
        /// Marks the matching records deleted, then purges them so they leave storage.
        /// </summary>
        public void Delete(int id)
        {
            var results = (from c in XDatabaseManager.Singleton.LoadAllDataEntries<PriceMonitor>()
                           where c.Oid == id
                           select c).ToList();

            XDatabaseManager.Singleton.Delete(results);
            XDatabaseManager.Singleton.PurgeDeletedObjects();
        }

        public void DeleteAll()
        {
            XDatabaseManager.Singleton.DeleteAll<PriceMonitor>();
        }

        /// <summary>
        /// Copies only Condition, Field, Operator and Value from the passed object onto the stored
        /// record with the same Oid; Contract and State keep their stored values. With no match,
        /// results[0] throws ArgumentOutOfRangeException.
        /// </summary>
        public void Update(PriceMonitor obj)
        {
            var results = (from c in XDatabaseManager.Singleton.LoadAllDataEntries<PriceMonitor>()
                           where c.Oid == obj.Oid
                           select c).ToList();

            results[0].Condition = obj.Condition;
            results[0].Field = obj.Field;
            results[0].Operator = obj.Operator;
            results[0].Value = obj.Value;

            XDatabaseManager.Singleton.Save(results);
        }
        /// <summary>
        /// Sets State on every monitor for the contract and saves them together; an unknown
        /// contract saves an empty list.
        /// </summary>
        public void ChangeState(string contract, bool state)
        {
            var results = (from c in XDatabaseManager.Singleton.LoadAllDataEntries<PriceMonitor>()
                           where c.Contract == contract
                           select c).ToList();

            foreach (var r in results)
            {
                r.State = state;
            }
            XDatabaseManager.Singleton.Save(results);
        }

        public void Save(PriceMonitor obj)
        {
            XDatabaseManager.Singleton.Save(obj);
        }
    }
}
