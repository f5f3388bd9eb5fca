/*
 * Checks the text that Get and Update hand back to a runbook by matching fragments of it:
 * attribute elements carrying key, value and type, plain error text, and an empty string after a
 * good update. All values come from the sample organization, and the constants below hold the ids
 * of its records. xUnit builds a new instance of the class for every test, so the constructor's
 * copy runs before each test and undoes whatever earlier updates saved.
 */
using CRM2ORCH;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CRM2ORCH.Tests
{
    /// <summary>
    /// Goes through Get and Update as a runbook does, on a fresh copy of the sample organization
    /// for each test. The tests share that file, so they stay in this one class and run in turn.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Ids of sample records: contoso and fabrikam are accounts, and bobSmith is a contact,
        /// which is why he can be set as an account's primarycontactid.
        /// </summary>
        private const string contoso = "30000000-0000-0000-0000-000000000001";
        private const string fabrikam = "30000000-0000-0000-0000-000000000002";
        private const string bobSmith = "20000000-0000-0000-0000-000000000002";

        public JobTests()
        {
            // The overwrite flag is needed because the previous test's organization.xml is still
            // there, possibly changed by an update; without it the copy would throw.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.xml"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organization.xml"), true);
        }

        [Fact]
        public void getEntityByGuidShowsOptionSetLabelAndLookupName()
        {
            string message = new Get().getEntityByGuid("account", contoso);
            Assert.Contains("<account guid=\"" + contoso + "\">", message);
            // A picklist comes back as its label, Accounting, rather than its number.
            Assert.Contains("<Attribute key=\"industrycode\" value=\"Accounting\" type=\"Microsoft.Xrm.Sdk.OptionSetValue\"></Attribute>", message);
            // A lookup's type is its target entity and its value is that record's name.
            Assert.Contains("<Attribute key=\"primarycontactid\" value=\"Ann Lee\" type=\"contact\"></Attribute>", message);
            Assert.Contains("<Attribute key=\"numberofemployees\" value=\"50\" type=\"System.Int32\"></Attribute>", message);
        }

        [Fact]
        public void getEntityAttributesShowsLabelsAndNotAvailable()
        {
            string message = new Get().getEntityAttributes("account");
            Assert.Contains("<Attribute name=\"industrycode\" type=\"Picklist\" label=\"Industry\"></Attribute>", message);
            // An attribute with no label in the sample is shown as NotAvailable instead of being
            // left out.
            Assert.Contains("<Attribute name=\"numberofemployees\" type=\"Integer\" label=\"NotAvailable\"></Attribute>", message);
        }

        [Fact]
        public void getEntitiesFiltersOnlyWhenAttributeAndValueAreGiven()
        {
            string filtered = new Get().getEntities("contact", "fullname", "Bob Smith");
            Assert.Contains("<Attribute key=\"fullname\" value=\"Bob Smith\" type=\"System.String\"></Attribute>", filtered);
            Assert.DoesNotContain("Ann Lee", filtered);
            // An empty value drops the filter, so every contact comes back.
            string all = new Get().getEntities("contact", "fullname", "");
            Assert.Contains("Ann Lee", all);
            Assert.Contains("Bob Smith", all);
        }

        [Fact]
        public void getAllEntitiesIsSortedWithTheClosingTagLast()
        {
            string message = new Get().getAllEntities();
            // The list is sorted, so account, the first name alphabetically, opens it right after
            // the opening tag.
            Assert.StartsWith("<Entities>" + Environment.NewLine + "<Entity><LogicalName>account</LogicalName><DisplayName>Account</DisplayName>", message);
            Assert.EndsWith("<ID>10000000-0000-0000-0000-000000000001</ID></Entity>" + Environment.NewLine + "</Entities>" + Environment.NewLine, message);
        }

        [Fact]
        public void updateEntityByGuidSetsTextNumberOptionSetAndLookupAttributes()
        {
            // An empty string is how Update reports success; any error would come back as text.
            Assert.Equal("", new Update().updateEntityByGuid("account", contoso, "name", "Contoso Ltd"));
            Assert.Equal("", new Update().updateEntityByGuid("account", contoso, "primarycontactid", bobSmith));
            Assert.Equal("", new Update().updateEntityByGuid("account", contoso, "numberofemployees", "75"));
            // The text "2" is read as the option value, and reading the record back gives its
            // label, Consulting.
            Assert.Equal("", new Update().updateEntityByGuid("account", contoso, "industrycode", "2"));
            string message = new Get().getEntityByGuid("account", contoso);
            Assert.Contains("<Attribute key=\"name\" value=\"Contoso Ltd\" type=\"System.String\"></Attribute>", message);
            Assert.Contains("<Attribute key=\"primarycontactid\" value=\"Bob Smith\" type=\"contact\"></Attribute>", message);
            Assert.Contains("<Attribute key=\"numberofemployees\" value=\"75\" type=\"System.Int32\"></Attribute>", message);
            Assert.Contains("<Attribute key=\"industrycode\" value=\"Consulting\" type=\"Microsoft.Xrm.Sdk.OptionSetValue\"></Attribute>", message);
        }

        [Fact]
        public void aSecondGetOnTheSameObjectReturnsOnlyItsOwnText()
        {
            Get get = new Get();
            get.getEntityByGuid("account", contoso);
            // The second call on a reused Get must equal a call on a fresh one, so no text from
            // the first call may carry over.
            Assert.Equal(new Get().getEntityByGuid("account", fabrikam), get.getEntityByGuid("account", fabrikam));
        }

        [Fact]
        public void aGoodUpdateAfterAFailedOneReturnsNoError()
        {
            Update update = new Update();
            // Using an account id for a contact lookup fails, and the next good update on the same
            // object must still return empty.
            Assert.NotEqual("", update.updateEntityByGuid("account", fabrikam, "primarycontactid", fabrikam));
            Assert.Equal("", update.updateEntityByGuid("account", fabrikam, "name", "Fabrikam Inc"));
        }

        [Fact]
        public void getEntityByGuidEscapesValuesForXml()
        {
            // XDocument.Parse throws on a bare & or <, so parsing alone proves that the value was
            // escaped.
            XDocument document = XDocument.Parse(new Get().getEntityByGuid("account", fabrikam));
            XElement description = document.Descendants("Attribute").Single(a => a.Attribute("key").Value == "description");
            Assert.Equal("Tools & parts, sizes <10 and \"XL\"", description.Attribute("value").Value);
        }

        [Theory]
        [InlineData("getEntityByGuid", "account", "not-a-guid", "Guid")]
        [InlineData("getEntityByGuid", "nothing", contoso, "nothing")]
        [InlineData("updateEntityByGuid", "account", fabrikam, "contact")]
        public void errorsComeBackAsTextWithoutXml(string method, string entity, string guid, string named)
        {
            // Cases in order: a bad guid must mention Guid, an unknown entity must be named, and
            // an account id given as the primary contact must mention contact.
            string message = method.Equals("getEntityByGuid") ? new Get().getEntityByGuid(entity, guid) : new Update().updateEntityByGuid(entity, guid, "primarycontactid", guid);
            Assert.Contains(named, message);
            // The absence of < shows that an error is returned as plain text, not wrapped in XML.
            Assert.DoesNotContain("<", message);
        }
    }
}
