/*
 * Sets one field on one record. It retrieves the record with all columns, picks a conversion for
 * the incoming text from the runtime type of the field's current value, assigns the converted
 * value and sends the record back with Update. It returns an empty string on success and the
 * exception's text on failure.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System;

namespace CRM2ORCH
{
    public class Update
    {
        /// <summary>
        /// Assigned from a fresh Connection on each call.
        /// </summary>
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
                // A field with no value on the record is taken as text.
                string attrType = myEntity.Contains(attributeName) ? myEntity[attributeName].GetType().ToString() : "System.String";
                // For a lookup the text must be a GUID, and the target entity type is taken from
                // the existing reference. The related record is retrieved first, so a GUID that
                // matches no record fails here.
                if (attrType.Equals("Microsoft.Xrm.Sdk.EntityReference"))
                {
                    string relLogicalName = ((EntityReference)myEntity[attributeName]).LogicalName;
                    Guid relGuid = new Guid(updateValueNameOrGuid);
                    Entity myRelEntity = service.Retrieve(relLogicalName, relGuid, new ColumnSet(true));
                    myEntity[attributeName] = myRelEntity.ToEntityReference();
                }
                else if (attrType.Equals("Microsoft.Xrm.Sdk.OptionSetValue"))
                {
                    // An option set takes the option's number.
                    myEntity[attributeName] = new OptionSetValue(int.Parse(updateValueNameOrGuid));
                }
                else if (attrType.Equals("Microsoft.Xrm.Sdk.Money"))
                {
                    // decimal.Parse uses the current culture, so "12.50" gives 12.50 under an
                    // English culture.
                    myEntity[attributeName] = new Money(decimal.Parse(updateValueNameOrGuid));
                }
                else
                {
                    // Any other field takes the value in the type it already has, such as text, a
                    // number or a date.
                    myEntity[attributeName] = Convert.ChangeType(updateValueNameOrGuid, Type.GetType(attrType));
                }
                // myEntity still holds every column retrieved above, so the update sends all of
                // them and not only the changed field.
                service.Update(myEntity);

            }
            catch (Exception ex)
            {
                // Bad GUIDs, parse failures and service faults all end here, and the message
                // returned is their text.
                message = ex.Message;
            }
            return message;
        }
    }
}
