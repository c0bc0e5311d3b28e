/*
 * Stores and reads one configuration text per CRM parent record as an exp_configuration header
 * with exp_configurationchunk child records. On save, the text is optionally compressed to Base64
 * and split into chunks of ChunkSize. The header records the lengths, chunk count, line-item count
 * and a revision number one above the previous one. Header and chunks are saved in one call, and
 * other headers for the same parent are deleted only after that save succeeds. On read,
 * getEffectiveConfiguration groups the joined header and chunk rows by header id and rebuilds the
 * text once every chunk has arrived. decompressConfiguration then undoes any compression.
 */
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.Properties;
using Renlerio.MSCrm.Core.Sys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Sys
{
	public sealed class ConfigurationWorkerImpl
		: IConfigurationWorker
	{
		/// <summary>
		/// Largest piece passed to Split for one chunk record, so one configuration can need
		/// several chunk rows.
		/// </summary>
		private const int ChunkSize = 100000;

		/// <summary>
		/// Per-header scratch state while rows are read: the header, chunk slots indexed by
		/// sequence number, how many slots have been filled, and the joined text once the chunks
		/// are complete.
		/// </summary>
		private class ConfigResult
		{
			public ConfigResult(CrmEntity header)
			{
				Header = header;
				RawConfiguration = "";
				ActualChunkCount = 0;
			}

			public CrmEntity Header { get; }
			public string RawConfiguration { get; set; }
			public int ActualChunkCount { get; set; }
			public string[] Chunks { get; set; }
		}

		#region IConfigurationWorker Interface 

		/// <summary>
		/// Returns header data with no raw text; when no complete configuration exists,
		/// convHeaderEntity gives zero-filled data.
		/// </summary>
		Renlerio.Common.Configurator.ConfigurationData IConfigurationWorker.GetConfigurationHeader(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
		{
			var r = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
			return convHeaderEntity(r?.Header, null);
		}

		/// <summary>
		/// Returns null when no complete configuration exists, otherwise the decompressed text.
		/// </summary>
		string IConfigurationWorker.GetConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
		{
			var r = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
			if (r == null) {
				return null;
			}
			return decompressConfiguration(r.RawConfiguration);
		}

		string IConfigurationWorker.GetConfigurationEx(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, out ConfigurationData header)
		{
			var r = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);

			// The header carries the stored raw text, which may still be compressed; only the
			// returned string is decompressed.
			header = convHeaderEntity(r?.Header,r?.RawConfiguration);
			if (r?.RawConfiguration == null) {
				return null;
			}

			return decompressConfiguration(r?.RawConfiguration);
		}


		// Explicitly delegated to the next overload which is the same as the one below without the number of save attempts
		  [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
		void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, int saveAttempts /* not used */)
				 => ((IConfigurationWorker)this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, true);

			// Explicitly delegated to the next overload which is the same as the one below without the number of save attempts
			[Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
		void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress, int saveAttempts /* not used */)
				 => ((IConfigurationWorker)this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, compress);

			// Explicitly delegated to the private overload which is implemented below
			void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration)
				 => ((IConfigurationWorker)this).SaveConfiguration(proxy, configuredEntityName, configuredEntityId, configuration, true);

		// Primary implementation and the only overload to take action on save
		void IConfigurationWorker.SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress)
		{
			// An empty configuration removes every header for the parent and returns, so no header
			// with zero items is ever written.
			int howManyConfigs = MPC.Common.Documents.Configuration.GetLineItemCount(configuration);
			if (howManyConfigs == 0) {
				((IConfigurationWorker)this).DeleteConfiguration(proxy, configuredEntityName, configuredEntityId);
				return;
			}

			var config = getNewConfigurationEntity(configuredEntityName, configuredEntityId);

			// The owner is copied from the configured record; a missing record throws
			// ArgumentException before anything is written.
			CrmEntityIdentifier recordOwner = getConfiguredEntityHeaderOwner(proxy, configuredEntityName, configuredEntityId);
			config.SetOwner("ownerid", recordOwner);

			string rawConfiguration = (compress ? doCompress(configuration) : configuration);
			// Read before saving, while the previous configuration is still the effective one.
			int revNo = getRevisionNumber(proxy, configuredEntityName, configuredEntityId);

			// create header
			config.SetString("exp_name", "Configuration for " + (string)configuredEntityName + " " + configuredEntityId.ToString("B").ToUpper());
			// Stays 0 when compress is false, so the header shows whether the stored text was
			// meant to be compressed.
			config.SetInt("exp_compressedlength", ((compress && rawConfiguration != null) ? rawConfiguration.Length : 0));
			config.SetInt("exp_totallength", configuration.Length);
			config.SetInt("exp_revisionnumber", revNo);

			// reconstructing this should then simply be String.Join(String.Empty,chuncks[0..chuncks.Length])
			string[] chunks = ((rawConfiguration != null) ? rawConfiguration.Split(ChunkSize) : new string[0]);

			// getEffectiveConfiguration uses this count to decide when a header's chunks are
			// complete.
			config.SetInt("exp_chunkcount", chunks.Length);
			config.SetInt("exp_configcount", howManyConfigs);

			var configChunks = new List<CrmEntity>();
			// create chunks as needed
			for (int i = 0; i < chunks.Length; i++) {
				var chunk = new CrmEntity(CrmName.exp_configurationchunk);
				chunk.SetOwner("ownerid", recordOwner);
				chunk.SetInt("exp_revisionnumber", revNo);
				// The sequence number is the array index that getEffectiveConfiguration writes
				// this chunk into, which keeps the order on reassembly.
				chunk.SetInt("exp_seqno", i);
				chunk.SetString("exp_name", "Configuration Chunk for " + (string)configuredEntityName + " " + configuredEntityId.ToString("B").ToUpper());
				chunk.SetString("exp_chunkdata", chunks[i]);
				configChunks.Add(chunk);
			}
			// The chunks are attached through the relationship and saved in the same SaveEntity
			// call as the header.
			var configChunkRelatedSet = new CrmRelatedEntitySet(
				CrmName.exp_configurationchunk,
				"exp_Configuration_exp_ConfigurationChunk",
				configChunks);
			config.RelatedEntites.Add(configChunkRelatedSet);

			//save
			var saveResult = CrmEntityDataEngine.SaveEntity(proxy,null, config);
			// A failed save throws before any delete, so the previous configuration stays
			// effective.
			if (!saveResult.Success) {
				throw new Exception("Failed to save configuration entity to CRM.");
			}

			//delete old configurations
			var deleteSuccess = deleteConfigurations(proxy, configuredEntityName, configuredEntityId, config.Id.ToString());
			if (!deleteSuccess) {
				throw new Exception("Failed to delete old configurations from CRM after saving new configuration.");
			}
		}

		/// <summary>
		/// Falls back to the uncompressed input when compression fails, so saving still proceeds.
		/// </summary>
		private string doCompress(string configuration)
		{
			if (Renlerio.Common.Utility.CompressionUtil.CompressToBase64(configuration,out var outtext) 
				!= CompressionResult.Success)
				return configuration;
			return outtext;
		}

		// Explicitly delegated to the next overload which is the same as the one below without the number of save attempts
		[Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
		void IConfigurationWorker.DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, int saveAttemptCount /* not used */)
			=> deleteConfigurations(proxy, configuredEntityName, configuredEntityId);

		// Explicitly delegated to the private overload which is implemented below
		void IConfigurationWorker.DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
			=> deleteConfigurations(proxy, configuredEntityName, configuredEntityId);

		#endregion


		#region Private Helper Methods 

		/// <summary>
		/// Stops at the first failed delete and returns false, leaving the remaining headers in
		/// place. The DeleteConfiguration overloads discard this result.
		/// </summary>
		private static Boolean deleteConfigurations(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, String exceptConfigId = null)
		{
			var toBeDeleted = getConfigEntities(proxy, configuredEntityName, configuredEntityId, exceptConfigId);

			foreach (CrmEntity ent in toBeDeleted) {
				var r = CrmEntityDataEngine.SaveEntity(proxy, null, ent, CrmOperationType.Delete);
				if (! r.Success) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Lookup column on exp_configuration that points at the parent. For example, a name that
		/// casts to "account" gives "exp_ref_accountid".
		/// </summary>
		private static string getMappingFieldName(CrmName configuredEntityName)
		{
			return "exp_ref_" + (string)(configuredEntityName)+"id";
		}

		/// <summary>
		/// Reads only ownerid from the configured record, found by its key column, and throws when
		/// no row matches.
		/// </summary>
		private static CrmEntityIdentifier getConfiguredEntityHeaderOwner(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
		{
			//Get Configured Entity to see who it is owned by. "Address Map Header" or "Layout Configuration Header" will get their ownership probably from the UI entity.
			var query = new QueryByAttribute((string)configuredEntityName);
			query.AddAttributeValue(CrmEntity.CalcKeyPropertyName((string)configuredEntityName), configuredEntityId);
			query.ColumnSet = new ColumnSet("ownerid");

			EntityCollection resultset = (EntityCollection)proxy.QueryNative(query);
			if (resultset.Entities.Count == 0) {
				throw new ArgumentException("Configured entity (" + (string)configuredEntityName + ", " + configuredEntityId.ToString("B") + ") could not be found.");
			}

			var configuredEntity = resultset.Entities[0].ToCrmEntity();

			return configuredEntity.GetOwner("ownerid");
		}

		private static FetchExpression getConfigurationsQuery(String entityMapFieldName, Guid entityId)
		{
			// Fills the resource FetchXML template with the lookup column and the parent id,
			// formatted in the default Guid form.
			var fetchXml = Resources.GetConfigurationHeader_FetchXML.Replace("{MAP_FIELD_NAME}", entityMapFieldName)
				.Replace("{ENTITY_ID}", entityId.ToString());

			return new FetchExpression(fetchXml);
		}

		/// <summary>
		/// Selects only header ids for the parent. A non-empty exceptConfigId adds a not-equal
		/// condition so the just-saved header survives deletion.
		/// </summary>
		private static QueryExpression getConfigurationIdentifiersQuery(String entityMapFieldName, Guid entityId, String exceptConfigId=null)
		{
			var filterIdentifyParent = new FilterExpression(LogicalOperator.And);
			filterIdentifyParent.AddCondition(entityMapFieldName, ConditionOperator.Equal, entityId);
			if (!String.IsNullOrEmpty(exceptConfigId)) {
				filterIdentifyParent.AddCondition("exp_configurationid", ConditionOperator.NotEqual, exceptConfigId);
			}


			var queryPrimaryConfigEntities = new QueryExpression((string)CrmName.exp_configuration);
			queryPrimaryConfigEntities.ColumnSet = new ColumnSet("exp_configurationid");
			queryPrimaryConfigEntities.Criteria = filterIdentifyParent;

			return queryPrimaryConfigEntities;
		}

		private static CrmEntity getNewConfigurationEntity(CrmName entityName, Guid entityId)
		{
			var parentReference = getMappingFieldName(entityName);

			var retval = new CrmEntity(CrmName.exp_configuration);
			retval.SetLookup(parentReference, new CrmEntityIdentifier(entityName, entityId));

			return retval;
		}

		/// <summary>
		/// Returns 1 when there is no complete previous configuration, otherwise its revision plus
		/// one; a missing revision counts as 0, giving 1.
		/// </summary>
		private static Int32 getRevisionNumber(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
		{
			var prevConfig = getEffectiveConfiguration(proxy, configuredEntityName, configuredEntityId);
			if (prevConfig == null)
				return 1;

			return prevConfig.Header.GetInt("exp_revisionnumber", 0).Value + 1;
		}


		/// <summary>
		/// Each result row is a header joined with at most one chunk, so a header repeats once per
		/// chunk. The method returns the first header whose chunks are all present, and it returns
		/// null if none completes.
		/// </summary>
		private static ConfigResult getEffectiveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId)
		{
			var parentReference = getMappingFieldName(configuredEntityName);

			var query = getConfigurationsQuery(parentReference, configuredEntityId);
			var result = (EntityCollection)proxy.QueryNative(query);

			ConfigResult retOb = null;

			var headers = new Dictionary<Guid, ConfigResult>();
			foreach (Entity ent in result.Entities) {
				if (!headers.ContainsKey(ent.Id)) {

					// Aliased chunk columns are dropped so the read-only header holds only header
					// attributes.
					var attrs = ent.Attributes.Select(kvp => kvp.FromProp(ent.FormattedValues)).Where(kvp => !kvp.Name.StartsWith("exp_configurationchunk."));

					var newRetOb = new ConfigResult(CrmEntity.CreateReadOnly(CrmName.exp_configuration, ent.Id, attrs));

					// The slot array is sized from the header's own chunk count, read from the
					// header's first row.
					int chunkCount = (int)ent["exp_chunkcount"];
					newRetOb.Chunks = new string[chunkCount];

					headers.Add(ent.Id, newRetOb);
				}

				var configResult = headers[ent.Id];
				if (ent.Contains("exp_configurationchunk.exp_chunkdata")) {
					var chunkDataValue = (AliasedValue)ent["exp_configurationchunk.exp_chunkdata"];
					string data = (string)chunkDataValue.Value;

					if (ent.Contains("exp_configurationchunk.exp_seqno")) {
						var seqNoValue = (AliasedValue)ent["exp_configurationchunk.exp_seqno"];
						var seq = (int)seqNoValue.Value;
						// Chunks may arrive in any order because each one is placed by its
						// sequence number.
						configResult.Chunks[seq] = data;
						configResult.ActualChunkCount += 1;
					}else {
						CrmLog.LogText("Unexpected result; encountered a configuration chunk with no sequence number");
					}

				}

				//determine if we have all the chunks
				if (configResult.Header.GetInt("exp_chunkcount") == configResult.ActualChunkCount) {
					// For example, with exp_chunkcount 2, rows carrying seqno 1 and then 0 raise
					// the count to 2 and give Chunks[0]+Chunks[1]. A header with count 0 completes
					// on its first row with an empty string.
					configResult.RawConfiguration = String.Join("", configResult.Chunks);
					retOb = configResult;
					break;
				}
			}

			// Counts every header seen before the loop stopped, complete or not.
			if (headers.Count > 1) {
				CrmLog.LogText("Unexpected result; a maximum of only one configuration is supported for each parent entity; most recently saved complete configuration returned.");
			}

			return retOb;
		}

		private static List<CrmEntity> getConfigEntities(ICrmServiceProxy proxy, CrmName entityName, Guid entityId, String exceptConfigId=null)
		{
			var parentReference = getMappingFieldName(entityName);
			var query = getConfigurationIdentifiersQuery(parentReference, entityId, exceptConfigId);

			var result = (EntityCollection)proxy.QueryNative(query);
			return new List<CrmEntity>(result.Entities.Select(e => e.ToCrmEntity()));
		}


		/// <summary>
		/// A null header yields empty data with zero lengths and null raw text.
		/// </summary>
		private static ConfigurationData convHeaderEntity(CrmEntity configHeader,string rawConfiguration)
		{
			if (configHeader != null) {
				return new ConfigurationData(
					// cast to long triggers an exception if the property is null
					compressedLength: configHeader.GetInt("exp_compressedlength").Value,
					totalLength: configHeader.GetInt("exp_totallength").Value,
					revisionNumber: configHeader.GetInt("exp_revisionnumber").Value,
					configCount: configHeader.GetInt("exp_configcount").Value,
					chunkCount: configHeader.GetInt("exp_chunkcount").Value,
					rawConfiguration: rawConfiguration);
			}
			// Empty or default configuration data.
			return new ConfigurationData(0L, 0L, null);
		}

		/// <summary>
		/// Tries, in order: plain XML as stored, Base64 decompression, then the deprecated
		/// decompressor. If none of these works, the input is returned unchanged.
		/// </summary>
		private static string decompressConfiguration(string rawConfiguration)
		{
			
			//decompress
			if (isUncompressedConfiguration(rawConfiguration)) {
				return rawConfiguration;
			}

			string decompressedConfig;
			if (CompressionUtil.DecompressFromBase64(rawConfiguration, out decompressedConfig)) {
				return decompressedConfig;
			}

			// this version is to help manage the migration
			try {
				decompressedConfig = CompressionUtil.Decompress_Deprecated(rawConfiguration);
				// The deprecated result is accepted only if it looks like markup, starting with
				// '<'.
				if (!String.IsNullOrEmpty(decompressedConfig) && decompressedConfig[0] == '<') {
					return decompressedConfig;
				}
			} catch (Exception ex) {
				Log.WriteException(ex, "Unable to decompress the configuration XML");
			}
			
			return rawConfiguration;
		}

		private static bool isUncompressedConfiguration(String input)
		{
			// Recognised by a leading "<mpcconfiguration" or "<?xml"; null, empty or whitespace
			// text counts as compressed.
			return (!String.IsNullOrWhiteSpace(input) && (input.StartsWith("<mpcconfiguration")||input.StartsWith("<?xml")));
		}

		#endregion

	}
}
