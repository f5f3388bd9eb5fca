using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System;

namespace CRM2ORCH
{
    /// <summary>
    /// Changes a single field on one record and returns an empty string on success or the exception
    /// text on failure.
    /// </summary>
    public class Update
    {
        public OrganizationService service;
        public string message = string.Empty;
        //***********************************************
        //# Modify Attribute on Entity
        //***********************************************
        public string updateEntityByGuid(string entity, string objectGuid, string attributeName, string updateValueNameOrGuid)
        {
            message = String.Empty;
            try
            {
                Connection c = new Connection();
                service = c.setConnection();
                Guid guid = new Guid(objectGuid);
                Entity myEntity = service.Retrieve(entity, guid, new ColumnSet(true));
                // The field must already have a value on the record. If it is missing, the indexer
                // throws and the error comes back as the message.
                string attrType = myEntity[attributeName].GetType().ToString();
                if (attrType.Equals("Microsoft.Xrm.Sdk.EntityReference"))
                {
                    string relLogicalName = (string)((EntityReference)myEntity[attributeName]).LogicalName;
                    // For a lookup field, the new value must be the ID of a record of the same
                    // entity type the field already points to. Fetching it confirms that it exists
                    // before linking.
                    Guid relGuid = new Guid(updateValueNameOrGuid);
                    Entity myRelEntity = service.Retrieve(relLogicalName, relGuid, new ColumnSet(true));
                    myEntity[attributeName] = myRelEntity.ToEntityReference();
                }
                else
                {
                    // Any other field is written as a string, so the server rejects types such as
                    // numbers, dates or option sets with a type error.
                    myEntity[attributeName] = updateValueNameOrGuid;
                }
                // Sends every retrieved column back, not only the changed one.
                service.Update(myEntity);

            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return message;
        }
    }
}
