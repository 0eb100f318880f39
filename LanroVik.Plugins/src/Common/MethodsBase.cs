/*
 * Holds two kinds of shared data for the plugin code. MethodsBase keeps the organization service,
 * tracing service, execution context and unsecure configuration; its overloads fill different
 * subsets and leave the rest null. CrmEntity groups entity and attribute logical names, option
 * values and fixed strings into nested classes. Their names are instance fields rather than
 * constants, so callers create an instance to read them, as License does to get the field list
 * column. The enums give numeric codes such as configuration list types and view states.
 */
#region USINGS
using Microsoft.Xrm.Sdk;
#endregion

namespace LanroVik.Plugins.Common
{
    /// <summary>
    /// Every property is publicly settable, so values given to a constructor can later be replaced
    /// or filled in.
    /// </summary>
    public class MethodsBase
    {
        public IOrganizationService OrganizationService { get; set; }
        public ITracingService TracingService { get; set; }
        public IPluginExecutionContext PluginContext { get; set; }

        /// <summary>
        /// Carries the parsed unsecure plugin configuration, whose only setting is Trace.
        /// </summary>
        public CrmEntity.UnSecureConfiguration UnSecureConfiguration { get; set; }


        /// <summary>
        /// Leaves every service, context and configuration reference null until set through the
        /// properties.
        /// </summary>
        public MethodsBase()
        {

        }
        public MethodsBase(IOrganizationService orgService)
        {
            OrganizationService = orgService;
        }

        public MethodsBase(IOrganizationService orgService, ITracingService tracingService, IPluginExecutionContext pluginContext)
        {
            OrganizationService = orgService;
            TracingService = tracingService;
            PluginContext = pluginContext;
        }


        public MethodsBase(IOrganizationService orgService, ITracingService tracingService, IPluginExecutionContext pluginContext, CrmEntity.UnSecureConfiguration unSecureConfiguration)
        {
            OrganizationService = orgService;
            TracingService = tracingService;
            PluginContext = pluginContext;
            UnSecureConfiguration = unSecureConfiguration;
        }
        /// <summary>
        /// TracingService and UnSecureConfiguration stay null with this overload.
        /// </summary>
        public MethodsBase(IOrganizationService orgService, IPluginExecutionContext pluginContext)
        {
            OrganizationService = orgService;          
            PluginContext = pluginContext;
        }

        public MethodsBase(IOrganizationService orgService, ITracingService tracingService, IPluginExecutionContext pluginContext,string secureString)
        {
            OrganizationService = orgService;
            TracingService = tracingService;
            PluginContext = pluginContext;
        }
    }






    public class CrmEntity
    {
        #region AUTO MERGE FIELDS

        /// <summary>
        /// Names of the custom AutoMerge attributes, which share the gnb_automerge prefix held in
        /// CommonValues, plus the standard created and modified timestamps.
        /// </summary>
        public class AutoMergeFields
        {
            public string AutoMergeModifiedon = "gnb_automergemodifiedon";

            public string Modifiedon = "modifiedon";
            public string Createdon = "createdon";


            public string AutoMergeTag = "gnb_automergetag";
            public string AutoMergeExpressTag = "gnb_automergeexpresstag";
            public string AutoMergeRank = "gnb_automergerank";
            public string AutoMergeTrigger = "gnb_automergetrigger";
            public string AutoMergeWinnerId = "gnb_automergewinnerid";
            public string AutoMergesPerformed = "gnb_automergesperformed";
            public string AutoMergeIgnore = "gnb_automergeignore";
            public string AutoMergeErrorMessage = "gnb_automergeerrormessage";
            public string AutoMergeMatchType = "gnb_automergematchtype";
        }

        /// <summary>
        /// Logical name and columns of the gnb_automergedelete entity, which holds a record's id,
        /// entity type code and entity name.
        /// </summary>
        public class AutoMergeDelete
        {
            public string LogicalName = "gnb_automergedelete";

            public string Guid = "gnb_guid";
            public string EntityTypeCode = "gnb_entitytypecode";
            public string EntityName = "gnb_entityname";
        }

        #endregion

        #region AUTO MERGE FIELD LISTS
        public class AutoMergeConfiguration
        {
            /// <summary>
            /// Numeric list type codes that tell apart the configuration records, each kind being a
            /// separate record; License asks for LicenseKey, code 5, to find the record holding the
            /// key.
            /// </summary>
            public enum ListTypeEnum
            {
                PreservationFieldList = 1,
                AddressBlock1List = 2,
                AddressBlock2List = 3,
                WatchFieldList = 4,
                LicenseKey = 5,
                RibbonsAsync = 6,
                AppendFieldList = 7,
                AddressBlock3List = 8,
                EntitiesToWatch = 9,
                PreversationExclutionFieldList = 10
            }

            /// <summary>
            /// Logical name and primary key of the configuration entity; ListType holds one of the
            /// codes above and FieldList the record's content.
            /// </summary>
            public string LogicalName = "gnb_automergefieldlist";
            public string PrimaryField = "gnb_automergefieldlistid";

            public string ListType = "gnb_listtype";
            public string EntityName = "gnb_entityname";
            public string FieldList = "gnb_fieldlist";
            public string StateCode = "statecode";
        }

        #endregion

        #region COMMON

        public class CommonFields
        {
            public string StateCode = "statecode";
            public string Merged = "merged";
            public string Id = "id";
        }

        public class Lead
        {
            public string LogicalName = "lead";
        }

        public class Contact
        {
            public string LogicalName = "contact";
        }

        public class Account
        {
            public string LogicalName = "account";
        }
        public class UserQuery
        {
            public string LogicalName = "userquery";
            public string StateCode = "statecode";
            public string UserQueryId = "userqueryid";
        }
        public class SavedQuery
        {
            public string LogicalName = "savedquery";
            public string StateCode = "statecode";
            public string SavedQueryId = "savedqueryid";
        }
        /// <summary>
        /// Numeric statecode values for personal views, where 0 is active and 1 is inactive;
        /// SavedQueryState uses the same codes for system views.
        /// </summary>
        public enum UserQueryState
        {
            Active = 0,
            Inactive = 1
        }
        public enum SavedQueryState
        {
            Active = 0,
            Inactive = 1
        }

        public class CommonValues
        {
            public string Seperator = ",";
            public string All = "all";
            public string AutoMergeFieldPrefix = "gnb_automerge";
            public string Address1Prefix = "address1_";
            public string Address1CompositeField = "address1_addressid";
            public string Address1_Line1 = "address1_line1";

            public string Address2Prefix = "address2_";
            public string Address2CompositeField = "address2_addressid";
            public string Address2_Line1 = "address2_line1";

            public string Address3Prefix = "address3_";
            public string Address3CompositeField = "address3_addressid";
            public string Address3_Line1 = "address3_line1";


            public string VerticalBarWithSpace = " | ";
            public string VerticalBar = "|";
            public string AutoMergeExpress = "AUTOMERGE EXPRESS";
        }

        /// <summary>
        /// Labels for the loser, winner and all update groups used in tracing.
        /// </summary>
        public class TraceValues
        {
            public string Loser = "LoserUpdates";
            public string Winner = "WinnerUpdates";
            public string All = "AllUpdates";
        }

        #endregion

        #region UNSECURE CONFIGURATION
        public class UnSecureConfiguration
        {
            public string Trace { get; set; }
        }

        #endregion
    }
}
