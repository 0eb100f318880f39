/*
 * Runs when a merge configuration record is updated and follows the same steps as the create
 * handler, with three differences. First, the update Target is completed from the pre-image so
 * that the checks see the whole record. Second, the exclusion-based preservation type (10) is also
 * handled, and it is rebuilt even when its field list is explicit. Third, an ordinary preservation
 * list is not expanded while an active exclusion-list configuration exists for the same entity.
 * The exclusion list itself is built by a shared helper, and GetCountOfConfigurationRecord
 * supplies the existence test.
 */
using LanroVik.Plugins.Business;
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace LanroVik.Plugins
{
	public class AutoMergeConfiguration_SetFieldList_PreUpdate : IPlugin
	{
		/// <summary>
		/// Must match the alias used when the pre-image is registered; if no image exists under
		/// this alias, preImage is null.
		/// </summary>
		readonly string preImageAlias = "PreImage";

		public AutoMergeConfiguration_SetFieldList_PreUpdate() { }


		public void Execute(IServiceProvider serviceProvider)
		{
			try
			{
				IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				// preImage is passed to the duplicate check and used to fill attributes that the
				// update does not carry.
				Entity preImage = context.PreEntityImages != null && context.PreEntityImages.Contains(this.preImageAlias) ? context.PreEntityImages[this.preImageAlias] : null;

				IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				IOrganizationService service = factory.CreateOrganizationService(context.UserId);

				ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

				if (tracer == null)
				{
					throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
				}

				Methods methods = new Methods(service);
				methods.DisableViews();

				if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
				{
					Entity autoMergeConfiguration = (Entity)context.InputParameters["Target"];
					AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();

					// Passing the pre-image lets the duplicate check compare against the stored
					// record as well as the changed attributes.
					methods.CheckDuplicateAutomergeConfiguration(entityConfiguration, autoMergeConfiguration, preImage);

					// An update Target holds only the changed attributes, so a missing entity
					// name, list type or field list is copied in from the pre-image. Because these
					// values are set on Target, they are also sent with the update.
					if (!autoMergeConfiguration.Contains(entityConfiguration.EntityName) && preImage.Contains(entityConfiguration.EntityName))
						autoMergeConfiguration[entityConfiguration.EntityName] = preImage[entityConfiguration.EntityName];

					if (!autoMergeConfiguration.Contains(entityConfiguration.ListType) && preImage.Contains(entityConfiguration.ListType))
						autoMergeConfiguration[entityConfiguration.ListType] = preImage[entityConfiguration.ListType];

					if (!autoMergeConfiguration.Contains(entityConfiguration.FieldList) && preImage.Contains(entityConfiguration.FieldList))
						autoMergeConfiguration[entityConfiguration.FieldList] = preImage[entityConfiguration.FieldList];

					string entityName = autoMergeConfiguration.GetAttributeValue<string>(entityConfiguration.EntityName);
					if (string.IsNullOrEmpty(entityName)) return;

					OptionSetValue listType = autoMergeConfiguration.GetAttributeValue<OptionSetValue>(entityConfiguration.ListType);
					if (listType == null) return;
					// Same list types as on create, plus 10, the exclusion-based preservation
					// list.
					if (listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.PreservationFieldList && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock1List && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.PreversationExclutionFieldList && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock2List && listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.AddressBlock3List) return;

					string fieldList = autoMergeConfiguration.GetAttributeValue<string>(entityConfiguration.FieldList) ?? string.Empty;


					AutoMergeConfigurationBusiness business = new AutoMergeConfigurationBusiness(service);

					CommonValues common = new CommonValues();

					// The All value is matched without regard to case or surrounding spaces. Any
					// other text is validated against alternate keys.
					if (fieldList.Trim().ToLower() != common.All.ToLower())
					{
						business.CheckFieldsForAlternativeKeys(fieldList, entityName);

						// An explicit list of type 10 continues to the exclusion builder after the
						// key check; every other type stops here and keeps its text.
						if (listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.PreversationExclutionFieldList)
							return;
					}

					// Null or empty metadata ends processing and leaves the field list as it is.
					List<string> validForUpdateFieldList = methods.FetchEntityValidForUpdateFields(entityName.ToLower());
					if (validForUpdateFieldList == null) return;

					if (validForUpdateFieldList.Count <= 0) return;

					// Key fields are read once and passed to every builder.
					List<string> keys = business.GetKeys(entityName);

					switch (listType.Value)
					{
						case (int)AutoMergeConfiguration.ListTypeEnum.PreservationFieldList:
							{
								SetPreservationFieldList(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);

								break;
							}

						// For type 10, the field list, the updatable fields and the keys are
						// passed to the shared exclusion helper, which works on the same Target.
						case (int)AutoMergeConfiguration.ListTypeEnum.PreversationExclutionFieldList:
							{
								SetPreservationFieldListByExclutionList(service, autoMergeConfiguration, entityName, fieldList, validForUpdateFieldList, keys);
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
		/// Leaves the field list unchanged while any active exclusion-list configuration exists for
		/// this entity. Otherwise it subtracts the saved address-block fields, key fields and
		/// prefixed fields from the updatable fields, as on create.
		/// </summary>
		private void SetPreservationFieldList(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{
			// Runs before any metadata or configuration is read, so nothing is queried when the
			// existence test says to stop.
			if (GetCountOfConfigurationRecord(service, AutoMergeConfiguration.ListTypeEnum.PreversationExclutionFieldList, entityName) > 0) return;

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

			// The working list is passed by ref so each helper can modify or replace it before the
			// next removal.
			methods.RemoveItems(ref entityFieldList, addressBlock1Fields);
			methods.RemoveItems(ref entityFieldList, addressBlock2Fields);
			methods.RemoveItems(ref entityFieldList, addressBlock3Fields);

			methods.RemoveItems(ref entityFieldList, keys);

			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address1Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address2Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.Address3Prefix);
			methods.RemoveItemsStartsWith(ref entityFieldList, common.AutoMergeFieldPrefix);

			// Update Target usually holds the field list already, because it was filled from the
			// pre-image above. The Add branch covers a record that has no field list in either
			// place.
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
		/// Same Address Block 1 steps as on create: lowercase, keep prefixed fields, drop the
		/// composite field and keys, then add the first-line field.
		/// </summary>
		private void SetAddressBlock1List(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{

			AutoMergeConfiguration entityConfiguration = new AutoMergeConfiguration();
			CommonValues common = new CommonValues();


			entityFieldList = this.GetLowerList(entityFieldList);

			entityFieldList = entityFieldList.FindAll(p => p.StartsWith(common.Address1Prefix.ToLower()));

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
		/// Copies names that begin with uppercase CF unchanged and lowercases all others; the input
		/// list is not modified.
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

		/// <summary>
		/// Counts active gnb_automergefieldlist records for one entity and list type. The caller
		/// uses the count only as a test for whether any exist, so zero means none was found.
		/// </summary>
		public int GetCountOfConfigurationRecord(IOrganizationService organizationService, AutoMergeConfiguration.ListTypeEnum listType, string entityName)
		{
			QueryExpression queryExpression = new QueryExpression("gnb_automergefieldlist");
			// NoLock reads without taking shared locks, so a record still being written by another
			// transaction may or may not be counted.
			queryExpression.NoLock = true;
			// A statecode of 0 restricts the count to active records, so deactivated
			// configurations are not counted.
			queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
			queryExpression.Criteria.AddCondition("gnb_entityname", ConditionOperator.Equal, entityName);
			// The enum is cast to its integer value because the option-set column is compared by
			// number.
			queryExpression.Criteria.AddCondition("gnb_listtype", ConditionOperator.Equal, (int)listType);

			return organizationService.RetrieveMultiple(queryExpression).Entities.Count;
		}

		/// <summary>
		/// Builds the exclusion-based list through the shared helper, using a Methods instance
		/// created with the service.
		/// </summary>
		private void SetPreservationFieldListByExclutionList(IOrganizationService service, Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
		{
			Methods methods = new Methods(service);
			methods.SetPreservationFieldListByExclutionList(autoMergeConfiguration, entityName, fieldList, entityFieldList, keys);
		}
	}
}
