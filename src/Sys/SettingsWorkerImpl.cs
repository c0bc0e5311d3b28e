/*
 * Loads, saves and looks up exp_setting name/value records. LoadSettings reads all of them into a
 * Settings collection, and CommitSettings writes back only those that are dirty or marked for
 * deletion. RetrieveSetting reads one value by name and converts it to the caller's type.
 */
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Sys
{
	public class SettingsWorkerImpl
		: ISettingsWorker
	{
		Settings ISettingsWorker.LoadSettings(ICrmServiceProxy proxy)
		{
			var retVal = new Settings();

			QueryExpression query = new QueryExpression
			{
				EntityName = (string)CrmName.exp_setting,
				ColumnSet = new ColumnSet("exp_settingid", "exp_name", "exp_value"),
			};

			var rs = (EntityCollection)proxy.QueryNative(query);
			foreach (var ent in rs.Entities) {
				Guid settingId = ent.Id;
				string settingName = (string)ent["exp_name"];
				// A setting with no stored value is loaded as an empty string rather than null.
				string val = ent.Contains("exp_value") ? (string)ent["exp_value"] : String.Empty;

				var newSetting = new Setting(settingId, settingName, val);
				retVal.Add(newSetting);
			}

			return retVal;
		}

		void ISettingsWorker.CommitSettings(ICrmServiceProxy proxy, Settings settings, out Int32 affectedCount)
		{
			affectedCount = 0;

			// ToArray takes a snapshot because deleted settings are removed from the collection
			// inside the loop.
			var pendingChanges = settings.EnumSettings().Where(setting => setting.IsDirty || setting.IsMarkedForDeletion).ToArray();

			foreach (var selectedSetting in pendingChanges) {
				affectedCount += 1;

				if (selectedSetting.IsMarkedForDeletion) {
					proxy.Delete(CrmName.exp_setting, selectedSetting.Id);
					settings.Remove(selectedSetting);
				} else {
					// For a new record no key is set. For an existing one the id is also written
					// as exp_settingid so the save updates that row.
					var es = new CrmEntity(CrmName.exp_setting, selectedSetting.Id);
					if (!es.IsNew) {
						es.SetKey("exp_settingid", selectedSetting.Id);
					}
					es.SetString("exp_name", selectedSetting.Name);
					es.SetString("exp_value", selectedSetting.Value);

					var savedId = proxy.Save(es);
					// The id returned by Save is written back, so a newly created setting carries
					// its record id afterwards.
					selectedSetting.SetId(savedId);
				}
			}
		}

		public T RetrieveSetting<T>(ICrmServiceProxy proxy, String settingName, T defaultValue)
		{
			var selectSetting = new QueryByAttribute()
			{
				EntityName = (string)CrmName.exp_setting,
				ColumnSet = new ColumnSet("exp_name", "exp_value")
			};
			selectSetting.AddAttributeValue("exp_name", settingName);

			var rs = (EntityCollection)proxy.QueryNative(selectSetting);

			T retVal = defaultValue;

			// Only the first record with this name is used. A missing record, missing value or
			// failed conversion leaves defaultValue.
			if (rs.Entities.Count > 0) {
				var ent = rs.Entities[0];

				if (ent.Contains("exp_value")) {
					try {
						object v = ent["exp_value"];
						//Let's return the default value if converting to target type is not possible.
						retVal = (T)Convert.ChangeType(v, typeof(T));
					} catch (Exception ex) {
						Log.WriteException(ex, "Unable to convert value: " + ent["exp_value"]);
					}
				}
			}

			return retVal;
		}
	}
}
