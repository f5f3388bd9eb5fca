/*
 * Reads records and metadata from a Dynamics CRM organization service and writes them out as
 * XML-style text. getEntityByGuid and getEntities retrieve records with all columns and write one
 * Attribute element for each field present, putting an option set's formatted label and a lookup's
 * name and target entity type in place of the raw value. getEntityAttributes and getAllEntities
 * send metadata requests instead. Each method builds its output as a list of lines and then joins
 * them into message, and any exception replaces that output with the exception's text in the same
 * returned string.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Security;

namespace CRM2ORCH
{
    /// <summary>
    /// Each call opens its own connection through Connection and returns results or an error as
    /// text. Text is built by concatenation, with each value and label escaped for XML.
    /// </summary>
    public class Get
    {
        /// <summary>
        /// Each method assigns this from a fresh Connection before using it, so it holds the
        /// service from the most recent call.
        /// </summary>
        public OrganizationService service;
        /// <summary>
        /// Each method clears this before appending, so a second call on the same instance returns
        /// only its own output. The methods share this field.
        /// </summary>
        public string message = string.Empty;
        //***********************************************
        //# Get Entity by GUID
        //***********************************************
        public string getEntityByGuid(string entity, string objectGuid)
        {
            message = String.Empty;
            try
            {
                Connection c = new Connection();
                service = c.setConnection();
                // A malformed objectGuid throws here, after the connection is already open, and
                // the method returns only the exception text.
                Guid guid = new Guid(objectGuid);
                List<string> attributesAndValues = new List<string>();
                // The output nests one element named after the entity inside an outer Entity
                // element, and the closing tags are added in reverse order further down.
                attributesAndValues.Add("<Entity name=\"" + entity + "\">");
                // ColumnSet(true) asks for every column, and only fields present in Attributes
                // produce an Attribute element.
                Entity record = service.Retrieve(entity, guid, new ColumnSet(true));
                attributesAndValues.Add("<" + entity + " guid=\"" + guid + "\">");
                foreach (KeyValuePair<string, Object> attribute in record.Attributes)
                {
                    string attributeName = attribute.Key;
                    // This default text is kept unless one of the two type checks below replaces
                    // it.
                    string attributeValue = attribute.Value.ToString();
                    // The check compares full type names as strings, such as "System.String" or
                    // "Microsoft.Xrm.Sdk.Money".
                    string attributeValueType = attribute.Value.GetType().ToString();
                    if (attributeValueType.Equals("Microsoft.Xrm.Sdk.OptionSetValue"))
                    {
                        // If no formatted value has this field's key, the ToString text from above
                        // stays as the value.
                        foreach (KeyValuePair<string, string> keyValue in record.FormattedValues)
                        {
                            if (keyValue.Key.Equals(attributeName))
                            {
                                attributeValue = keyValue.Value;
                            }
                        }
                    }
                    if (attributeValueType.Equals("Microsoft.Xrm.Sdk.EntityReference"))
                    {
                        // For a lookup, the value becomes the referenced record's name and the
                        // type becomes the referenced entity's logical name, so a lookup to an
                        // account is written as type="account".
                        attributeValue = ((EntityReference)record[attributeName]).Name;
                        attributeValueType = ((EntityReference)record[attributeName]).LogicalName;
                    }

                    attributesAndValues.Add("<Attribute key=\"" + attributeName + "\" value=\"" + SecurityElement.Escape(attributeValue) + "\" type=\"" + attributeValueType + "\"></Attribute>");

                }
                attributesAndValues.Add("</" + entity + ">");
                attributesAndValues.Add("</Entity>");
                // Each line ends with Environment.NewLine, so the returned text also ends with a
                // newline.
                foreach (string str in attributesAndValues)
                {
                    message += str + Environment.NewLine;
                }

            }
            catch (Exception ex)
            {
                // Any lines built before the failure are discarded, because they only reach
                // message in the loop above.
                message = ex.Message;
            }
            return message;
        }
        //***********************************************
        //# Get All Attributes for an Entity
        //***********************************************
        public string getEntityAttributes(string entity)
        {
            message = String.Empty;
            try
            {
                Connection c = new Connection();
                service = c.setConnection();
                // The Attributes filter returns the entity's attribute metadata, and
                // RetrieveAsIfPublished includes customizations that are not yet published.
                RetrieveEntityRequest request = new RetrieveEntityRequest();
                request.EntityFilters = EntityFilters.Attributes;
                request.LogicalName = entity;
                request.RetrieveAsIfPublished = true;

                // An unknown logical name makes Execute throw, and the method returns the
                // exception text instead of XML.
                RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);
                List<string> formattedResults = new List<string>();
                formattedResults.Add("<"+entity+">");
                foreach (AttributeMetadata attributeMetadata in response.EntityMetadata.Attributes)
                {

                    string logicalName = "";
                    string type = "";
                    string displayName = "";
                    // Each of the three properties is read in its own try, so a failure on one
                    // sets only that one to "NotAvailable". If an attribute has no user-localized
                    // label, reading Label throws and the label becomes "NotAvailable".
                    try
                    {
                        logicalName = attributeMetadata.LogicalName;
                    }
                    catch (Exception)
                    {
                        logicalName = "NotAvailable";
                    }
                    try
                    {
                        type = attributeMetadata.AttributeType.ToString();
                    }
                    catch (Exception)
                    {
                        type = "NotAvailable";
                    }
                    try
                    {
                        displayName = attributeMetadata.DisplayName.UserLocalizedLabel.Label;
                    }
                    catch (Exception)
                    {
                        displayName = "NotAvailable";
                    }
                    // Each attribute becomes one line, for example <Attribute name="name"
                    // type="String" label="Account Name"></Attribute>.
                    formattedResults.Add("<Attribute name=\"" + logicalName + "\" type=\"" + type + "\" label=\"" + SecurityElement.Escape(displayName) + "\"></Attribute>");
                }
                formattedResults.Add("</" + entity + ">");
                foreach (string str in formattedResults)
                {
                    message += str + Environment.NewLine;
                }

            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return message;
        }
        //***********************************************
        //# Get Entities
        //***********************************************
        public string getEntities(string entityName, string attributeName, string filter)
        {
            message = String.Empty;
            try
            {
                Connection c = new Connection();
                service = c.setConnection();
                List<string> recordsAndProperties = new List<string>();
                QueryExpression qe = new QueryExpression();
                qe.EntityName = entityName;
                // The condition is always built, but the filter value is added as a string, so the
                // match is made against that text.
                ConditionExpression conditionExpression = new ConditionExpression();
                conditionExpression.AttributeName = attributeName;
                conditionExpression.Operator = ConditionOperator.Equal;
                conditionExpression.Values.Add(filter);
                FilterExpression filterExpression = new FilterExpression();
                filterExpression.FilterOperator = LogicalOperator.And;
                filterExpression.Conditions.Add(conditionExpression);

                // The criteria are set only when both attributeName and filter are non-empty.
                // Otherwise the query has no filter and returns every record of the entity.
                if (!attributeName.Equals(""))
                {
                    if (!filter.Equals(""))
                    {
                        qe.Criteria = filterExpression;
                    }
                }


                // RetrieveMultiple returns one page of results at a time, so later pages are added
                // while the server has more. The query asks for no columns. That is why each record
                // is fetched again below.
                qe.PageInfo.PageNumber = 1;
                // The first page becomes results, and each later page is appended to its Entities.
                // With 5,000 per page, 12,000 records take requests for pages 1, 2 and 3, and the
                // loop stops when page 3 reports no more records.
                EntityCollection results = service.RetrieveMultiple(qe);
                EntityCollection page = results;
                while (page.MoreRecords)
                {
                    qe.PageInfo.PageNumber++;
                    // Each request after the first passes the cookie from the page before it
                    // together with the next page number.
                    qe.PageInfo.PagingCookie = page.PagingCookie;
                    page = service.RetrieveMultiple(qe);
                    results.Entities.AddRange(page.Entities);
                }
                recordsAndProperties.Add("<Entity name=\"" + entityName + "\">");
                for (int i = 0; i < results.Entities.Count; i++)
                {
                    Entity result = results[i];

                    Guid guid = result.Id;
                    // This adds one Retrieve call for each matching record on top of the paged
                    // queries.
                    Entity record = service.Retrieve(entityName, guid, new ColumnSet(true));
                    recordsAndProperties.Add("<" + entityName + " guid=\"" + guid + "\">");


                    foreach (KeyValuePair<string, Object> attribute in record.Attributes)
                    {

                        string attributeKey = attribute.Key;
                        string attributeValue = attribute.Value.ToString();
                        string attributeValueType = attribute.Value.GetType().ToString();

                        // Option sets and lookups are handled here in the same way as in
                        // getEntityByGuid.
                        if (attributeValueType.Equals("Microsoft.Xrm.Sdk.OptionSetValue"))
                        {
                            foreach (KeyValuePair<string, string> keyValue in record.FormattedValues)
                            {
                                if (keyValue.Key.Equals(attributeKey))
                                {
                                    attributeValue = keyValue.Value;
                                }
                            }
                        }

                        if (attributeValueType.Equals("Microsoft.Xrm.Sdk.EntityReference"))
                        {
                            attributeValue = ((EntityReference)record[attributeKey]).Name;
                            attributeValueType = ((EntityReference)record[attributeKey]).LogicalName;
                        }

                        recordsAndProperties.Add("<Attribute key=\"" + attributeKey + "\" value=\"" + SecurityElement.Escape(attributeValue) + "\" type=\"" + attributeValueType + "\"></Attribute>");

                    }
                    // This closes the element for one record, and every matching record gets its
                    // own guid element inside the outer Entity element.
                    recordsAndProperties.Add("</" + entityName + ">");


                }
                recordsAndProperties.Add("</Entity>");
                foreach (string str in recordsAndProperties)
                {
                    message += str + Environment.NewLine;
                }

            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return message;
        }
        //***********************************************
        //# Get All Entities
        //***********************************************
        public string getAllEntities()
        {
            message = String.Empty;
            try
            {
                Connection c = new Connection();
                service = c.setConnection();

                // The Attributes filter also loads attribute metadata for every entity, although
                // only the name, label and ID of each entity are written.
                RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest()
                {
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = true
                };

                RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);
                List<string> sortedEntities = new List<string>();
                sortedEntities.Add("<Entities>");
                foreach (EntityMetadata entity in response.EntityMetadata)
                {
                    string displayName = "";
                    try
                    {
                        // If an entity has no user-localized display name, this throws and
                        // "NotAvailable" is written instead.
                        displayName = entity.DisplayName.UserLocalizedLabel.Label;
                    }
                    catch (Exception)
                    {
                        displayName = "NotAvailable";
                    }
                    // Each entity becomes one line that holds its logical name, escaped display
                    // name and MetadataId.
                    sortedEntities.Add("<Entity><LogicalName>" + entity.LogicalName + "</LogicalName><DisplayName>" + SecurityElement.Escape(displayName) + "</DisplayName><ID>" + entity.MetadataId + "</ID></Entity>");
                }
                // Every entry begins with "<Entity><LogicalName>", so the entities end up ordered
                // by logical name. The opening "<Entities>" tag is part of the sorted list too,
                // and it stays first because after "<Entit" its "i" comes before the "y" of
                // "<Entity>". The closing tag is added after sorting, so it stays last.
                sortedEntities.Sort();
                sortedEntities.Add("</Entities>");
                foreach (string str in sortedEntities)
                {
                    message += str + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return message;
        }
    }
}
