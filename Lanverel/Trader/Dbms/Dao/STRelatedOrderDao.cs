/*
 * Keeps STRelatedOrder records, which tie one order id to another with user data and a root order
 * id, in a separate SQLite file under the user's application-data folder rather than in the shared
 * database manager. Every session call is marshalled onto the XpoSessionThread worker. A null
 * session marks the store unusable: a failed connection or a failed recovery sets it to null, and
 * from then on reads return empty lists, Add returns null and writes do nothing.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Data.SQLite;

using DevExpress.Xpo;
using DevExpress.Xpo.DB;

using Lanverel.Trader.Dbms.Xpo;
#endregion

namespace Lanverel.Trader.Dbms.Dao
{
    public class STRelatedOrderDao
    {
        /// <summary>
        /// Assigned on the worker thread; null means the store could not be opened or recovered.
        /// </summary>
        private Session _se;
        /// <summary>
        /// Path is the application-data folder, then the app folder constant, then RO.DB.
        /// </summary>
        private readonly string _defaultDatabase = string.Format("{0}\\{1}\\RO.DB", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WlmTrader.Common.Constants.AppdataFolder);
        /// <summary>
        /// DoWork blocks until the lambda finishes, so _se is settled when the constructor returns.
        /// If building the SQLite connection throws, the session is dropped and every method below
        /// becomes a no-op or returns an empty result.
        /// </summary>
        public STRelatedOrderDao()
        {
            XpoSessionThread.DoWork(() =>
                                        {
                                            _se = new Session();
                                            Trace.WriteLine("STRelatedOrderDao() created session with HashValue=" + _se.GetHashCode());

                                            var connectionstring = SQLiteConnectionProvider.GetConnectionString(_defaultDatabase);
                                            try
                                            {
                                                _se.Connection = new SQLiteConnection(connectionstring);
                                            }
                                            catch (Exception)
                                            {
                                                _se = null;
                                            }
                                        });
        }

        /// <summary>
        /// Loads every record. When the query throws, the database file is deleted and an empty
        /// list is returned; if deleting the file throws as well, the session is disabled for the
        /// rest of this object's life.
        /// </summary>
        public List<STRelatedOrder> GetSTRelatedOrder()
        {
            if (_se == null)
            {
                return new List<STRelatedOrder>();
            }
            List<STRelatedOrder> returnResult = null;
            XpoSessionThread.DoWork(() =>
                                        {
                                            try
                                            {
                                                var qv = new XPQuery<STRelatedOrder>(_se).Select(c => c);
                                                //the query should before the object instance  to lazy execute ,else we can't catch the exception
                                                returnResult = qv.ToList();
                                            }
                                            catch (Exception)
                                            {
                                                try
                                                {
                                                    //clear database maybe caused the exception
                                                    //_se.ClearDatabase() seems not ok because the same connection string will be shared by xpo automatically and there's no chance to delete 
                                                    if (File.Exists(_defaultDatabase))
                                                    {
                                                        File.Delete(_defaultDatabase);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    _se = null;
                                                }
                                                returnResult = new List<STRelatedOrder>();
                                            }
                                        });
            return returnResult;
        }

        /// <summary>
        /// Clears the session's database on the worker thread.
        /// </summary>
        public void Clear()
        {
            if (_se == null)
            {
                return;
            }
            XpoSessionThread.DoWork(_se.ClearDatabase);
        }
        /// <summary>
        /// Copies STOrderID, OrderID, Date and UserData onto the stored record with the same Oid
        /// and saves it; RootOrderID keeps its stored value. With no match, results[0] throws on
        /// the worker, and Invoke passes that exception back to the caller.
        /// </summary>
        public void Update(STRelatedOrder obj)
        {
            if (_se == null)
            {
                return;
            }
            XpoSessionThread.DoWork(() =>
                                        {
                                            var results = (from c in new XPQuery<STRelatedOrder>(_se)
                                                           where c.Oid == obj.Oid
                                                           select c).ToList();

                                            results[0].STOrderID = obj.STOrderID;
                                            results[0].OrderID = obj.OrderID;
                                            results[0].Date = obj.Date;
                                            results[0].UserData = obj.UserData;

                                            _se.Save(results);
                                        });

        }
        /// <summary>
        /// Creates the object in the session with Date set to the current local time as a string,
        /// but does not save it; the caller must pass it to Save to persist it.
        /// </summary>
        public STRelatedOrder Add(string sTOrderID, string orderID, string userData, string rootOrderID)
        {
            if (_se == null)
            {
                return null;
            }
            STRelatedOrder relatedOrder = null;
            XpoSessionThread.DoWork(() => relatedOrder = new STRelatedOrder(_se) { STOrderID = sTOrderID, OrderID = orderID, Date = Convert.ToString(DateTime.Now), UserData = userData, RootOrderID = rootOrderID }
                             );
            return relatedOrder;
        }
        public void Save(STRelatedOrder obj)
        {
            if (_se == null)
            {
                return;
            }
            XpoSessionThread.DoWork(() => _se.Save(obj));
        }
    }
}
