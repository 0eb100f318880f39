/*
 * Gathers the platform's logical entity and attribute names as constants, nested per entity, so a
 * caller writes MetaDataObject.UserSettings.Fields.UILanguageId instead of a raw string. Most
 * entity classes pair a LogicalName with a Fields class, and Helper.GetUserLanguageId takes its
 * query names from UserSettings. These are const strings, so their values are copied into calling
 * code at compile time; callers in other assemblies must be rebuilt after a value changes.
 */
namespace CustomerWorkflows.Library
{
    public class MetaDataObject
    {
        /// <summary>
        /// Status columns shared across entities rather than tied to one of them.
        /// </summary>
        public class Common
        {
            public class Fields
            {
                public const string StateCode = "statecode";
                public const string StatusCode = "statuscode";
            }
        }

        public class UserSettings
        {
            public const string LogicalName = "usersettings";
            public class Fields
            {
                public const string SystemUserId = "systemuserid";
                public const string TimeZoneCode = "timezonecode";
                public const string UILanguageId = "uilanguageid";
            }
        }

        public class SystemUser
        {
            public const string LogicalName = "systemuser";
            public class Fields
            {
                public const string SystemUserId = "systemuserid";
                public const string DomainName = "domainname";
            }
        }

        /// <summary>
        /// Unlike the other groups, this one has no LogicalName, only attribute names. It mixes
        /// custom prefixed columns with the built-in modifiedon and createdon.
        /// </summary>
        public class AutoMergeFields
        {
            public const string AutoMergeModifiedon = "bririrel_automergemodifiedon";
            public const string Modifiedon = "modifiedon";
            public const string Createdon = "createdon";
            public const string AutoMergeTag = "bririrel_automergetag";
            public const string AutoMergeRank = "bririrel_automergerank";
            public const string AutoMergeTrigger = "bririrel_automergetrigger";
            public const string AutoMergeWinnerId = "bririrel_automergewinnerid";
            public const string AutoMergesPerformed = "bririrel_automergesperformed";
            public const string AutoMergeIgnore = "bririrel_automergeignore";
            public const string AutoMergeErrorMessage = "bririrel_automergeerrormessage";
        }

        public class AutoMergeDelete
        {
            /// <summary>
            /// Logical name of an entity whose rows hold a guid, an entity type code and an entity
            /// name, as listed in the fields below.
            /// </summary>
            public const string LogicalName = "bririrel_automergedelete";
            public class Fields
            {
                public const string Guid = "bririrel_guid";
                public const string EntityTypeCode = "bririrel_entitytypecode";
                public const string EntityName = "bririrel_entityname";
            }
        }

        public class AutoMergeConfiguration
        {
            public const string LogicalName = "bririrel_automergefieldlist";
            public class Fields
            {
                // The value of ListType should be any item from ListTypeEnum.
                public const string ListType = "bririrel_listtype";
                public const string EntityName = "bririrel_entityname";
                public const string FieldList = "bririrel_fieldlist";
                /// <summary>
                /// Holds the same value as Common.Fields.StateCode.
                /// </summary>
                public const string StateCode = "statecode";
            }

            public class Enums
            {
                /// <summary>
                /// These are the option values stored in the ListType column. Casting a member to
                /// int gives the number to compare against the stored option value; for example,
                /// (int)WatchFieldList is 4.
                /// </summary>
                public enum ListTypeEnum
                {
                   PreservationFieldList = 1,
                   AddressBlock1List = 2,
                   AddressBlock2List = 3,
                   WatchFieldList = 4,
                   LicenseKey = 5
                }
            }
        }
    }
}
