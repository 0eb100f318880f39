/*
 * Looks up localized message text for the current user from an XML web resource. The constructor
 * first reads the user's UI language id from usersettings and then uses it to build the web
 * resource name, so those two calls must stay in that order. It fetches that resource's base64
 * content, decodes it as UTF-8, strips a leading byte order mark and keeps the XML text.
 * ReadMessage then finds the value whose Key matches among the root's direct children. If either
 * lookup finds no record, the stored text is empty and every ReadMessage call returns an empty
 * string.
 */
using System;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Linq;

namespace LanroVik.Plugins.Common
{
    public class BusinessMessageHelper
    {
        #region Properties

        /// <summary>
        /// Key names that callers pass to ReadMessage, where each must equal a child element's Key
        /// attribute in the message resource.
        /// </summary>
        public class MessageName
        {
            public const string UpdatingLoserRecordError = "UpdatingLoserRecordError";
            public const string UpdatingWinnerRecordError = "UpdatingWinnerRecordError";
            public const string MergingRequestError = "MergingRequestError";
            public const string Views = "Views";
        }

        /// <summary>
        /// The {0} placeholder takes the language id, so a uilanguageid of 1033 gives
        /// "gnb_Messages.1033"; an empty id gives "gnb_Messages.".
        /// </summary>
        public string WebResourceNameUnformatted
        {
            get { return "gnb_Messages.{0}"; }
        }

        #endregion

        #region Attributes

        IOrganizationService service;
        Guid userId;
        string languageId;
        string webResourceXML;

        #endregion

        public BusinessMessageHelper(IOrganizationService orgService, Guid userId)
        {
            this.service = orgService;
            this.userId = userId;
            this.languageId = GetUserLanguageId();
            this.webResourceXML = RetrieveWebResource();
        }

        /// <summary>
        /// Returns the Value of the first child whose Key equals attributeName, so with duplicate
        /// keys only the first counts; no match gives an empty string.
        /// </summary>
        public string ReadMessage(string attributeName)
        {
            if (string.IsNullOrEmpty(this.webResourceXML))
            {
                return string.Empty;
            }

            // The XML is parsed again on each call, and malformed content makes XElement.Parse
            // throw.
            var xml = System.Xml.Linq.XElement.Parse(this.webResourceXML);
            foreach(var child in xml.Elements())
            {
                // Children missing either attribute are skipped rather than failing the lookup.
                if (child.Attribute("Key")!=null && child.Attribute("Value")!=null)
                {
                    if (child.Attribute("Key").Value == attributeName)
                    {
                        return child.Attribute("Value").Value;
                    }
                }
            }
            return string.Empty;

        }

        private string RetrieveWebResource()
        {
            string webResourceName = string.Format(WebResourceNameUnformatted, languageId);

            var query = new QueryExpression()
            {
                EntityName = "webresource",
                ColumnSet = new ColumnSet("content"),
                NoLock = true,
                Criteria = new FilterExpression()
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                                new ConditionExpression()
                                {
                                    AttributeName = "name",
                                    Operator = ConditionOperator.Equal,
                                    Values = { webResourceName }
                                }
                    }
                }
            };

            var result = service.RetrieveMultiple(query);

            if (result!=null && result.Entities!=null && result.Entities.Count>0)
            {

                // Only the first matching web resource is used; if content is absent this is null
                // and Convert.FromBase64String throws.
                var content = result.Entities[0].GetAttributeValue<string>("content");

                byte[] data = Convert.FromBase64String(content);
                string decodedString = UTF8Encoding.UTF8.GetString(data);

                // Decoding the UTF-8 preamble bytes yields the BOM character, so the check works
                // on the decoded string, and removing it lets XElement.Parse accept the text.
                string utf8BomString = UTF8Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble()); 
                if (decodedString.StartsWith(utf8BomString))
                {
                    decodedString = decodedString.Remove(0, utf8BomString.Length);
                }

                return decodedString;

            }else
            {
                return string.Empty;
            }
        }

        private string GetUserLanguageId()
        {
            var query = new QueryExpression()
            {
                EntityName = "usersettings",
                ColumnSet = new ColumnSet("uilanguageid"),
                NoLock = true,
                Criteria = new FilterExpression()
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                        new ConditionExpression()
                        {
                            AttributeName = "systemuserid",
                            Operator = ConditionOperator.Equal,
                            Values = { userId }
                        }
                    }
                }
            };

            var result = service.RetrieveMultiple(query);

            if (result!=null && result.Entities!=null && result.Entities.Count>0)
            {

                // A missing uilanguageid reads as 0, which would make the resource name end in
                // "0".
                return result.Entities[0].GetAttributeValue<int>("uilanguageid").ToString();
            }else
            {
                return string.Empty;
            }
        }
    }
}
