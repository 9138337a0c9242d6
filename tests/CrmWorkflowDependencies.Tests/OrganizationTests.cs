/*
 * Runs the Crm extension methods against the sample organization reached through the CRM_SERVICE
 * connection setting. The tests cover finding records by field, retrieving records and following
 * lookups, saving notes, changing state, reading option labels, and querying solution components
 * and dependencies. Two of the tests write to the organization: one saves notes and one changes
 * account state. Each test checks its result by reading the records back.
 */
using System;
using System.Configuration;
using System.Linq;
using CrmWorkflowDependencies.Crm;
using CrmWorkflowDependencies.Crm.Extension;
using CrmWorkflowDependencies.Dependencies;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmWorkflowDependencies.Tests
{
    /// <summary>
    /// The library's calls on the sample organization; each test gets a fresh copy of it.
    /// </summary>
    public class OrganizationTests
    {
        /// <summary>
        /// These are fixed ids of records the sample data must contain. Two accounts share the name
        /// Fabrikam and differ only in state.
        /// </summary>
        static readonly Guid OrderCreated = new Guid("33333333-0000-0000-0000-000000000001");
        static readonly Guid ActiveFabrikam = new Guid("66666666-0000-0000-0000-000000000001");
        static readonly Guid InactiveFabrikam = new Guid("66666666-0000-0000-0000-000000000002");
        static readonly Guid Order = new Guid("77777777-0000-0000-0000-000000000001");

        /// <summary>
        /// xUnit builds a new class instance for each test, so every test opens its own proxy.
        /// </summary>
        readonly IOrganizationService crm = XrmService.GetOrganizationProxy("CRM_SERVICE");

        [Fact]
        public void ConnectionComesFromConfiguration()
        {
            Assert.Equal("Order created", XrmService.Instance.FindRecord("workflow", OrderCreated)["name"]);
            // An unknown connection name throws instead of returning null.
            Assert.Throws<ConfigurationErrorsException>(() => XrmService.GetOrganizationProxy("MISSING"));
        }

        [Fact]
        public void RecordsAreRead()
        {
            // Both Fabrikam accounts match the name. The unfiltered lookup returns the inactive
            // one, while the active lookup skips it.
            Assert.Equal(InactiveFabrikam, crm.FindRecordByField("account", "name", "Fabrikam").Id);
            Assert.Equal(ActiveFabrikam, crm.FindActiveRecordByField("account", "name", "Fabrikam").Id);
            Assert.Null(crm.FindRecordByField("account", "name", "Northwind"));

            var order = crm.Retrieve("salesorder", Order, "name");
            Assert.Equal("Order 1001", order["name"]);
            // Passing column names limits the result to those columns, so prioritycode is absent.
            Assert.False(order.Contains("prioritycode"));
            // This order holds only name, so following customerid yields null.
            Assert.Null(crm.Retrieve(order, "customerid"));
            // Retrieved without a column list, the order does carry customerid, which resolves to
            // the active account.
            Assert.Equal(ActiveFabrikam, crm.Retrieve(crm.Retrieve("salesorder", Order), "customerid").Id);
        }

        [Fact]
        public void NoteIsCreatedThenUpdated()
        {
            crm.SaveAnnotation("salesorder", Order, "Delivery", "Ship on Monday");
            var note = crm.FindRecordByField("annotation", "subject", "Delivery");
            Assert.Equal(Order, ((EntityReference)note["objectid"]).Id);
            Assert.Equal(false, note["isdocument"]);

            // Passing the existing note id updates that note. The Single call below proves no
            // second note was created.
            crm.SaveAnnotation("salesorder", Order, "Delivery", "Ship on Tuesday", note.Id);

            Assert.Equal("Ship on Tuesday", crm.FindMultipleRecords("annotation", "subject", "Delivery").Single()["notetext"]);
        }

        [Fact]
        public void StateIsChangedUnlessStatusMatches()
        {
            crm.SetStateInactive(crm.Retrieve("account", ActiveFabrikam));
            var account = crm.Retrieve("account", ActiveFabrikam);
            Assert.Equal(1, account.GetAttributeValue<OptionSetValue>("statecode").Value);
            // Going inactive here gives statecode 1 and status 2.
            Assert.Equal(2, account.Attributes.GetStatusValue());

            // The entity handed in already says active, so no request is sent.
            crm.SetStateActive(new Entity("account", ActiveFabrikam) { ["statuscode"] = new OptionSetValue(1) });
            Assert.Equal(2, crm.Retrieve("account", ActiveFabrikam).Attributes.GetStatusValue());

            // This entity still says status 2, so a request is sent and the status returns to 1.
            crm.SetStateActive(account);
            Assert.Equal(1, crm.Retrieve("account", ActiveFabrikam).Attributes.GetStatusValue());
        }

        [Fact]
        public void OptionLabelsAreRead()
        {
            // Labels are keyed by option value.
            Assert.Equal("High", crm.GetPicklistValues("salesorder", "prioritycode")[1]);
            Assert.Equal("Complete", crm.GetStatusValueLabels("salesorder", "statuscode")[100001]);
            // Asking for status labels on an attribute that is not a status attribute throws.
            Assert.Throws<DependenciesException>(() => crm.GetStatusValueLabels("salesorder", "prioritycode"));
        }

        [Fact]
        public void ComponentsAndDependenciesAreQueried()
        {
            // The results are sorted because the order they come back in is not asserted.
            Assert.Equal(new int?[] { 1, 2, 2, 29 }, crm.RetrieveRequiredComponents(OrderCreated)
                .Select(d => d.Attributes.GetPicklistValue("requiredcomponenttype")).OrderBy(t => t));
            var account = new Guid("11111111-0000-0000-0000-000000000001");
            // Only the Order created workflow depends on the account entity.
            Assert.Equal(OrderCreated, crm.RetrieveDependenciesForDelete(account, componenttype.Entity).Single()["dependentcomponentobjectid"]);
            Assert.Equal(new Guid("55555555-0000-0000-0000-000000000002"), crm.RetrieveWorkflowSolutionComponent(OrderCreated).Id);
        }

        [Fact]
        public void XamlIsRequiredToReadWorkflow()
        {
            var workflow = new Vertex(OrderCreated, "Order created") { Type = componenttype.Workflow };
            // The vertex is built in memory with only an id, name and type, so reading its
            // set-state steps throws.
            Assert.Throws<DependenciesException>(() => workflow.XamlRetrieveSetState());
        }
    }
}
