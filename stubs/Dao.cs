// Stands in for the VistA access library (gov.va.medora.*), which can't be had here:
// a connection to a site is its local abstracts file in place of its VistA server.
using System.IO;
using gov.va.medora.mdo;

namespace gov.va.medora.mdo.dao
{
    public abstract class AbstractConnection
    {
        public DataSource DataSource;
        public bool IsConnected;
        /// <summary>
        /// Who is signed on; nobody while null.
        /// </summary>
        public User User;

        public abstract void connect();

        public virtual void disconnect()
        {
            IsConnected = false;
            User = null;
        }
    }
}

namespace gov.va.medora.mdo.dao.vista
{
    public class VistaConnection : gov.va.medora.mdo.dao.AbstractConnection
    {
        public VistaConnection(DataSource dataSource)
        {
            DataSource = dataSource;
        }

        /// <summary>
        /// Connected when the site's abstracts file is there.
        /// </summary>
        public override void connect()
        {
            IsConnected = File.Exists(DataSource.Source);
        }
    }
}
