/*
 * Supplies CRM OrganizationService objects built from connection strings in the application
 * configuration. Instance lazily creates one shared service for the default name through
 * GetOrganizationProxy and returns that same object afterwards, while GetOrganizationProxy builds
 * a new service on each call.
 */
using System;
using System.Configuration;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;

namespace CrmWorkflowDependencies.Crm
{
    public sealed class XrmService : OrganizationService
    {
        private const string _defaultConnectionStringName = "CRM_SERVICE";

        private static object syncRoot = new Object();

        private static volatile OrganizationService instance;

        /// <summary>
        /// The private constructor stops other code from creating XrmService objects; the class is
        /// used through its static members.
        /// </summary>
        private XrmService() : base(string.Empty)
        {
        }

        /// <summary>
        /// 返回 OrganizationService 默认连接串的单例实例。
        /// </summary>
        public static OrganizationService Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the service exists,
                // the inner one stops two threads that both saw null from each building one, and
                // volatile publishes the finished reference.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = GetOrganizationProxy();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// 返回 OrganizationService 指定连接串的实例。
        /// </summary>
        /// <returns>Instantiated <see cref="OrganizationService"/> object.</returns>
        /// <param name="connectionStringName">Name of the connection string.</param>
        public static OrganizationService GetOrganizationProxy(string connectionStringName = null)
        {
            // A null or empty name falls back to CRM_SERVICE; a name missing from the
            // configuration throws ConfigurationErrorsException.
            var connName = string.IsNullOrEmpty(connectionStringName) ?
                _defaultConnectionStringName : connectionStringName;

            var connString = ConfigurationManager.ConnectionStrings[connName];

            if (connString == null)
                throw new ConfigurationErrorsException(
                    string.Format("connection string '{0}' not found", connName));

            var crmConn = CrmConnection.Parse(connString.ConnectionString);
            return new OrganizationService(crmConn);
        }
    }
}
