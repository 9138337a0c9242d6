/*
 * Turns Dynamics CRM metadata and solution-dependency records into Vertex objects for a dependency
 * graph, and wraps the SDK requests that fetch them. Dependency rows from
 * RetrieveRequiredComponents, RetrieveDependencies and the related queries go to BuildVertexFrom.
 * It reads a type code and an object id from the row. Depending on that type, it then queries the
 * workflow record or the entity and attribute metadata to build a labelled vertex. The
 * componenttype enum supplies the integer codes sent in the component requests. The methods are
 * stateless extensions on IOrganizationService and issue their queries through Execute or
 * RetrieveMultiple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrmWorkflowDependencies.Crm.Extension;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

// ReSharper disable once CheckNamespace
namespace CrmWorkflowDependencies.Dependencies
{
	/// <summary>
	/// Values are cast to int for the ComponentType of SDK requests and for the componenttype
	/// filter of solutioncomponent queries. A dependency row's type picklist is cast back to this
	/// enum in BuildVertexFrom, so a code with no member still converts and falls to the default
	/// vertex case.
	/// </summary>
	public enum componenttype {
		[System.Runtime.Serialization.EnumMember()] Entity = 1,
		[System.Runtime.Serialization.EnumMember()] Attribute = 2,
		[System.Runtime.Serialization.EnumMember()] Relationship = 3,
		[System.Runtime.Serialization.EnumMember()] AttributePicklistValue = 4,
		[System.Runtime.Serialization.EnumMember()] AttributeLookupValue = 5,
		[System.Runtime.Serialization.EnumMember()] ViewAttribute = 6,
		[System.Runtime.Serialization.EnumMember()] LocalizedLabel = 7,
		[System.Runtime.Serialization.EnumMember()] RelationshipExtraCondition = 8,
		[System.Runtime.Serialization.EnumMember()] OptionSet = 9,
		[System.Runtime.Serialization.EnumMember()] EntityRelationship = 10,
		[System.Runtime.Serialization.EnumMember()] EntityRelationshipRole = 11,
		[System.Runtime.Serialization.EnumMember()] EntityRelationshipRelationships = 12,
		[System.Runtime.Serialization.EnumMember()] ManagedProperty = 13,
		[System.Runtime.Serialization.EnumMember()] Role = 20,
		[System.Runtime.Serialization.EnumMember()] RolePrivilege = 21,
		[System.Runtime.Serialization.EnumMember()] DisplayString = 22,
		[System.Runtime.Serialization.EnumMember()] DisplayStringMap = 23,
		[System.Runtime.Serialization.EnumMember()] Form = 24,
		[System.Runtime.Serialization.EnumMember()] Organization = 25,
		[System.Runtime.Serialization.EnumMember()] SavedQuery = 26,
		[System.Runtime.Serialization.EnumMember()] Workflow = 29,
		[System.Runtime.Serialization.EnumMember()] Report = 31,
		[System.Runtime.Serialization.EnumMember()] ReportEntity = 32,
		[System.Runtime.Serialization.EnumMember()] ReportCategory = 33,
		[System.Runtime.Serialization.EnumMember()] ReportVisibility = 34,
		[System.Runtime.Serialization.EnumMember()] Attachment = 35,
		[System.Runtime.Serialization.EnumMember()] EmailTemplate = 36,
		[System.Runtime.Serialization.EnumMember()] ContractTemplate = 37,
		[System.Runtime.Serialization.EnumMember()] KBArticleTemplate = 38,
		[System.Runtime.Serialization.EnumMember()] MailMergeTemplate = 39,
		[System.Runtime.Serialization.EnumMember()] DuplicateRule = 44,
		[System.Runtime.Serialization.EnumMember()] DuplicateRuleCondition = 45,
		[System.Runtime.Serialization.EnumMember()] EntityMap = 46,
		[System.Runtime.Serialization.EnumMember()] AttributeMap = 47,
		[System.Runtime.Serialization.EnumMember()] RibbonCommand = 48,
		[System.Runtime.Serialization.EnumMember()] RibbonContextGroup = 49,
		[System.Runtime.Serialization.EnumMember()] RibbonCustomization = 50,
		[System.Runtime.Serialization.EnumMember()] RibbonRule = 52,
		[System.Runtime.Serialization.EnumMember()] RibbonTabToCommandMap = 53,
		[System.Runtime.Serialization.EnumMember()] RibbonDiff = 55,
		[System.Runtime.Serialization.EnumMember()] SavedQueryVisualization = 59,
		[System.Runtime.Serialization.EnumMember()] SystemForm = 60,
		[System.Runtime.Serialization.EnumMember()] WebResource = 61,
		[System.Runtime.Serialization.EnumMember()] SiteMap = 62,
		[System.Runtime.Serialization.EnumMember()] ConnectionRole = 63,
		[System.Runtime.Serialization.EnumMember()] FieldSecurityProfile = 70,
		[System.Runtime.Serialization.EnumMember()] FieldPermission = 71,
		[System.Runtime.Serialization.EnumMember()] PluginType = 90,
		[System.Runtime.Serialization.EnumMember()] PluginAssembly = 91,
		[System.Runtime.Serialization.EnumMember()] SDKMessageProcessingStep = 92,
		[System.Runtime.Serialization.EnumMember()] SDKMessageProcessingStepImage = 93,
		[System.Runtime.Serialization.EnumMember()] ServiceEndpoint = 95,
		[System.Runtime.Serialization.EnumMember()] WorkflowLabel = 10000,
	}

	public static class DependenciesExts
	{
		/// <summary>
		/// Maps each option value of a status attribute to its label in the user's language, using
		/// a fixed placeholder when an option has no user-localized label; for example, options 1
		/// and 2 give a two-entry dictionary keyed 1 and 2. The attribute must be a status
		/// attribute with at least one option, otherwise a DependenciesException is thrown. A
		/// repeated option value would make Dictionary.Add throw.
		/// </summary>
		public static Dictionary<int, string> GetStatusValueLabels(this IOrganizationService crm, string entityname, string picklistAttributeName)
		{
			var res = (RetrieveAttributeResponse)crm.Execute(new RetrieveAttributeRequest {
				EntityLogicalName = entityname,
				LogicalName = picklistAttributeName
			});
			DependenciesException.ThrowIf(!(res.AttributeMetadata is StatusAttributeMetadata), "rar.AttributeMetadata must be typeof StatusAttributeMetadata");
			var sam = (StatusAttributeMetadata)res.AttributeMetadata;
			DependenciesException.ThrowIf(sam.OptionSet == null, "sam.OptionSet must be not null");
			DependenciesException.ThrowIf(sam.OptionSet.Options.Count == 0, "there is not options in {0}", picklistAttributeName);
			var result = new Dictionary<int, string>();
			foreach (var op in sam.OptionSet.Options) {
				result.Add(op.Value.Value, op.Label.UserLocalizedLabel != null ? op.Label.UserLocalizedLabel.Label : "без метки");
			}
			return result;
		}

		/// <summary>
		/// Looks the entity up by logical name when one is given and by metadata id otherwise, so a
		/// caller passing a null or empty name must supply metadataid or the cast to Guid throws.
		/// The vertex is keyed by logical name and labelled with the user-localized display name,
		/// falling back to the logical name when the display name or its user-localized label is
		/// missing.
		/// </summary>
		public static Vertex GetEntityVertex(this IOrganizationService crm, string logicalname, Guid? metadataid)
		{
			RetrieveEntityResponse resp;
			if (string.IsNullOrEmpty(logicalname)) {
				var rq = new RetrieveEntityRequest {
					MetadataId = (Guid)metadataid
				};
				resp = (RetrieveEntityResponse)crm.Execute(rq);
			} else {
				var rqe = new RetrieveEntityRequest {
					LogicalName = logicalname
				};
				resp = (RetrieveEntityResponse)crm.Execute(rqe);
			}
			return new Vertex(resp.EntityMetadata.LogicalName, resp.EntityMetadata.DisplayName != null && resp.EntityMetadata.DisplayName.UserLocalizedLabel != null ? resp.EntityMetadata.DisplayName.UserLocalizedLabel.Label : resp.EntityMetadata.LogicalName) {
				Type = componenttype.Entity
			};
		}

		/// <summary>
		/// Copies one record attribute into the vertex's Properties. A missing attribute is
		/// skipped, and a bool is stored only when true, so false flags leave no key. Any other
		/// value, such as a xaml string, is stored as it is and replaces an earlier value under the
		/// same name.
		/// </summary>
		private static void AddPropertyIfTrue(this Vertex v, Entity e, string propname)
		{
			if (e.Contains(propname)) {
				if (e[propname] is bool) {
					if ((bool) e[propname]) {
						v.Properties[propname] = true;
					}
				} else {
					v.Properties[propname] = e[propname];
				}
			}
		}
		/// <summary>
		/// Builds a vertex for one side of a dependency row, where dependencytype is the attribute
		/// prefix; for example, "requiredcomponent" reads "requiredcomponenttype" and
		/// "requiredcomponentobjectid". Workflows become vertices keyed by record id, with trigger
		/// flags and definition copied as properties. Entities and attributes are resolved through
		/// metadata, and any other type gets a vertex whose label is just the object id.
		/// </summary>
		public static Vertex BuildVertexFrom(this IOrganizationService crm, Entity dependency, string dependencytype)
		{

			// The picklist value is cast straight to componenttype, so an unknown code reaches the
			// default case rather than failing here.
			var type = (componenttype) dependency.Attributes.GetPicklistValue(dependencytype + "type");

			// The cast needs the objectid attribute to be present and to hold a Guid; a missing
			// key throws.
			var oid = (Guid) dependency.Attributes[dependencytype + "objectid"];

			Vertex result;
			switch (type) {
				case componenttype.Workflow:
					// Only name is read directly; the other attributes pass through
					// AddPropertyIfTrue, which tolerates their absence.
					var wf = crm.FindRecord("workflow", oid);
					result = new Vertex(wf.Id, (string) wf["name"]);
					result.AddPropertyIfTrue(wf, "triggeroncreate");
					result.AddPropertyIfTrue(wf, "triggerondelete");
					result.AddPropertyIfTrue(wf, "triggeronupdateattributelist");
					result.AddPropertyIfTrue(wf, "ondemand");
					result.AddPropertyIfTrue(wf, "subprocess");
					result.AddPropertyIfTrue(wf, "xaml");
					result.AddPropertyIfTrue(wf, "primaryentity");
					break;

				case componenttype.Entity:
					// For an entity component the object id is passed as the metadata id with a
					// null name, so GetEntityVertex takes its lookup-by-id branch.
					result = crm.GetEntityVertex(null, oid);
					break;

				case componenttype.Attribute:
					// The attribute's object id is looked up as attribute metadata, and its owning
					// entity is then fetched by logical name so the VertexProperty can be attached
					// to that entity's vertex.
					var attrmetadata = (RetrieveAttributeResponse) crm.Execute(new RetrieveAttributeRequest { MetadataId = oid });
					var ev = crm.GetEntityVertex(attrmetadata.AttributeMetadata.EntityLogicalName, null);
					// The attribute label falls back to its logical name when no user-localized
					// label exists.
					if (attrmetadata.AttributeMetadata.DisplayName.UserLocalizedLabel != null) {
						result = new VertexProperty(ev, attrmetadata.AttributeMetadata.LogicalName, attrmetadata.AttributeMetadata.DisplayName.UserLocalizedLabel.Label);
					} else {
						result = new VertexProperty(ev, attrmetadata.AttributeMetadata.LogicalName, attrmetadata.AttributeMetadata.LogicalName);
					}
					break;
				default:
					result = new Vertex(oid, oid.ToString());
					break;
			}
			// Type is set after the switch, so every branch ends with the row's own type; the
			// attribute case is typed Attribute even though its owning entity vertex is typed
			// Entity.
			result.Type = type;
			return result;
		}

		/// <summary>
		/// Finds the solutioncomponent row for one object and type. Passing Guid.Empty as
		/// solutionid drops the solution filter, so a row from any solution can match. The
		/// conditions are combined with AND, only the first returned row is kept, and null comes
		/// back when none match.
		/// </summary>
		public static Entity RetrieveSolutionComponent(this IOrganizationService crm, Guid solutionid, Guid oid, componenttype type)
		{
			var qa = new QueryByAttribute("solutioncomponent");
			if (solutionid != Guid.Empty) {
				qa.AddAttributeValue("solutionid", solutionid);
			}

			qa.AddAttributeValue("componenttype", (int) type);
			qa.AddAttributeValue("objectid", oid);
			return crm.RetrieveMultiple(qa).Entities.FirstOrDefault();
		}

		/// <summary>
		/// Guid.Empty turns off the solution filter, so the workflow's component row is searched
		/// without regard to solution.
		/// </summary>
		public static Entity RetrieveWorkflowSolutionComponent(this IOrganizationService crm, Guid wfid)
		{
			return crm.RetrieveSolutionComponent(Guid.Empty, wfid, componenttype.Workflow);
		}

		public static Entity RetrieveWorkflowSolutionComponent(this IOrganizationService crm, Guid solutionid, Guid wfid)
		{
			return crm.RetrieveSolutionComponent(solutionid, wfid, componenttype.Workflow);
		}

		/// <summary>
		///     Возвращает коллекцию компонентов, необходимых для объекта. componenttype = объект определённого типа {
		///     <paramref
		///         name="type" />
		///     }
		/// </summary>
		/// <param name="crm">crm</param>
		/// <param name="workflowid">id объекта</param>
		/// <param name="type">тип</param>
		public static DataCollection<Entity> RetrieveRequiredComponents(this IOrganizationService crm, Guid workflowid, componenttype type)
		{
			// https://msdn.microsoft.com/en-us/library/gg309398.aspx?f=255&MSPPError=-2147217396
			var request = new RetrieveRequiredComponentsRequest {
				ObjectId = workflowid,
				ComponentType = (int) type
			};
			// The dependency rows from the response are returned as they are, without copying or
			// filtering.
			var response = (RetrieveRequiredComponentsResponse) crm.Execute(request);
			return response.EntityCollection.Entities;
		}

		/// <summary>
		///     Возвращает коллекцию компонентов, необходимых для workflow
		/// </summary>
		/// <param name="crm">crm</param>
		/// <param name="workflowid">id workflow</param>
		public static DataCollection<Entity> RetrieveRequiredComponents(this IOrganizationService crm, Guid workflowid)
		{
			// Sends the same request as the typed overload, with the type fixed to Workflow.
			var request = new RetrieveRequiredComponentsRequest {
				ObjectId = workflowid,
				ComponentType = (int) componenttype.Workflow
			};
			var response = (RetrieveRequiredComponentsResponse) crm.Execute(request);
			return response.EntityCollection.Entities;
		}

		/// <summary>
		///     Возвращает коллекцию workflows, зависимых от указанного
		/// </summary>
		/// <param name="crm">crm</param>
		/// <param name="workflowid">id workflow</param>
		public static DataCollection<Entity> RetrieveWorkflowDependencies(this IOrganizationService crm, Guid workflowid)
		{
			// The returned rows are not filtered by the kind of dependent component.
			var request = new RetrieveDependentComponentsRequest {
				ObjectId = workflowid,
				ComponentType = (int) componenttype.Workflow
			};
			var response = (RetrieveDependentComponentsResponse) crm.Execute(request);
			return response.EntityCollection.Entities;
		}

		/// <summary>
		/// Возвращает коллекцию компонентов типа <paramref name="type"/> зависимых от указанного <paramref name="workflowid"/>
		/// </summary>
		/// <param name="crm">crm</param>
		/// <param name="workflowid">id spk</param>
		/// <param name="type">тип зависимостей</param>
		public static DataCollection<Entity> RetrieveDependencies(this IOrganizationService crm, Guid workflowid, componenttype type)
		{
			// Here type describes the object at workflowid, not the kind of dependents returned.
			var request = new RetrieveDependentComponentsRequest {
				ObjectId = workflowid,
				ComponentType = (int) type
			};
			var response = (RetrieveDependentComponentsResponse) crm.Execute(request);

			return response.EntityCollection.Entities;
		}

		/// <summary>
		/// Возвращает коллекцию включённых workflows, связанных с указанным типом сущности.
		/// </summary>
		/// <param name="crm">crm</param>
		/// <param name="regardingEntityTypeName">logicalname сущности</param>
		/// <param name="onlyactive">Только активные workflows, по умолчанию <value>true</value></param>
		public static DataCollection<Entity> RetrieveRegardingWorkflows(this IOrganizationService crm, string regardingEntityTypeName, bool onlyactive = true)
		{
			// https://msdn.microsoft.com/ru-ru/library/hh211370.aspx
			var er = (RetrieveEntityResponse) crm.Execute(new RetrieveEntityRequest {
				LogicalName = regardingEntityTypeName,
				EntityFilters = EntityFilters.Entity
			});

			// The metadata call above only turns the logical name into the ObjectTypeCode, because
			// workflow rows are filtered by primaryentity against that code; EntityFilters.Entity
			// limits the response to entity-level metadata.
			var qe = new QueryExpression("workflow") {
				ColumnSet = new ColumnSet("name", "xaml",
					"subprocess", "ondemand", "triggerondelete", "asyncautodelete", "inputparameters",
					"triggeroncreate", "triggeronupdateattributelist", "scope")
			};
			qe.Criteria.AddCondition("primaryentity", ConditionOperator.Equal, er.EntityMetadata.ObjectTypeCode.Value);
			// With onlyactive set, rows are restricted to statuscode 2; with it cleared, rows of
			// any status are returned.
			if (onlyactive) qe.Criteria.AddCondition("statuscode", ConditionOperator.Equal, 2);
			// The type condition always applies, so only workflow rows whose type equals 1 are
			// returned, whatever onlyactive is.
			qe.Criteria.AddCondition("type", ConditionOperator.Equal, 1);
			return crm.RetrieveMultiple(qe).Entities;
		}

		public static DataCollection<Entity> RetrieveDependenciesForDelete(this IOrganizationService crm, Guid id, componenttype type)
		{
			var dependenciesForDelete = new RetrieveDependenciesForDeleteRequest {
				ComponentType = (int) type,
				ObjectId = id
			};

			// Returns the dependency rows that the server reports as blocking deletion of the
			// component, passed through unchanged.
			var retrievedependencies = (RetrieveDependenciesForDeleteResponse) crm.Execute(dependenciesForDelete);
			return retrievedependencies.EntityCollection.Entities;
		}
	}
}
