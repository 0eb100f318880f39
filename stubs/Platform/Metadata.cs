// Stand-in for the CRM platform's metadata store: entities, attributes, alternate keys and
// relationships registered by the caller and handed out by RetrieveEntityRequest and
// RetrieveAttributeRequest as the platform would. The SDK keeps many metadata setters internal, so
// they are set by reflection here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmPlatformStub
{
    public partial class Organization
    {
        static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target, value, null);
        }

        EntityMetadata EntityMetadataOf(string logicalName)
        {
            EntityMetadata entity;
            if (logicalName == null || !metadata.TryGetValue(logicalName, out entity))
                throw Fault("Could not find an entity with name " + logicalName);
            return entity;
        }

        bool HasAttribute(string entityName, string attributeName)
        {
            EntityMetadata entity;
            return metadata.TryGetValue(entityName, out entity) && entity.Attributes.Any(a => a.LogicalName == attributeName);
        }

        /// <summary>Registers an entity with no attributes, keys or relationships yet.</summary>
        public EntityMetadata AddEntity(string logicalName, int? objectTypeCode)
        {
            // No primary id or primary name attribute is set, so PrimaryIdAttribute and
            // PrimaryNameAttribute stay null in this stub, unlike the platform, which fills them
            // for every entity.
            var entity = new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName };
            Set(entity, "ObjectTypeCode", objectTypeCode);
            Set(entity, "Attributes", new AttributeMetadata[0]);
            Set(entity, "Keys", new EntityKeyMetadata[0]);
            Set(entity, "OneToManyRelationships", new OneToManyRelationshipMetadata[0]);
            Set(entity, "ManyToOneRelationships", new OneToManyRelationshipMetadata[0]);
            Set(entity, "ManyToManyRelationships", new ManyToManyRelationshipMetadata[0]);
            metadata[logicalName] = entity;
            return entity;
        }

        /// <summary>
        /// Registers an attribute. type is an AttributeTypeCode name (String, Memo, Picklist, State,
        /// Status, Boolean, Integer, DateTime, Lookup, Money, ...); options are value/label pairs for
        /// Picklist, State and Status.
        /// </summary>
        public AttributeMetadata AddAttribute(string entityName, string logicalName, string type, string label = null,
            bool validForUpdate = true, bool customizable = true, int? maxLength = null, IDictionary<int, string> options = null)
        {
            var typeCode = (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), type, true);
            AttributeMetadata attribute;
            switch (typeCode)
            {
                case AttributeTypeCode.String: attribute = new StringAttributeMetadata { MaxLength = maxLength }; break;
                case AttributeTypeCode.Memo: attribute = new MemoAttributeMetadata { MaxLength = maxLength }; break;
                case AttributeTypeCode.Picklist: attribute = new PicklistAttributeMetadata(); break;
                case AttributeTypeCode.State: attribute = new StateAttributeMetadata(); break;
                case AttributeTypeCode.Status: attribute = new StatusAttributeMetadata(); break;
                case AttributeTypeCode.Boolean: attribute = new BooleanAttributeMetadata(); break;
                case AttributeTypeCode.Integer: attribute = new IntegerAttributeMetadata(); break;
                case AttributeTypeCode.DateTime: attribute = new DateTimeAttributeMetadata(); break;
                case AttributeTypeCode.Lookup: attribute = new LookupAttributeMetadata(); break;
                case AttributeTypeCode.Money: attribute = new MoneyAttributeMetadata(); break;
                case AttributeTypeCode.Decimal: attribute = new DecimalAttributeMetadata(); break;
                case AttributeTypeCode.Uniqueidentifier: attribute = new UniqueIdentifierAttributeMetadata(); break;
                // Types with no case here get a plain AttributeMetadata. The platform returns a
                // subclass for such types (Double gives DoubleAttributeMetadata, for example), so
                // a cast to that subclass fails only in this stub.
                default: attribute = new AttributeMetadata(); Set(attribute, "AttributeType", typeCode); break;
            }
            attribute.LogicalName = logicalName;
            attribute.SchemaName = logicalName;
            Set(attribute, "EntityLogicalName", entityName);
            attribute.DisplayName = new Label(label ?? logicalName, 1033);
            attribute.IsCustomizable = new BooleanManagedProperty(customizable);
            Set(attribute, "IsValidForUpdate", (bool?)validForUpdate);
            var enumAttribute = attribute as EnumAttributeMetadata;
            if (enumAttribute != null)
            {
                enumAttribute.OptionSet = new OptionSetMetadata();
                foreach (var option in options ?? new Dictionary<int, string>())
                    enumAttribute.OptionSet.Options.Add(new OptionMetadata(new Label(option.Value, 1033), option.Key));
            }
            EntityMetadata entity = EntityMetadataOf(entityName);
            Set(entity, "Attributes", entity.Attributes.Concat(new[] { attribute }).ToArray());
            return attribute;
        }

        public void AddKey(string entityName, params string[] attributes)
        {
            EntityMetadata entity = EntityMetadataOf(entityName);
            var key = new EntityKeyMetadata { KeyAttributes = attributes, LogicalName = entityName + "_key" + entity.Keys.Length };
            Set(entity, "Keys", entity.Keys.Concat(new[] { key }).ToArray());
        }

        /// <summary>A one-to-many relationship: referencingEntity.referencingAttribute points at referencedEntity.</summary>
        public void AddOneToMany(string schemaName, string referencedEntity, string referencingEntity, string referencingAttribute)
        {
            var relationship = new OneToManyRelationshipMetadata
            {
                SchemaName = schemaName,
                ReferencedEntity = referencedEntity,
                ReferencedAttribute = referencedEntity + "id",
                ReferencingEntity = referencingEntity,
                ReferencingAttribute = referencingAttribute
            };
            EntityMetadata entity = EntityMetadataOf(referencedEntity);
            Set(entity, "OneToManyRelationships", entity.OneToManyRelationships.Concat(new[] { relationship }).ToArray());
        }

        public void AddManyToMany(string schemaName, string intersectEntity, string entity1, string attribute1, string entity2, string attribute2)
        {
            var relationship = new ManyToManyRelationshipMetadata
            {
                SchemaName = schemaName,
                IntersectEntityName = intersectEntity,
                Entity1LogicalName = entity1,
                Entity1IntersectAttribute = attribute1,
                Entity2LogicalName = entity2,
                Entity2IntersectAttribute = attribute2
            };
            foreach (string name in new[] { entity1, entity2 }.Distinct())
            {
                EntityMetadata entity = EntityMetadataOf(name);
                Set(entity, "ManyToManyRelationships", entity.ManyToManyRelationships.Concat(new[] { relationship }).ToArray());
            }
        }
    }
}
