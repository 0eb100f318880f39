/*
 * Runs when a merge configuration record is being created. It first rejects duplicate
 * configurations. Then, for preservation and address-block list types whose field list holds the
 * All value, it replaces that value with a concrete list of the entity's updatable fields. Execute
 * validates the record and picks a builder by list type. Each builder filters the field list it is
 * handed and writes the joined result back onto the Target entity, so the expanded list is saved
 * with the new record. An explicit field list is only checked against alternate keys and is kept
 * as entered.
 */
using LanroVik.Plugins.Business;
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace LanroVik.Plugins
{
	public class AutoMergeConfiguration_SetFieldList_PreCreate : IPlugin
	{
		public AutoMergeConfiguration_SetFieldList_PreCreate() { }


		/// <summary>
		/// Every path ends in one of three ways: an early return that leaves Target as submitted, a
		/// rewrite of its field list, or an exception. Any exception other than
		/// InvalidPluginExecutionException is wrapped in one, so the caller always receives a
		/// plugin error that carries the original message.
		/// </summary>
		public void Execute(IServiceProvider serviceProvider)
		{
			try
			{
				IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				IOrganizationService service = factory.CreateOrganizationService(context.UserId);

				ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

				// A missing tracing service stops the plugin before any record data is read.
				if (tracer == null)
				{
					throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
				}

				Methods methods = new Methods(service);
				// Called before the Target check, so it runs even when no entity is supplied.
				methods.DisableViews();

				if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
				{
					Entity autoMergeConfiguration = (Entity)context.InputParameters["Target"];
					AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();

					// A new record has no earlier image, so null is passed. The duplicate check
					// runs before any early return, so it applies to every list type.
					methods.CheckDuplicateAutomergeConfiguration(entityConfiguration, autoMergeConfiguration, null);

					string entityName = autoMergeConfiguration.GetAttributeValue<string>(entityConfiguration.EntityName);
					// Without an entity name there is no metadata to read, so the record is saved
					// as entered.
					if (string.IsNullOrEmpty(entityName)) return;

					OptionSetValue listType = autoMergeConfiguration.GetAttributeValue<OptionSetValue>(entityConfiguration.ListType);
					if (listType == null) return;
					// Only Preservation (1), Address1 (2), Address2 (3) and Address3 (8) lists are
					// expanded; any other list type is saved untouched.
					if (listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.PreservationFieldList && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock1List && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock2List && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock3List) return;

					string fieldList = autoMergeConfiguration.GetAttributeValue<string>(entityConfiguration.FieldList) ?? string.Empty;

					AutoMergeConfigurationBusiness business = new AutoMergeConfigurationBusiness(service);

					CommonValues common = new CommonValues();

					// Both sides are lowercased and the input is trimmed, so letter case and
					// surrounding spaces do not matter. Any other text counts as an explicit list:
					// it is validated against the entity's alternate keys and kept as typed.
					if (fieldList.Trim().ToLower() != common.All.ToLower())
					{
						business.CheckFieldsForAlternativeKeys(fieldList, entityName);

						return;
					}

					List<string> validForUpdateFieldList = methods.FetchEntityValidForUpdateFields(entityName.ToLower());
					// When the metadata yields null or no fields, the field list is left holding
					// the All value instead of being overwritten with an empty string.
					if (validForUpdateFieldList == null) return;

					if (validForUpdateFieldList.Count <= 0) return;

					// Key fields are read once here and passed to every builder, and each builder
					// removes them from its list.
					List<string> keys = business.GetKeys(entityName);

					switch (listType.Value)
					{
						case (int)AutoMergeConfiguration.ListTypeEnum.PreservationFieldList:
							{
								SetPreservationFieldList(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);

								break;
							}

						case (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock1List:
							{
								SetAddressBlock1List(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);

								break;
							}

						case (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock2List:
							{
								SetAddressBlock2List(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);

								break;
							}

						case (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock3List:
							{
								SetAddressBlock3List(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);

								break;
							}
					}
				}
			}
			catch (InvalidPluginExecutionException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidPluginExecutionException(ex.Message, ex);
			}
		}


		/// <summary>
		/// Builds the preservation list from all updatable fields. It removes fields already listed
		/// in this entity's saved Address Block 1, 2 and 3 configurations, then key fields, then
		/// any field that starts with an address or auto-merge prefix. Because the block lists come
		/// from saved configurations, a block that has not been configured yet removes nothing
		/// here; its prefix filter still applies.
		/// </summary>
		private void SetPreservationFieldList(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{
			Methods methods = new Methods(service);

			// Address Block 1 ***************************************************************
			EntityCollection addressBlock1ListEntityCollection = methods.FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);
			List<string> addressBlock1Fields = methods.GetFieldList(addressBlock1ListEntityCollection);
			// ***********************************************************************************

			// Address Block 2 ***************************************************************
			EntityCollection addressBlock2ListEntityCollection = methods.FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);
			List<string> addressBlock2Fields = methods.GetFieldList(addressBlock2ListEntityCollection);
			// ***********************************************************************************

			// Address Block 3 ***************************************************************
			EntityCollection addressBlock3ListEntityCollection = methods.FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);
			List<string> addressBlock3Fields = methods.GetFieldList(addressBlock3ListEntityCollection);
			// ***********************************************************************************

			AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();
			CommonValues common = new CommonValues();

			// The working list is passed by ref, so each helper can modify or replace it before
			// the next removal runs.
			methods.RemoveItems(ref entityFieldList, addressBlock1Fields);
			methods.RemoveItems(ref entityFieldList, addressBlock2Fields);
			methods.RemoveItems(ref entityFieldList, addressBlock3Fields);

			methods.RemoveItems(ref entityFieldList, keys);

			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address1Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address2Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address3Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.AutoMergeFieldPrefix);

			if (autoMergeConfiguration.Contains(entityConfiguration.FieldList))
			{
				// The indexer replaces a value that is already present. Attributes.Add is used
				// only when the key is absent, because adding an existing key to the attribute
				// collection throws. Example: if fields B and C survive the filters, the stored
				// text is B, then Seperator, then C.
				autoMergeConfiguration[entityConfiguration.FieldList] = string.Join(common.Seperator, entityFieldList.ToArray());
			}
			else
			{
				autoMergeConfiguration.Attributes.Add(entityConfiguration.FieldList, string.Join(common.Seperator, entityFieldList.ToArray()));
			}
		}


		/// <summary>
		/// Builds the Address Block 1 list. It keeps only fields whose lowercased name starts with
		/// the lowercased Address1Prefix, drops the block's composite field and any key fields,
		/// then adds Address1_Line1. Example: for updatable fields X, Y and Z, where only Y and Z
		/// carry the prefix and Z is the composite field, the list is reduced to Y before
		/// Address1_Line1 is added.
		/// </summary>
		private void SetAddressBlock1List(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{

			AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();
			CommonValues common = new CommonValues();


			// Lowercasing before the prefix test makes the match ignore case, except for names
			// that GetLowerList leaves as they are.
			entityFieldList = this.GetLowerList(entityFieldList);

			entityFieldList = entityFieldList.FindAll(p => p.StartsWith(common.Address1Prefix.ToLower()));

			// Built without a service, because only in-memory list helpers are called on it.
			Methods methods = new Methods();

			methods.RemoveItems(ref entityFieldList, common.Address1CompositeField);
			methods.RemoveItems(ref entityFieldList, keys);

			methods.AddFirstItem(ref entityFieldList, common.Address1_Line1);

			if (autoMergeConfiguration.Contains(entityConfiguration.FieldList))
			{
				autoMergeConfiguration[entityConfiguration.FieldList] = string.Join(common.Seperator, entityFieldList.ToArray());
			}
			else
			{
				autoMergeConfiguration.Attributes.Add(entityConfiguration.FieldList, string.Join(common.Seperator, entityFieldList.ToArray()));
			}
		}


		/// <summary>
		/// Same steps as the Address Block 1 list, but using the Address2 prefix, composite field
		/// and first-line field.
		/// </summary>
		private void SetAddressBlock2List(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{

			AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();
			CommonValues common = new CommonValues();


			entityFieldList = this.GetLowerList(entityFieldList);

			entityFieldList = entityFieldList.FindAll(p => p.StartsWith(common.Address2Prefix.ToLower()));

			Methods methods = new Methods();

			methods.RemoveItems(ref entityFieldList, common.Address2CompositeField);
			methods.RemoveItems(ref entityFieldList, keys);

			methods.AddFirstItem(ref entityFieldList, common.Address2_Line1);

			if (autoMergeConfiguration.Contains(entityConfiguration.FieldList))
			{
				autoMergeConfiguration[entityConfiguration.FieldList] = string.Join(common.Seperator, entityFieldList.ToArray());
			}
			else
			{
				autoMergeConfiguration.Attributes.Add(entityConfiguration.FieldList, string.Join(common.Seperator, entityFieldList.ToArray()));
			}
		}


		/// <summary>
		/// Same steps as the Address Block 1 list, but using the Address3 prefix, composite field
		/// and first-line field.
		/// </summary>
		private void SetAddressBlock3List(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{

			AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();
			CommonValues common = new CommonValues();


			entityFieldList = this.GetLowerList(entityFieldList);

			entityFieldList = entityFieldList.FindAll(p => p.StartsWith(common.Address3Prefix.ToLower()));

			Methods methods = new Methods();

			methods.RemoveItems(ref entityFieldList, common.Address3CompositeField);
			methods.RemoveItems(ref entityFieldList, keys);

			methods.AddFirstItem(ref entityFieldList, common.Address3_Line1);

			if (autoMergeConfiguration.Contains(entityConfiguration.FieldList))
			{
				autoMergeConfiguration[entityConfiguration.FieldList] = string.Join(common.Seperator, entityFieldList.ToArray());
			}
			else
			{
				autoMergeConfiguration.Attributes.Add(entityConfiguration.FieldList, string.Join(common.Seperator, entityFieldList.ToArray()));
			}
		}


		/// <summary>
		/// Returns a new list and leaves the input unchanged. Names that begin with uppercase CF
		/// are copied as they are, and every other name is lowercased. The CF test is
		/// case-sensitive, so a name starting with lowercase cf is lowercased like any other.
		/// </summary>
		private List<String> GetLowerList(List<String> list)
		{
			List<String> returnList = new List<string>();

			foreach (var item in list)
			{
				if (item.StartsWith("CF"))
				{
					returnList.Add(item);
				}
				else
				{
					returnList.Add(item.ToLower());
				}
			}

			return returnList;
		}
	}
}
