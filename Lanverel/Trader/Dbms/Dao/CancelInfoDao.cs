/*
 * Static helpers over the CancelInfo records held by the shared database manager; each call loads
 * the full set and then filters, projects or sorts it in memory.
 */
#region Imports
using System.Collections.Generic;
using System.Linq;
using Lanverel.Trader.Dbms.Xpo;
#endregion

namespace Lanverel.Trader.Dbms.Dao
{
	public class CancelInfoDao
	{
		public static List<CancelInfo> GetCancelInfo()
		{
			return XDatabaseManager.Singleton.LoadAllDataEntries<CancelInfo>();
		}

		/// <summary>
		/// Builds one key per record from Exchange and Commodity joined by a backslash; exchange A
		/// and commodity B give "A\B".
		/// </summary>
		public static List<string> GetCancelInfoCFN()
		{
			return XDatabaseManager.Singleton.LoadAllDataEntries<CancelInfo>().Select(cancelInfo => cancelInfo.Exchange + "\\" + cancelInfo.Commodity).ToList();
		}

		public static int GetMaxID()
		{
			CancelInfo cancelInfo = XDatabaseManager.Singleton.LoadAllDataEntries<CancelInfo>().OrderByDescending(c => c.ID).FirstOrDefault();
			
			// An empty table gives 1, the same result as a table whose highest ID is 1.
			return cancelInfo == null ? 1 : cancelInfo.ID;
		}

		public static void DeleteAll()
		{
			XDatabaseManager.Singleton.DeleteAll<CancelInfo>();
		}

		public static void Save(CancelInfo obj)
		{
			XDatabaseManager.Singleton.Save(obj);
		}
	}
}
