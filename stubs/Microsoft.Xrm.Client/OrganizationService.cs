// Stand-in for Microsoft.Xrm.Client's OrganizationService and the CRM organization behind it,
// neither of which can be had here. The organization is an XML file (stubs/organization.xml is
// the sample); the Url of the named connection string gives its path, relative to the program's
// folder. Only the members that CRM2ORCH calls are here.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Xrm.Client.Services
{
    public class OrganizationService
    {
        private static readonly Dictionary<string, Type> valueTypes = new Dictionary<string, Type>
        {
            { "String", typeof(string) },
            { "Memo", typeof(string) },
            { "Integer", typeof(int) },
            { "Picklist", typeof(OptionSetValue) },
            { "Lookup", typeof(EntityReference) }
        };
        private string path;
        private XDocument organization;

        public OrganizationService(string connectionStringName)
        {
            DbConnectionStringBuilder connectionString = new DbConnectionStringBuilder();
            connectionString.ConnectionString = ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)connectionString["Url"]);
            organization = XDocument.Load(path);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            XElement entity = findEntity(entityName);
            XElement record = findRecord(entity, id);
            Entity result = new Entity(entityName, id);
            foreach (XElement attribute in entity.Elements("attribute"))
            {
                string name = attribute.Attribute("name").Value;
                string text = (string)record.Attribute(name);
                if (text == null || !(columnSet.AllColumns || columnSet.Columns.Contains(name)))
                {
                    continue;
                }
                switch (attribute.Attribute("type").Value)
                {
                    case "Integer":
                        result[name] = int.Parse(text);
                        break;
                    case "Picklist":
                        result[name] = new OptionSetValue(int.Parse(text));
                        result.FormattedValues[name] = attribute.Elements("option").First(o => o.Attribute("value").Value == text).Attribute("label").Value;
                        break;
                    case "Lookup":
                        XElement target = findEntity(attribute.Attribute("target").Value);
                        EntityReference reference = new EntityReference(target.Attribute("name").Value, new Guid(text));
                        reference.Name = (string)findRecord(target, reference.Id).Attribute(target.Attribute("primary").Value);
                        result[name] = reference;
                        break;
                    default:
                        result[name] = text;
                        break;
                }
            }
            return result;
        }

        public EntityCollection RetrieveMultiple(QueryExpression query)
        {
            EntityCollection results = new EntityCollection();
            foreach (XElement record in findEntity(query.EntityName).Elements("record"))
            {
                // Each condition is tested only as string equality on its first value, whatever
                // its operator, unlike CRM, which applies the condition's operator.
                if (query.Criteria.Conditions.All(c => (string)record.Attribute(c.AttributeName) == Convert.ToString(c.Values[0])))
                {
                    // Matches carry only their id here, unlike CRM, which also returns the columns
                    // named in the query's ColumnSet.
                    results.Entities.Add(new Entity(query.EntityName, new Guid(record.Attribute("id").Value)));
                }
            }
            return results;
        }

        public void Update(Entity entity)
        {
            XElement entityElement = findEntity(entity.LogicalName);
            XElement record = findRecord(entityElement, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                XElement attributeElement = entityElement.Elements("attribute").Single(a => a.Attribute("name").Value == attribute.Key);
                string type = attributeElement.Attribute("type").Value;
                if (!valueTypes[type].IsInstanceOfType(attribute.Value))
                {
                    throw new InvalidCastException("The value given for " + attribute.Key + " is not of its type, " + type + ".");
                }
                object value = attribute.Value is OptionSetValue ? ((OptionSetValue)attribute.Value).Value : attribute.Value is EntityReference ? ((EntityReference)attribute.Value).Id : attribute.Value;
                if (type == "Picklist" && !attributeElement.Elements("option").Any(o => o.Attribute("value").Value == value.ToString()))
                {
                    throw new ArgumentException("The value " + value + " is not an option of " + attribute.Key + ".");
                }
                record.SetAttributeValue(attribute.Key, value);
            }
            organization.Save(path);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;
            if (request is RetrieveAllEntitiesRequest)
            {
                response = new RetrieveAllEntitiesResponse();
                response.Results["EntityMetadata"] = organization.Root.Elements("entity").Select(entityMetadata).ToArray();
            }
            else
            {
                // Any other request is cast to RetrieveEntityRequest, unlike the real service,
                // which handles many request types. EntityFilters are ignored, so attributes
                // always come back.
                response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = entityMetadata(findEntity(((RetrieveEntityRequest)request).LogicalName));
            }
            return response;
        }

        private XElement findEntity(string entityName)
        {
            XElement entity = organization.Root.Elements("entity").FirstOrDefault(e => e.Attribute("name").Value == entityName);
            if (entity == null)
            {
                // A missing entity or record throws ArgumentException here, unlike the real
                // service, which raises FaultException<OrganizationServiceFault>.
                throw new ArgumentException("The entity " + entityName + " is not in the organization.");
            }
            return entity;
        }

        private XElement findRecord(XElement entity, Guid id)
        {
            XElement record = entity.Elements("record").FirstOrDefault(r => new Guid(r.Attribute("id").Value) == id);
            if (record == null)
            {
                throw new ArgumentException("No " + entity.Attribute("name").Value + " record has the id " + id + ".");
            }
            return record;
        }

        private EntityMetadata entityMetadata(XElement entity)
        {
            EntityMetadata metadata = new EntityMetadata();
            metadata.LogicalName = entity.Attribute("name").Value;
            metadata.MetadataId = new Guid(entity.Attribute("id").Value);
            metadata.DisplayName = label(entity);
            AttributeMetadata[] attributes = entity.Elements("attribute").Select(a =>
            {
                AttributeMetadata attribute = new AttributeMetadata();
                attribute.LogicalName = a.Attribute("name").Value;
                attribute.DisplayName = label(a);
                typeof(AttributeMetadata).GetProperty("AttributeType").SetValue(attribute, Enum.Parse(typeof(AttributeTypeCode), a.Attribute("type").Value));
                return attribute;
            }).ToArray();
            typeof(EntityMetadata).GetProperty("Attributes").SetValue(metadata, attributes);
            return metadata;
        }

        private static Label label(XElement element)
        {
            Label label = new Label();
            if (element.Attribute("label") != null)
            {
                label.UserLocalizedLabel = new LocalizedLabel(element.Attribute("label").Value, 1033);
            }
            return label;
        }
    }
}
