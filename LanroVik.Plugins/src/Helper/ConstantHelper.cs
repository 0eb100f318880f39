/*
 * Loads the web resource named gnb_Constants once, at construction, and reads lists of GUIDs from
 * its XML. The constructor queries the webresource entity by name, decodes the Base64 content as
 * UTF-8 and keeps the trimmed text. ReadMessage parses that text again on every call. It collects
 * values from the child elements of each top-level element whose local name matches the requested
 * one.
 */
namespace LanroVik.Plugins.Helper
{
    using System.Collections.Generic;
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk.Client;
    using System.Text;

    public class ConstantHelper
    {
        public class Elements
        {
            public const string Views = "Views";
        }

        private class SubElements
        {
            public const string Id = "Id";
        }

        private IOrganizationService service;
        /// <summary>
        /// Holds the decoded text, or an empty string when no web resource matched, in which case
        /// XElement.Parse in ReadMessage throws an XmlException.
        /// </summary>
        private string webResourceXML;

        private string WebResourceName
        {
            get
            {
                return "gnb_Constants";
            }
        }

        public ConstantHelper(IOrganizationService orgService)
        {
            this.service = orgService;
            // The query runs here with the caller's service, so every new instance costs one
            // RetrieveMultiple call.
            webResourceXML = this.RetrieveWebResource();
        }

        public List<Guid> ReadMessage(string elementName)
        {
            XElement xml = XElement.Parse(this.webResourceXML);
            List<Guid> resultList = new List<Guid>();
            // Every top-level element with a matching name contributes, in document order, and
            // duplicate GUIDs are kept. A name with no match yields an empty list.
            foreach (XElement group in xml.Elements())
            {
                if (group.Name.LocalName != elementName)
                    continue;
                foreach (XElement message in group.Elements())
                {
                    if (!string.IsNullOrEmpty(message.Value))
                    {
                        Guid temp;
                        // Child values that are not valid GUIDs are skipped silently rather than
                        // failing the call.
                        if (Guid.TryParse(message.Value, out temp))
                        {
                            resultList.Add(temp);
                        }
                    }
                }
            }
            return resultList;
        }

        private string RetrieveWebResource()
        {
            string name = this.WebResourceName;
            QueryExpression query = new QueryExpression
            {
                EntityName = "webresource",
                ColumnSet = new ColumnSet("content"),
                NoLock = true,
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                  {
                      new ConditionExpression
                      {
                          AttributeName = "name",
                          Operator = ConditionOperator.Equal,
                          Values = { name }
                      }
                  }
                }
            };
            EntityCollection results = this.service.RetrieveMultiple(query);
            // Only the first matching record is used when several share the name.
            if (results != null && results.Entities != null && results.Entities.Count > 0)
            {
                // The content attribute carries Base64 text; the decoded bytes are read as UTF-8.
                byte[] data = Convert.FromBase64String(results.Entities[0].GetAttributeValue<string>("content"));
                string descr = Encoding.UTF8.GetString(data);
                return descr.Trim();
            }
            else
                return string.Empty;
        }
    }
}
