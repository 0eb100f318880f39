/*
 * Looks up a user's interface language. It queries the usersettings entity for the row whose
 * systemuserid matches, taking its field names from MetaDataObject.UserSettings, and falls back to
 * 1033 when no row comes back.
 */
namespace CustomerWorkflows.Library
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public static class Helper
    {
        public static int GetUserLanguageId(IOrganizationService service, System.Guid UserId)
        {
            // The query asks only for the language column, so each row it brings back is small.
            QueryExpression query = new QueryExpression
            {
                EntityName = MetaDataObject.UserSettings.LogicalName,
                ColumnSet = new ColumnSet(MetaDataObject.UserSettings.Fields.UILanguageId),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                       new ConditionExpression
                       {
                           AttributeName = MetaDataObject.UserSettings.Fields.SystemUserId,
                           Operator = ConditionOperator.Equal,
                           Values = { UserId}
                       }
                    }
                }
            };

            // Only the first returned row is read. If that row lacks the language column,
            // GetAttributeValue<int> gives 0 rather than the 1033 fallback.
            var resultCollection = service.RetrieveMultiple(query);
            if (resultCollection != null && resultCollection.Entities != null && resultCollection.Entities.Count > 0)
                return resultCollection.Entities[0].GetAttributeValue<int>(MetaDataObject.UserSettings.Fields.UILanguageId);
            else
                return 1033;
        }
    }
}
