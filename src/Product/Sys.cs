/*
 * Declares the workers that store configurations, settings and user roles through a proxy, plus
 * the types they exchange. A Setting tracks whether it needs saving: it is dirty when new or
 * changed, and clean again once SetId records the saved id. Settings hands out snapshots, so
 * entries can be removed while iterating. CrmEntityDataEngine wraps a proxy save or delete and
 * turns any exception into a logged failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    /// <summary>
    /// Save and Get address a configuration by the configured record's entity name and id.
    /// GetConfigurationEx returns the header through an out parameter as well as the text.
    /// </summary>
    public interface IConfigurationWorker
    {
        ConfigurationData GetConfigurationHeader(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
        string GetConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
        string GetConfigurationEx(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, out ConfigurationData header);

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, int saveAttempts);

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress, int saveAttempts);

        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration);
        void SaveConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, string configuration, bool compress);

        [Obsolete("This method overload is deprecated.  The number of save attempts is determined by resiliency policy definitions.")]
        void DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId, int saveAttemptCount);

        void DeleteConfiguration(ICrmServiceProxy proxy, CrmName configuredEntityName, Guid configuredEntityId);
    }

    public interface ISettingsWorker
    {
        Settings LoadSettings(ICrmServiceProxy proxy);
        void CommitSettings(ICrmServiceProxy proxy, Settings settings, out int affectedCount);
        T RetrieveSetting<T>(ICrmServiceProxy proxy, string settingName, T defaultValue);
    }

    public interface ISystemUserWorker
    {
        void AssociateUserWithSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
        void DisassociateUserFromSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
    }

    public sealed class Setting
    {
        private string _value;

        public Setting(Guid id, string name, string value)
        {
            Id = id;
            Name = name;
            _value = value;
            // A setting created with an empty id starts dirty, as not yet saved; one created with
            // an existing id starts clean.
            IsDirty = id == Guid.Empty;
        }

        public Guid Id { get; private set; }
        public string Name { get; }
        public bool IsDirty { get; private set; }
        public bool IsMarkedForDeletion { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                // |= keeps a dirty setting dirty. Comparison is ordinal, so "a" to "a" stays
                // clean, while "a" to "b" and back to "a" stays dirty.
                IsDirty |= _value != value;
                _value = value;
            }
        }

        /// <summary>Takes the id the setting was saved under; the setting is then clean.</summary>
        public void SetId(Guid id)
        {
            // Clears the dirty flag even when the id given is Guid.Empty.
            Id = id;
            IsDirty = false;
        }
    }

    public sealed class Settings
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public void Add(Setting setting) => _settings.Add(setting);

        /// <summary>
        /// Removes the first matching entry by reference, since Setting has no Equals override,
        /// unlike IsMarkedForDeletion, which leaves it in the list.
        /// </summary>
        public void Remove(Setting setting) => _settings.Remove(setting);

        /// <summary>
        /// Returns a copy, so Remove during enumeration does not break the loop.
        /// </summary>
        public IEnumerable<Setting> EnumSettings() => _settings.ToList();
    }

    public enum CrmOperationType
    {
        Save,
        Delete
    }

    /// <summary>Saves or deletes records, reporting failure instead of throwing.</summary>
    public static class CrmEntityDataEngine
    {
        public sealed class Result
        {
            public Result(bool success)
            {
                Success = success;
            }

            public bool Success { get; }
        }

        /// <summary>
        /// Delete removes the record by the entity's identifier, and any other operation saves the
        /// entity. Every exception is caught and logged with the operation and identifier, for
        /// example "Unable to Delete ...", and then returned as Success false.
        /// </summary>
        public static Result SaveEntity(ICrmServiceProxy proxy, CrmServiceProxyCallContext callContext, CrmEntity entity,
            CrmOperationType operation = CrmOperationType.Save)
        {
            try
            {
                if (operation == CrmOperationType.Delete)
                    proxy.Delete(entity.GetIdentifier(), callContext);
                else
                    proxy.Save(entity, callContext);
                return new Result(true);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, $"Unable to {operation} {entity.GetIdentifier()}.");
                return new Result(false);
            }
        }
    }
}
