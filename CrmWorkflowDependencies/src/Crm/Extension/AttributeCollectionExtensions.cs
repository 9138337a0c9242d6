/*
 * Reads and writes typed values in a CRM record's attribute collection. Option numbers are read
 * out of OptionSetValue entries, and statuscode is read as the status. Lookups are stored as
 * EntityReference values and flags as bool values.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace CrmWorkflowDependencies.Crm.Extension
{
    public static class AttributeCollectionExtensions
    {
        /// <summary>
        /// The number of the option held in the attribute, or null when it holds none.
        /// </summary>
        public static int? GetPicklistValue(this AttributeCollection attributes, string name)
        {
            // A missing key and a value of another type both give null; for example, an int stored
            // under the name also reads as null.
            var option = attributes.Contains(name) ? attributes[name] as OptionSetValue : null;
            return option == null ? (int?)null : option.Value;
        }

        public static int? GetStatusValue(this AttributeCollection attributes)
        {
            return attributes.GetPicklistValue("statuscode");
        }

        public static void SetLookupValue(this AttributeCollection attributes, string name, string entityName, Guid id)
        {
            attributes[name] = new EntityReference(entityName, id);
        }

        public static void SetBooleanValue(this AttributeCollection attributes, string name, bool value)
        {
            attributes[name] = value;
        }
    }
}
