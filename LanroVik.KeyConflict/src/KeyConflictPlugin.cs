/*
 * Three plugin entry points, one each for account, contact and lead merges, share all their work.
 * Each Execute passes the service provider and its own table name to KeyConflictStep.Run, which
 * checks the merge and applies that table's key conflict rules. The classes hold no state. The
 * two-string constructors accept the configuration the platform can pass at registration, but they
 * keep none of it.
 */
using System;
using LanroVik.KeyConflict.Common;
using Microsoft.Xrm.Sdk;

namespace LanroVik.KeyConflict
{
    /// <summary>
    /// One plugin class per entity: account, contact and lead. Each does the same thing:
    /// it looks at the merge and applies the key conflict rules for its entity.
    /// If it fails, the merge fails.
    /// </summary>
    public class Account_ResolveKeyConflicts_PreMerge : IPlugin
    {
        public Account_ResolveKeyConflicts_PreMerge()
        {
        }

        public Account_ResolveKeyConflicts_PreMerge(string unsecureConfiguration, string secureConfiguration)
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // The table name must be the logical name of the merged entity, because Run compares
            // it with the merge target and with each rule's parentTable.
            KeyConflictStep.Run(serviceProvider, "account");
        }
    }

    public class Contact_ResolveKeyConflicts_PreMerge : IPlugin
    {
        public Contact_ResolveKeyConflicts_PreMerge()
        {
        }

        public Contact_ResolveKeyConflicts_PreMerge(string unsecureConfiguration, string secureConfiguration)
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            KeyConflictStep.Run(serviceProvider, "contact");
        }
    }

    public class Lead_ResolveKeyConflicts_PreMerge : IPlugin
    {
        public Lead_ResolveKeyConflicts_PreMerge()
        {
        }

        public Lead_ResolveKeyConflicts_PreMerge(string unsecureConfiguration, string secureConfiguration)
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            KeyConflictStep.Run(serviceProvider, "lead");
        }
    }
}
