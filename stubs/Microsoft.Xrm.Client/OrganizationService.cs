// Stand-in for Microsoft.Xrm.Client's OrganizationService and for the CRM server behind it: loads
// an organization (entity and attribute metadata, records) from the XML file that the connection
// names, and answers the requests the library makes from it and from what has been written to it
// since, in memory. organization.xml beside this file shows the format.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    public class OrganizationService : IOrganizationService
    {
        readonly List<EntityMetadata> entities = new List<EntityMetadata>();
        readonly List<AttributeMetadata> attributes = new List<AttributeMetadata>();
        readonly List<Entity> records = new List<Entity>();

        public OrganizationService(string connectionStringName)
            : this(CrmConnection.Parse(ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString))
        {
        }

        public OrganizationService(CrmConnection connection)
        {
            // The connection's Url is opened as a local XML file, not as a server address that the
            // CRM service would call.
            var organization = XElement.Load(connection.Url);
            foreach (var e in organization.Elements("entity"))
            {
                var entity = new EntityMetadata
                {
                    LogicalName = (string)e.Attribute("logicalname"),
                    MetadataId = (Guid?)e.Attribute("metadataid"),
                    DisplayName = ToLabel((string)e.Attribute("displayname"))
                };
                typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(entity, (int?)e.Attribute("objecttypecode"));
                entities.Add(entity);
                attributes.AddRange(e.Elements("attribute").Select(a => ToAttribute(a, entity.LogicalName)));
            }
            foreach (var r in organization.Elements("record"))
            {
                var record = new Entity((string)r.Attribute("logicalname"), (Guid?)r.Attribute("id") ?? Guid.NewGuid());
                foreach (var field in r.Elements("field"))
                    record[(string)field.Attribute("name")] = ToValue(field);
                Add(record);
            }
        }

        static Label ToLabel(string text)
        {
            // Label(text, lcid) would leave UserLocalizedLabel null, and the library reads it.
            if (text == null)
                return new Label();
            var label = new LocalizedLabel(text, 1033);
            return new Label(label, new[] { label });
        }

        static AttributeMetadata ToAttribute(XElement a, string entityName)
        {
            var options = new OptionSetMetadata(new OptionMetadataCollection(a.Elements("option")
                .Select(o => new OptionMetadata(ToLabel((string)o.Attribute("label")), (int)o.Attribute("value"))).ToList()));
            AttributeMetadata attribute;
            switch ((string)a.Attribute("type"))
            {
                case "status":
                    attribute = new StatusAttributeMetadata { OptionSet = options };
                    break;
                case "picklist":
                    attribute = new PicklistAttributeMetadata { OptionSet = options };
                    break;
                default:
                    attribute = new AttributeMetadata();
                    break;
            }
            attribute.LogicalName = (string)a.Attribute("logicalname");
            attribute.MetadataId = (Guid?)a.Attribute("metadataid");
            attribute.DisplayName = ToLabel((string)a.Attribute("displayname"));
            typeof(AttributeMetadata).GetProperty("EntityLogicalName").SetValue(attribute, entityName);
            return attribute;
        }

        static object ToValue(XElement field)
        {
            switch ((string)field.Attribute("type"))
            {
                case null:
                case "string": return field.Value;
                case "int": return (int)field;
                case "bool": return (bool)field;
                case "guid": return (Guid)field;
                case "datetime": return ((DateTime)field).ToUniversalTime();
                case "optionset": return new OptionSetValue((int)field);
                case "lookup": return new EntityReference((string)field.Attribute("entity"), (Guid)field);
                default: throw new NotSupportedException("field type " + field.Attribute("type").Value);
            }
        }

        /// <summary>
        /// Every record holds its own id as "entityname" + "id", and statecode 0 and statuscode 1
        /// unless it has others.
        /// </summary>
        void Add(Entity record)
        {
            record[record.LogicalName + "id"] = record.Id;
            if (!record.Contains("statecode"))
                record["statecode"] = new OptionSetValue(0);
            if (!record.Contains("statuscode"))
                record["statuscode"] = new OptionSetValue(1);
            records.Add(record);
        }

        Entity Find(string entityName, Guid id)
        {
            // A missing record makes Single throw InvalidOperationException, where the CRM service
            // answers with a FaultException; both Retrieve and Update reach this.
            return records.Single(r => r.LogicalName == entityName && r.Id == id);
        }

        /// <summary>
        /// A copy of the record with the columns asked for and its id; no column set asks for none.
        /// </summary>
        static Entity Project(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var a in record.Attributes.Where(a => a.Key == record.LogicalName + "id" ||
                columns != null && (columns.AllColumns || columns.Columns.Contains(a.Key))))
                copy[a.Key] = a.Value;
            return copy;
        }

        /// <summary>
        /// Option sets and lookups are compared by their number and id.
        /// </summary>
        static object Plain(object value)
        {
            if (value is OptionSetValue)
                return ((OptionSetValue)value).Value;
            if (value is EntityReference)
                return ((EntityReference)value).Id;
            return value;
        }

        bool Matches(Entity record, ConditionExpression condition)
        {
            // Only Equal is supported here; the CRM service also evaluates operators such as
            // NotEqual, In and Like.
            if (condition.Operator != ConditionOperator.Equal)
                throw new NotSupportedException("condition operator " + condition.Operator);
            var stored = Plain(record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null);
            var value = Plain(condition.Values[0]);
            // An entity's logical name (such as workflow.primaryentity) also matches its object type code.
            return Equals(stored, value) || stored is string && value is int &&
                entities.Any(e => e.LogicalName == (string)stored && e.ObjectTypeCode == (int)value);
        }

        EntityCollection Select(string entityName, IEnumerable<ConditionExpression> conditions, ColumnSet columns,
            IEnumerable<OrderExpression> orders, PagingInfo page)
        {
            var found = records.Where(r => r.LogicalName == entityName && conditions.All(c => Matches(r, c)));
            // The sort is stable, so sorting by the last order first leaves the first order leading.
            foreach (var order in orders.Reverse())
            {
                Func<Entity, object> key = r => Plain(r.Contains(order.AttributeName) ? r[order.AttributeName] : null);
                found = order.OrderType == OrderType.Ascending ? found.OrderBy(key) : found.OrderByDescending(key);
            }
            // Only the page size is honoured here; PageNumber and PagingCookie are ignored, so
            // each query gets the first page, unlike the CRM service.
            if (page != null && page.Count > 0)
                found = found.Take(page.Count);
            return new EntityCollection(found.Select(r => Project(r, columns)).ToList()) { EntityName = entityName };
        }

        EntityCollection Dependencies(string side, Guid objectId, int componentType)
        {
            return Select("dependency", new[]
            {
                new ConditionExpression(side + "objectid", ConditionOperator.Equal, objectId),
                new ConditionExpression(side + "type", ConditionOperator.Equal, componentType)
            }, new ColumnSet(true), new OrderExpression[0], null);
        }

        static OrganizationResponse Respond(OrganizationResponse response, string name, object value)
        {
            response.Results[name] = value;
            return response;
        }

        public Guid Create(Entity entity)
        {
            var record = Project(entity, new ColumnSet(true));
            if (record.Id == Guid.Empty)
                record.Id = Guid.NewGuid();
            record["modifiedon"] = DateTime.UtcNow;
            Add(record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var record = Find(entity.LogicalName, entity.Id);
            foreach (var a in entity.Attributes)
                record[a.Key] = a.Value;
            record["modifiedon"] = DateTime.UtcNow;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression != null)
            {
                if (expression.Criteria.FilterOperator != LogicalOperator.And)
                    throw new NotSupportedException("filter operator " + expression.Criteria.FilterOperator);
                // Nested filters in Criteria.Filters and any LinkEntities are ignored here, while
                // the CRM service applies them to the results.
                return Select(expression.EntityName, expression.Criteria.Conditions, expression.ColumnSet, expression.Orders, expression.PageInfo);
            }
            var byAttribute = query as QueryByAttribute;
            if (byAttribute != null)
            {
                var conditions = byAttribute.Attributes.Select((name, i) => new ConditionExpression(name, ConditionOperator.Equal, byAttribute.Values[i]));
                return Select(byAttribute.EntityName, conditions, byAttribute.ColumnSet, byAttribute.Orders, byAttribute.PageInfo);
            }
            throw new NotSupportedException(query.GetType().Name);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var multiple = request as RetrieveMultipleRequest;
            if (multiple != null)
                return Respond(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple(multiple.Query));
            var entity = request as RetrieveEntityRequest;
            if (entity != null)
                return Respond(new RetrieveEntityResponse(), "EntityMetadata", entities.Single(e =>
                    string.IsNullOrEmpty(entity.LogicalName) ? e.MetadataId == entity.MetadataId : e.LogicalName == entity.LogicalName));
            var attribute = request as RetrieveAttributeRequest;
            if (attribute != null)
                return Respond(new RetrieveAttributeResponse(), "AttributeMetadata", attributes.Single(a =>
                    string.IsNullOrEmpty(attribute.LogicalName) ? a.MetadataId == attribute.MetadataId
                        : a.EntityLogicalName == attribute.EntityLogicalName && a.LogicalName == attribute.LogicalName));
            var state = request as SetStateRequest;
            if (state != null)
            {
                Update(new Entity(state.EntityMoniker.LogicalName, state.EntityMoniker.Id) { ["statecode"] = state.State, ["statuscode"] = state.Status });
                return new SetStateResponse();
            }
            var required = request as RetrieveRequiredComponentsRequest;
            if (required != null)
                return Respond(new RetrieveRequiredComponentsResponse(), "EntityCollection", Dependencies("dependentcomponent", required.ObjectId, required.ComponentType));
            var dependent = request as RetrieveDependentComponentsRequest;
            if (dependent != null)
                return Respond(new RetrieveDependentComponentsResponse(), "EntityCollection", Dependencies("requiredcomponent", dependent.ObjectId, dependent.ComponentType));
            var forDelete = request as RetrieveDependenciesForDeleteRequest;
            if (forDelete != null)
                return Respond(new RetrieveDependenciesForDeleteResponse(), "EntityCollection", Dependencies("requiredcomponent", forDelete.ObjectId, forDelete.ComponentType));
            // Any other request throws NotSupportedException here; the CRM service executes the
            // full set of SDK messages.
            throw new NotSupportedException(request.RequestName ?? request.GetType().Name);
        }

        public void Delete(string entityName, Guid id)
        {
            // Delete, Associate and Disassociate all throw here, whereas the CRM service removes
            // the record or adds and removes the relationship links.
            throw new NotSupportedException("Delete");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }
    }
}
