// Stand-in for the CRM platform's organization: an in-memory store of records and metadata that
// answers the organization service calls the plug-ins and workflow steps make. It is not the
// platform; it does only what the project's code calls, the way the platform does it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmPlatformStub
{
    public class Change
    {
        public string Kind;
        public EntityReference Record;
        public override string ToString() { return Kind + " " + Record.LogicalName + " " + Record.Id; }
    }

    public partial class Organization : IOrganizationService, IOrganizationServiceFactory
    {
        Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, EntityMetadata> metadata = new Dictionary<string, EntityMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every create, update and delete, in order.</summary>
        public List<Change> Changes = new List<Change>();

        /// <summary>The user the last service was created for; FetchXML dates without a zone are read in that user's time zone.</summary>
        Guid caller = Step.DefaultUser;
        /// <summary>The running FetchXML query's time zone bias in minutes (UTC = local time + bias); 0 for other queries.</summary>
        int localBias;

        public IOrganizationService CreateOrganizationService(Guid? userId) { caller = userId ?? Step.DefaultUser; return this; }

        public static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        Dictionary<Guid, Entity> Table(string logicalName)
        {
            Dictionary<Guid, Entity> table;
            if (!tables.TryGetValue(logicalName, out table))
                tables[logicalName] = table = new Dictionary<Guid, Entity>();
            return table;
        }

        Entity Stored(string logicalName, Guid id)
        {
            Entity row;
            if (!Table(logicalName).TryGetValue(id, out row))
                throw Fault(logicalName + " With Id = " + id + " Does Not Exist");
            return row;
        }

        /// <summary>All stored rows of a table, as copies.</summary>
        public List<Entity> Rows(string logicalName)
        {
            return Table(logicalName).Values.Select(r => Copy(r, null)).ToList();
        }

        static Entity Copy(Entity row, ColumnSet columns)
        {
            var copy = new Entity(row.LogicalName, row.Id);
            foreach (var attribute in row.Attributes)
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id;
            string key = entity.LogicalName + "id";
            if (id == Guid.Empty && entity.Contains(key) && entity[key] is Guid)
                id = (Guid)entity[key];
            if (id == Guid.Empty)
                id = Guid.NewGuid();
            if (Table(entity.LogicalName).ContainsKey(id))
                throw Fault("Cannot insert duplicate key: " + entity.LogicalName + " " + id);
            var row = Copy(entity, null);
            row.Id = id;
            row[key] = id;
            DateTime now = DateTime.UtcNow;
            // A createdon or modifiedon supplied by the caller is kept here; the platform sets
            // both itself on create.
            if (!row.Contains("createdon")) row["createdon"] = now;
            if (!row.Contains("modifiedon")) row["modifiedon"] = now;
            // Every entity starts at state 0 and status 1 here, whereas the platform uses each
            // entity's own default status.
            if (!row.Contains("statecode")) row["statecode"] = new OptionSetValue(0);
            if (!row.Contains("statuscode")) row["statuscode"] = new OptionSetValue(1);
            if (!row.Contains("merged") && HasAttribute(entity.LogicalName, "merged")) row["merged"] = false;
            Table(entity.LogicalName)[id] = row;
            entity.Id = id;
            Changes.Add(new Change { Kind = "created", Record = row.ToEntityReference() });
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Stored(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity row = Stored(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
                row[attribute.Key] = attribute.Value;
            row[entity.LogicalName + "id"] = entity.Id;
            // A supplied modifiedon is kept here, where the platform would set its own value.
            if (!entity.Contains("modifiedon")) row["modifiedon"] = DateTime.UtcNow;
            Changes.Add(new Change { Kind = "updated", Record = row.ToEntityReference() });
        }

        public void Delete(string entityName, Guid id)
        {
            Entity row = Stored(entityName, id);
            Table(entityName).Remove(id);
            Changes.Add(new Change { Kind = "deleted", Record = row.ToEntityReference() });
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var fetch = query as FetchExpression;
            localBias = 0;
            if (fetch != null)
            {
                query = FetchXml.ToQuery(fetch.Query);
                Entity settings = Table("usersettings").Values.FirstOrDefault(r => r.GetAttributeValue<Guid>("systemuserid") == caller);
                localBias = settings != null ? settings.GetAttributeValue<int>("timezonebias") : 0;
            }
            var expression = query as QueryExpression;
            // Only QueryExpression and FetchExpression are handled here; QueryByAttribute, which
            // the platform accepts, gets a fault.
            if (expression == null)
                throw Fault("Unsupported query type " + query.GetType().Name);
            return Run(expression);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is CreateRequest)
                return Response(new CreateResponse(), "id", Create(((CreateRequest)request).Target));
            if (request is RetrieveRequest)
            {
                var retrieve = (RetrieveRequest)request;
                return Response(new RetrieveResponse(), "Entity", Retrieve(retrieve.Target.LogicalName, retrieve.Target.Id, retrieve.ColumnSet));
            }
            if (request is UpdateRequest)
            {
                Update(((UpdateRequest)request).Target);
                return new UpdateResponse();
            }
            if (request is DeleteRequest)
            {
                var target = ((DeleteRequest)request).Target;
                Delete(target.LogicalName, target.Id);
                return new DeleteResponse();
            }
            if (request is RetrieveMultipleRequest)
                return Response(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple(((RetrieveMultipleRequest)request).Query));
            if (request is MergeRequest)
                return Merge((MergeRequest)request);
            if (request is SetStateRequest)
            {
                var setState = (SetStateRequest)request;
                SetState(setState.EntityMoniker, setState.State.Value, setState.Status == null ? -1 : setState.Status.Value);
                return new SetStateResponse();
            }
            if (request is RetrieveEntityRequest)
                return Response(new RetrieveEntityResponse(), "EntityMetadata", EntityMetadataOf(((RetrieveEntityRequest)request).LogicalName));
            if (request is RetrieveAttributeRequest)
            {
                var attributeRequest = (RetrieveAttributeRequest)request;
                var attribute = EntityMetadataOf(attributeRequest.EntityLogicalName).Attributes
                    .FirstOrDefault(a => string.Equals(a.LogicalName, attributeRequest.LogicalName, StringComparison.OrdinalIgnoreCase));
                if (attribute == null)
                    throw Fault("Could not find attribute " + attributeRequest.LogicalName + " on " + attributeRequest.EntityLogicalName);
                return Response(new RetrieveAttributeResponse(), "AttributeMetadata", attribute);
            }
            if (request is AssociateRequest || request is DisassociateRequest)
            {
                bool associate = request is AssociateRequest;
                var target = (EntityReference)request["Target"];
                var relationship = (Relationship)request["Relationship"];
                var related = (EntityReferenceCollection)request["RelatedEntities"];
                Link(target, relationship.SchemaName, related, associate);
                return associate ? (OrganizationResponse)new AssociateResponse() : new DisassociateResponse();
            }
            // Only an asyncoperation record with status 0 is created; the workflow itself does not
            // run here, whereas the platform queues it and runs it.
            if (request is ExecuteWorkflowRequest)
            {
                var workflow = (ExecuteWorkflowRequest)request;
                var regarding = tables.Values.SelectMany(t => t.Values).FirstOrDefault(r => r.Id == workflow.EntityId);
                if (regarding == null)
                    throw Fault("Record " + workflow.EntityId + " Does Not Exist");
                var job = WorkflowJob(regarding.ToEntityReference(), 0);
                job["workflowactivationid"] = new EntityReference("workflow", workflow.WorkflowId);
                return Response(new ExecuteWorkflowResponse(), "Id", Create(job));
            }
            // Any other request type throws a fault here, including ones the platform supports.
            throw Fault("The request " + request.RequestName + " is not supported here");
        }

        /// <summary>An ExecuteWorkflow system job regarding the record, with the given status code.</summary>
        internal static Entity WorkflowJob(EntityReference regarding, int status)
        {
            var job = new Entity("asyncoperation");
            job["name"] = "ExecuteWorkflow";
            job["messagename"] = "ExecuteWorkflow";
            job["regardingobjectid"] = regarding;
            job["primaryentitytype"] = regarding.LogicalName;
            job["statuscode"] = new OptionSetValue(status);
            return job;
        }

        static OrganizationResponse Response(OrganizationResponse response, string key, object value)
        {
            response.Results[key] = value;
            return response;
        }

        public void SetState(EntityReference record, int state, int status)
        {
            var update = new Entity(record.LogicalName, record.Id);
            update["statecode"] = new OptionSetValue(state);
            // With no status given, the stub picks state plus one; the platform picks the entity's
            // default status for that state, which need not be state plus one.
            update["statuscode"] = new OptionSetValue(status == -1 ? state + 1 : status);
            Update(update);
        }

        /// <summary>
        /// PerformParentingChecks is never read in this stub, while the platform honours it.
        /// </summary>
        OrganizationResponse Merge(MergeRequest merge)
        {
            Stored(merge.Target.LogicalName, merge.SubordinateId);
            var content = merge.UpdateContent != null ? Copy(merge.UpdateContent, null) : new Entity();
            content.LogicalName = merge.Target.LogicalName;
            content.Id = merge.Target.Id;
            Update(content);
            foreach (var relationship in RelationshipsOf(merge.Target.LogicalName))
            {
                foreach (var child in Table(relationship.ReferencingEntity).Values.ToList())
                {
                    var parent = child.GetAttributeValue<EntityReference>(relationship.ReferencingAttribute);
                    if (parent != null && parent.Id == merge.SubordinateId)
                    {
                        var repoint = new Entity(child.LogicalName, child.Id);
                        repoint[relationship.ReferencingAttribute] = merge.Target;
                        Update(repoint);
                    }
                }
            }
            var loser = new Entity(merge.Target.LogicalName, merge.SubordinateId);
            loser["merged"] = true;
            loser["masterid"] = merge.Target;
            Update(loser);
            SetState(loser.ToEntityReference(), 1, -1);
            return new MergeResponse();
        }

        IEnumerable<OneToManyRelationshipMetadata> RelationshipsOf(string logicalName)
        {
            EntityMetadata entity;
            if (!metadata.TryGetValue(logicalName, out entity))
                return new OneToManyRelationshipMetadata[0];
            return entity.OneToManyRelationships.Where(r => string.Equals(r.ReferencedEntity, logicalName, StringComparison.OrdinalIgnoreCase));
        }

        void Link(EntityReference target, string relationshipName, EntityReferenceCollection related, bool associate)
        {
            var relationship = metadata.Values.SelectMany(m => m.ManyToManyRelationships).FirstOrDefault(r =>
                string.Equals(r.SchemaName, relationshipName, StringComparison.OrdinalIgnoreCase));
            if (relationship == null)
                throw Fault("Relationship " + relationshipName + " does not exist");
            bool targetIsFirst = string.Equals(target.LogicalName, relationship.Entity1LogicalName, StringComparison.OrdinalIgnoreCase);
            string targetColumn = targetIsFirst ? relationship.Entity1IntersectAttribute : relationship.Entity2IntersectAttribute;
            string relatedColumn = targetIsFirst ? relationship.Entity2IntersectAttribute : relationship.Entity1IntersectAttribute;
            foreach (EntityReference other in related)
            {
                var existing = Table(relationship.IntersectEntityName).Values.Where(r =>
                    Equals(r.GetAttributeValue<Guid>(targetColumn), target.Id) && Equals(r.GetAttributeValue<Guid>(relatedColumn), other.Id)).ToList();
                if (!associate)
                {
                    existing.ForEach(row => Delete(row.LogicalName, row.Id));
                    continue;
                }
                if (existing.Count > 0)
                    throw Fault("Cannot insert duplicate key: the records are already associated");
                var link = new Entity(relationship.IntersectEntityName);
                link[targetColumn] = target.Id;
                link[relatedColumn] = other.Id;
                Create(link);
            }
        }

        /// <summary>Loads each file of a folder as a webresource record (name without .xml, Base64 content), as a solution import does.</summary>
        public void ImportWebResources(string folder)
        {
            foreach (string file in System.IO.Directory.GetFiles(folder))
            {
                var resource = new Entity("webresource");
                resource["name"] = System.IO.Path.GetFileName(file).Replace(".xml", "");
                resource["content"] = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
                Create(resource);
            }
            Changes.Clear();
        }

        /// <summary>A copy of every table, for undoing what a step wrote.</summary>
        public object Snapshot()
        {
            return Tuple.Create(tables.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => Copy(r.Value, null)), StringComparer.OrdinalIgnoreCase), Changes.Count);
        }

        public void Restore(object snapshot)
        {
            var saved = (Tuple<Dictionary<string, Dictionary<Guid, Entity>>, int>)snapshot;
            tables = saved.Item1;
            Changes.RemoveRange(saved.Item2, Changes.Count - saved.Item2);
        }
    }
}
