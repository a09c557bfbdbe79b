// Stands in for the VistA access library (gov.va.medora.*), which can't be had here.
// A stand-in abstracts file has one abstract a line: extract type (1 new, 2 updated),
// date (yyyy-MM-dd), then the abstract's fields.
using System;
using System.Globalization;
using System.Linq;
using gov.va.medora.mdo.dao;
using gov.va.medora.mdo.dao.vista;
using gov.va.medora.utils;

namespace gov.va.medora.mdo.api
{
    public class ConnectionApi
    {
        public AbstractConnection MdoConnection;

        public ConnectionApi(DataSource dataSource)
        {
            MdoConnection = new VistaConnection(dataSource);
        }

        public void connect()
        {
            MdoConnection.connect();
        }

        public void disconnect()
        {
            MdoConnection.disconnect();
        }
    }

    public class UserApi
    {
        /// <summary>
        /// Signs the user on and returns the user's ID at the logon site;
        /// on a connection that isn't connected it signs nobody on and returns "".
        /// </summary>
        public string visit(AbstractConnection cxn, User user, string permission, bool setContext)
        {
            if (!cxn.IsConnected) return "";
            cxn.User = user;
            return user.LogonSiteUid;
        }
    }

    public class RegistriesApi
    {
        /// <summary>
        /// The lines of the given extract type dated from startDate through endDate, in file order.
        /// The two dates come in the current culture's format.
        /// </summary>
        public OncologyExtract getOncologyExtract(VistaConnection cxn, string startDate, string endDate, string type)
        {
            if (cxn.User == null) throw new InvalidOperationException("No user is signed on to " + cxn.DataSource.Source);
            DateTime start = DateTime.Parse(startDate), end = DateTime.Parse(endDate);
            return new OncologyExtract
            {
                Text = (from fields in TabFile.read(cxn.DataSource.Source)
                        let date = DateTime.ParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                        where fields[0] == type && date >= start && date <= end
                        select String.Join("\t", fields)).ToArray()
            };
        }
    }
}
