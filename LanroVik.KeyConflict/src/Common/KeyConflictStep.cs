/*
 * Runs the shared part of the merge plugins. It reads the execution context, checks that the
 * message is a Merge of the given table with a usable, different subordinate, and then hands the
 * winner and loser ids to KeyConflictResolver. Any failed check returns quietly, so the merge goes
 * on untouched. Any error during resolution surfaces as InvalidPluginExecutionException, so the
 * merge stops with that message. ConflictActions holds the two action words that the resolver and
 * the rule JSON share.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace LanroVik.KeyConflict.Common
{
    /// <summary>
    /// The moving part that's the same for all three entities: accounts, contacts
    /// and leads. The three plugin classes in KeyConflictPlugin.cs each call this
    /// with their own table name. A plugin that fails here makes the merge fail.
    /// </summary>
    public static class KeyConflictStep
    {
        public static void Run(IServiceProvider serviceProvider, string table)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            try
            {
                if (!string.Equals(context.MessageName, "Merge", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Target is the surviving record's reference and SubordinateId the id of the
                // record merged into it. Without both there is nothing to compare.
                if (!context.InputParameters.Contains("Target") || !context.InputParameters.Contains("SubordinateId"))
                {
                    return;
                }

                var target = context.InputParameters["Target"] as EntityReference;
                object subordinate = context.InputParameters["SubordinateId"];
                if (target == null || !(subordinate is Guid))
                {
                    return;
                }
                // A plugin registered on the wrong entity does nothing, rather than applying
                // another table's rules.
                if (!string.Equals(target.LogicalName, table, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                var winnerId = target.Id;
                var loserId = (Guid)subordinate;
                // An empty subordinate id, or one equal to the target's, leaves no loser rows to
                // compare.
                if (loserId == Guid.Empty || loserId == winnerId)
                {
                    return;
                }

                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Passing null creates the service as the system user, so the rule's reads and
                // changes don't depend on the merging user's rights.
                IOrganizationService service = factory.CreateOrganizationService(null);
                new KeyConflictResolver(service, trace).Resolve(table, winnerId, loserId);
            }
            catch (InvalidPluginExecutionException)
            {
                // Exceptions that already carry a rule-specific message are passed on as they are.
                // Anything else is wrapped with a prefix, so the user sees which feature stopped
                // the merge.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("AutoMerge key conflict rules: " + ex.Message, ex);
            }
        }
    }

    /// <summary>What a rule does with a conflicting row on the loser.</summary>
    public static class ConflictActions
    {
        /// <summary>Default. The duplicate row on the loser is deleted.</summary>
        public const string Delete = "Delete";

        /// <summary>Keep the loser's row, but unlink it from the parent and de-activate it.</summary>
        public const string Park = "Park";
    }
}
