using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace torneTec.PatchCreator.ISPBinary
{
    /// <summary>
    /// this class handle the session and proxy logging
    /// </summary>
    public class IspSession
    {
        /// <summary>
        /// With a null Session every member degrades: properties read as empty, log lines are
        /// dropped and tables count as missing. The parameterless constructor gives this mode.
        /// Members are virtual and can be overridden.
        /// </summary>
        private readonly Session _session;

        /// <summary>
        /// Returns a value of Property with given value from Session if available, else return empty string.
        /// </summary>
        public virtual string this[string property]
        {
            get
            {
                if (_session != null)
                {
                    return _session[property];
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// ISP Session Constructor
        /// </summary>
        /// <param name="session">WindowsInstaller.Session</param>
        public IspSession(Session session)
        {
            _session = session;
        }

        /// <summary>
        /// ISP Session Constructor
        /// </summary>
        public IspSession()
        {
            _session = null;
        }

        /// <summary>
        /// Proxy logging.
        /// </summary>
        /// <param name="msg">string - log message</param>
        public virtual void Log(string msg)
        {
            if (_session != null)
            {
                _session.Log(msg);
            }
        }

        /// <summary>
        /// Checks whether a table exists within to be validated MSI.
        /// </summary>
        /// <param name="tablename">string - table name</param>
        /// <returns>bool - exists table</returns>
        public virtual bool ExistDatabaseTable(string tablename)
        {
            // The short-circuit keeps Database from being touched without a session. GetProducts
            // and HasInstallationSetInstance rely on this check before using _session.
            return ((_session != null) && _session.Database.Tables.Contains(tablename));
        }

        /// <summary>
        /// Returns all products defined within to be validated MSI.
        /// </summary>
        /// <returns>list of products extracted from XmlConfig table</returns>
        public virtual List<IsProduct> GetProducts()
        {
            // The list stays empty when there is no session or no XmlConfig table.
            List<IsProduct> isProducts = new List<IsProduct>();
            if (ExistDatabaseTable("XmlConfig"))
            {
                using (View view = _session.Database.OpenView("SELECT * FROM XmlConfig"))
                {
                    view.Execute();
                    foreach (Record rec in view)
                    {
                        // Format expands [Property] references in the column text.
                        string elementPath = _session.Format(rec["ElementPath"].ToString());
                        string verifyPath = _session.Format(rec["VerifyPath"].ToString());
                        isProducts.Add(new IsProduct(elementPath, verifyPath));
                    }

                    view.Close();
                }
            }
            return isProducts;
        }

        /// <summary>
        /// Is there a torneTec product that contains an installationsetinstance?
        /// </summary>
        /// <returns>bool - does exist</returns>
        public virtual bool HasInstallationSetInstance()
        {
            if (ExistDatabaseTable("File"))
            {
                using (View view = _session.Database.OpenView("SELECT * FROM File"))
                {
                    view.Execute();
                    foreach (Record rec in view)
                    {
                        // EndsWith here is case-sensitive. For a "short|long" FileName value it
                        // matches the long name at the end.
                        if (rec["FileName"].ToString().EndsWith("InstallationSetInstance.xml"))
                        {
                            // Returns at the first match.
                            view.Close();
                            return true;
                        }
                    }

                    view.Close();
                }
            }
            return false;
        }
    }
}
