// Stand-in for Microsoft.Xrm.Client's CrmConnection: the Key=Value; pairs of a connection string,
// where Url names the organization file that the stand-in OrganizationService answers from.
using System.Data.Common;

namespace Microsoft.Xrm.Client
{
    public class CrmConnection
    {
        readonly DbConnectionStringBuilder values;

        CrmConnection(string connectionString)
        {
            values = new DbConnectionStringBuilder { ConnectionString = connectionString };
        }

        /// <summary>
        /// The organization file, relative to the current directory.
        /// </summary>
        public string Url
        {
            get { return (string)values["Url"]; }
        }

        public static CrmConnection Parse(string connectionString)
        {
            return new CrmConnection(connectionString);
        }
    }
}
