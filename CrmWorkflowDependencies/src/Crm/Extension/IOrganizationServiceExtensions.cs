/*
 * Adds extension methods on IOrganizationService that wrap common CRM SDK calls: retrieving a
 * record with all or chosen columns, following a lookup to its record, creating or updating a
 * plain-text note, running equality queries, changing state and status, and reading picklist
 * labels. The Find methods all funnel into the six-parameter FindMultipleRecords, which builds one
 * QueryExpression ordered by modifiedon. The wrappers around it choose whether to keep only the
 * newest match and whether to require an active record. SetStateActive and SetStateInactive check
 * the current status first and then go through SetStateDynamic. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmWorkflowDependencies.Crm.Extension
{
    public static class IOrganizationServiceExtensions
    {
        /// <summary>
        /// Fetches every column via ColumnSet(true); a call with only a name and an id binds here
        /// rather than to the params overload further down.
        /// </summary>
        public static Entity Retrieve(this IOrganizationService crmService,
            string entityTypeName, Guid entityId)
        {
            return crmService.Retrieve(entityTypeName, entityId, new ColumnSet(true));
        }

        /// <summary>
        /// Same all-columns fetch, with the logical name and id taken from the reference.
        /// </summary>
        public static Entity Retrieve(this IOrganizationService crmService,
            EntityReference entityRef)
        {
            return crmService.Retrieve(entityRef.LogicalName, entityRef.Id, new ColumnSet(true));
        }

        public static Entity Retrieve(this IOrganizationService crmService,
            Entity source, string referenceName)
        {
            // Returns null when the attribute is absent, holds null or anything other than an
            // EntityReference.
            var erf = (source.Contains(referenceName) ? source[referenceName] : null) as EntityReference;
            if (erf != null)
            {
                // Goes through the EntityReference overload, so the referenced record comes back
                // with all columns.
                return crmService.Retrieve(erf);
            }
            return null;
        }

        /// <summary>
        /// save note
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="id"></param>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        /// <param name="annotationid"></param>
        public static void SaveAnnotation(this IOrganizationService crm,
            string etn, Guid id, string subject, string text, Guid? annotationid = null)
        {
            // Builds the note in memory; objectid links it to the record named by etn and id, and
            // isdocument is false so it is saved as a text note rather than an attachment.
            var att = new Entity("annotation");

            att["subject"] = subject;
            att.Attributes.SetLookupValue("objectid", etn, id);
            att.Attributes.SetBooleanValue("isdocument", false);
            att["notetext"] = text;

            // A null or Guid.Empty id means create; any other id updates that existing note. For
            // example, annotationid = Guid.Empty adds a new note, while a known note id rewrites
            // its subject and text.
            if (annotationid.HasValue && annotationid.Value != Guid.Empty)
            {
                att.Id = annotationid.Value;
                crm.Update(att);
            }
            else
            {
                crm.Create(att);
            }
        }

        /// <summary>
        /// Retrieve CRM Entity
        /// </summary>
        /// <param name="crmService"></param>
        /// <param name="entityTypeName"></param>
        /// <param name="entityId"></param>
        /// <param name="attrs"></param>
        /// <returns></returns>
        public static Entity Retrieve(this IOrganizationService crmService,
            string entityTypeName, Guid entityId, params string[] attrs)
        {
            // Reached only when an empty array is passed explicitly, because a call with no
            // attribute names binds to the two-argument overload; either way all columns are
            // returned.
            if (attrs.Length == 0)
            {
                return crmService.Retrieve(entityTypeName, entityId, new ColumnSet(true));
            }

            var cols = new ColumnSet(attrs);
            return crmService.Retrieve(entityTypeName, entityId, cols);
        }

        /// <summary>
        /// retrieve entities by query
        /// </summary>
        /// <param name="crmService"></param>
        /// <param name="entityTypeName"></param>
        /// <param name="conditions"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        public static List<Entity> RetrieveMultiple(this IOrganizationService crmService,
            string entityTypeName, List<ConditionExpression> conditions, ColumnSet columns)
        {
            var query = new QueryExpression(entityTypeName);
            query.ColumnSet = columns;
            // Conditions go into the query's top-level filter, which ANDs them; a null or empty
            // list leaves the query unfiltered.
            if (conditions != null && conditions.Count > 0)
            {
                foreach (var cond in conditions)
                {
                    query.Criteria.AddCondition(cond);
                }
            }

            var request = new RetrieveMultipleRequest { Query = query };
            // No paging is set, so the list holds only what this single request returns.
            var response = (RetrieveMultipleResponse)crmService.Execute(request);
            return response.EntityCollection.Entities.ToList();
        }

        /// <summary>
        /// 更改状态
        /// </summary>
        /// <param name="service"></param>
        /// <param name="entityName"></param>
        /// <param name="id"></param>
        /// <param name="stateCode"></param>
        /// <param name="statusCode"></param>
        public static void SetStateDynamic(this IOrganizationService service, string entityName, Guid id, int stateCode, int statusCode)
        {
            // State and Status must form a combination the entity accepts, or the server rejects
            // the request.
            var req = new SetStateRequest
            {
                EntityMoniker = new EntityReference(entityName, id),
                State = new OptionSetValue(stateCode),
                Status = new OptionSetValue(statusCode)
            };

            service.Execute(req);
        }

        public static void SetStateActive(this IOrganizationService service, Entity entity, int statuscode = 1)
        {
            // Only the status is compared. With the default 1, a record already at status 1 sends
            // nothing; a record at status 2 is moved to state 0, status 1.
            if (entity.Attributes.GetStatusValue() != statuscode)
            {
                service.SetStateDynamic(entity.LogicalName, entity.Id, 0, statuscode);
            }
        }

        public static void SetStateInactive(this IOrganizationService service, Entity entity, int statuscode = 2)
        {
            // Mirrors SetStateActive with state 1 and default status 2; a record already at the
            // given status is left as it is.
            if (entity.Attributes.GetStatusValue() != statuscode)
            {
                service.SetStateDynamic(entity.LogicalName, entity.Id, 1, statuscode);
            }
        }

        public static IDictionary<int, string> GetPicklistValues(this IOrganizationService service, string entityName, string attrName)
        {
            var dict = new Dictionary<int, string>();

            var req = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attrName,
            };
            var resp = (RetrieveAttributeResponse)service.Execute(req);
            // The cast throws InvalidCastException when the attribute's metadata is not
            // PicklistAttributeMetadata, as for a two-option or status field.
            var mtd = (PicklistAttributeMetadata)resp.AttributeMetadata;

            for (var i = 0; i < mtd.OptionSet.Options.Count; i++)
            {
                // Each option's integer value maps to the first entry of its LocalizedLabels,
                // which is not picked by language.
                dict.Add(mtd.OptionSet.Options[i].Value.Value,
                    mtd.OptionSet.Options[i].Label.LocalizedLabels[0].Label);
            }

            return dict;
        }

        /// <summary>
        /// Find CRM Entities by field value, return the latest record
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Entity FindActiveRecordByField(this IOrganizationService crm, string etn, string fieldname, Object value)
        {
            // topOne and onlyActive are both true, so this yields the most recently modified
            // active match, or null when none exists.
            var list = FindMultipleRecords(crm, etn, fieldname, value, true, true);
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Find CRM Entities by field value, return the latest record
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Entity FindRecordByField(this IOrganizationService crm, string etn, string fieldname, Object value)
        {
            // Same as FindActiveRecordByField but without the statecode filter, so an inactive
            // record can be returned.
            var list = FindMultipleRecords(crm, etn, fieldname, value, true, false);
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Find CRM Entities by GUID, return the latest record
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Entity FindRecord(this IOrganizationService crm, string etn, Guid id)
        {
            // The key field is the entity name plus "id"; for etn "account" the query matches on
            // accountid.
            var list = FindMultipleRecords(crm, etn, etn + "id", id, true, false);
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Find CRM Entities by field value
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DataCollection<Entity> FindMultipleRecords(this IOrganizationService crm, string etn, string fieldname, Object value)
        {
            // Passes topOne false, so every match is returned, newest first, and onlyActive stays
            // false.
            return FindMultipleRecords(crm, etn, fieldname, value, false);
        }

        /// <summary>
        /// Find CRM Entities by field value
        /// </summary>
        /// <param name="crm"></param>
        /// <param name="etn"></param>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        /// <param name="topOne"></param> 返回最近修改的1条
        /// <param name="onlyActive"></param>
        /// <returns></returns>
        public static DataCollection<Entity> FindMultipleRecords(this IOrganizationService crm, string etn, string fieldname, Object value,
            bool topOne = true, bool onlyActive = false)
        {
            // All columns are returned; the equality condition and any statecode condition are
            // ANDed.
            var query = new QueryExpression(etn) { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition(fieldname, ConditionOperator.Equal, value);
            // The descending modifiedon order is what makes the single row kept by topOne the
            // latest one.
            query.AddOrder("modifiedon", OrderType.Descending);
            // A page size of 1 on page 1 limits the result to that newest row.
            if (topOne)
                query.PageInfo = new PagingInfo { Count = 1, PageNumber = 1 };

            // salesorderdetail is exempt, so for it onlyActive adds no filter; for other entities
            // statecode 0 is treated as active.
            if (onlyActive && !new[] { "salesorderdetail" }.Contains(etn))
            {
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Active
            }

            return crm.RetrieveMultiple(query).Entities;
        }
    }
}
