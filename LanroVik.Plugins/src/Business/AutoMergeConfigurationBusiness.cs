/*
 * Rejects an automatic-merge field list when any listed field belongs to an alternate key of the
 * given record type. CheckFieldsForAlternativeKeys splits the comma-separated list and compares
 * each name against the key attributes that GetKeys reads from the entity's metadata through the
 * organization service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace LanroVik.Plugins.Business
{
    public class AutoMergeConfigurationBusiness
    {
        IOrganizationService orgService;

        public AutoMergeConfigurationBusiness(IOrganizationService service)
        {
            orgService = service;
        }

        public void CheckFieldsForAlternativeKeys(string fieldList, string entityName)
        {
            // A null or empty list passes without any metadata call.
            if (string.IsNullOrEmpty(fieldList)) return;
            // Table KeyFields
            List<string> fieldsListToCheck = fieldList.Replace(" ", "").Split(',').ToList();
            // Table Actual Keys
            List<string> keysList = GetKeys(entityName);
            if (keysList.Count == 0) return;
            foreach (string field in fieldsListToCheck)
            {
                // The match is exact and case-sensitive; spaces are removed first, as the merge
                // does when it reads the list, so "name, email" checks "email".
                if (keysList.Contains(field))
                    throw new InvalidPluginExecutionException($"{field} is not allowed because it was created as an Alternative Key.");
            }
        }

        public List<string> GetKeys(string entityName)
        {
            List<string> keysList = new List<string>();
            RetrieveEntityRequest entityRequest = new RetrieveEntityRequest
            {
                LogicalName = entityName,
                EntityFilters = EntityFilters.Attributes
            };
            RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)orgService.Execute(entityRequest);
            foreach (EntityKeyMetadata key in entityResponse.EntityMetadata.Keys)
            {
                foreach (string keyAttribute in key.KeyAttributes)
                {
                    // An attribute that belongs to several keys is added once for each key.
                    keysList.Add(keyAttribute);
                }
            }
            return keysList;
        }
    }
}
