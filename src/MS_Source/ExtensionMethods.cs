/*
 * Converts CRM records in both directions between the SDK's Entity and attribute model and the
 * CrmEntity and CrmProperty model, and maps CRM attribute type names to CrmPropType. Reading runs
 * Entity → ToCrmEntity → FromProp for each attribute, which unwraps the SDK value into a plain
 * value and tags it with a CrmPropType and its runtime type. Writing runs CrmEntity → ToEntity →
 * ToProp for each property, which wraps values back into SDK types such as Money, OptionSetValue
 * and EntityReference according to the property's DataType. GetTargetPropType turns a recorded
 * runtime type into the Crm-prefixed type that ToProp switches on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
  public static class ExtensionMethods
  {
    #region Public Methods and Operators

    /// <summary>
    /// Copies name and Id, converts every enumerated property through ToProp, and recurses into
    /// each related entity set, so nested children at any depth are converted the same way. A
    /// property whose DataType ToProp does not handle throws InvalidOperationException and aborts
    /// the whole conversion.
    /// </summary>
    public static Entity ToEntity(this CrmEntity entity)
    {
      var entityObj = new Entity(entity.Name) { Id = entity.Id };
      var attributeCollection = new AttributeCollection();

      // The collection is attached before it is filled; the later Add calls still land on the
      // entity because it holds this same collection object.
      entityObj.Attributes = attributeCollection;

      foreach (var prop in entity.EnumProperties())
      {
        attributeCollection.Add(prop.Name, prop.ToProp());
      }

      foreach (var relatedEntitySet in entity.RelatedEntites)
      {
        // Each related set becomes one EntityCollection stored under a Relationship built from the
        // set's RelationshipName, with each child converted by a recursive ToEntity call.
        var entityCollection = new EntityCollection { EntityName = relatedEntitySet.RelatedEntityName};
        entityCollection.Entities.AddRange(relatedEntitySet.RelatedCrmEntities.Select(crmDetail => crmDetail.ToEntity()).ToList());
        entityObj.RelatedEntities.Add(new Relationship(relatedEntitySet.RelationshipName), entityCollection);
      }

      return entityObj;
    }

    /// <summary>
    /// These four helpers copy only the logical name and Id, with no attributes or related
    /// entities, and can convert in either direction.
    /// </summary>
    public static Entity ToEmptyEntity(this CrmEntity entity)
    {
      return new Entity(entity.Name, entity.Id);
    }

    public static Entity ToEmptyEntity(this Entity entity)
    {
      return new Entity(entity.LogicalName, entity.Id);
    }

    public static CrmEntity ToEmptyCrmEntity(this CrmEntity entity)
    {
      return new CrmEntity(entity.Name, entity.Id);
    }

    public static CrmEntity ToEmptyCrmEntity(this Entity entity)
    {
      return new CrmEntity(new CrmName(entity.LogicalName), entity.Id);
    }

    /// <summary>
    /// Both checks run before any attribute is read, so an entity with a missing name or an empty
    /// Id fails with ArgumentException instead of yielding a partial CrmEntity. The Id error names
    /// the key attribute that CalcKeyPropertyName derives from the logical name.
    /// </summary>
    public static CrmEntity ToCrmEntity(this Entity entity)
    {
      if (string.IsNullOrEmpty(entity.LogicalName))
      {
        throw new ArgumentException(
          "Entity logical name is missing; unable to convert instance to CrmEntity.");
      }

      if (entity.Id.IsEmpty())
      {
        throw new ArgumentException(
          $"Entity ID is missing for type '{entity.LogicalName}'; unable to convert instance to CrmEntity.  Expected attribute: {CrmEntity.CalcKeyPropertyName(entity.LogicalName)}");
      }

      // FormattedValues is passed along with each attribute so that FromProp can attach display
      // labels to option set values.
      return CrmEntity.CreateReadOnly(
        new CrmName(entity.LogicalName),
        entity.Id,
        entity.Attributes.Select(kvp => FromProp(kvp, entity.FormattedValues)));
    }

    public static CrmEntityIdentifier ToCrmEntityIdentifier(this Entity entity)
    {
      return new CrmEntityIdentifier(new CrmName(entity.LogicalName), entity.Id);
    }

    /// <summary>
    /// Tests the value against a fixed list of SDK types, and the first match decides the
    /// CrmPropType. The value is unwrapped where needed, and its original runtime type is recorded
    /// as the actual data type. A type not in the list throws ArgumentException.
    /// </summary>
    public static CrmProperty FromProp(
      this KeyValuePair<string, object> kvp,
      FormattedValueCollection formattedValues)
    {
      var name = kvp.Key;
      var value = kvp.Value;

      // AliasedValue wraps attributes that come from linked entities in a query; the inner value
      // is converted in its place.
      if (value is AliasedValue)
      {
        value = ((AliasedValue)value).Value;
      }

      // A null value is tagged String with a null actual type, so a later GetTargetPropType call
      // on this property finds no matching type and throws with "NULL" in the message.
      if (value == null)
      {
        return CrmProperty.FromSource(name, null, CrmPropType.String, null);
      }

      var dataType = value.GetType();

      if (value is string)
      {
        return CrmProperty.FromSource(name, (string)value, CrmPropType.String, dataType);
      }
      if (value is bool)
      {
        return CrmProperty.FromSource(name, (bool)value, CrmPropType.Bool, dataType);
      }
      if (value is DateTime)
      {
        return CrmProperty.FromSource(name, (DateTime)value, CrmPropType.DateTime, dataType);
      }
      if (value is decimal)
      {
        return CrmProperty.FromSource(name, (decimal)value, CrmPropType.Decimal, dataType);
      }
      if (value is float)
      {
        return CrmProperty.FromSource(name, (float)value, CrmPropType.Float, dataType);
      }
      if (value is double)
      {
        return CrmProperty.FromSource(name, (double)value, CrmPropType.Double, dataType);
      }
      // Only the decimal amount is kept, but the recorded type stays Money. So a Money of 12.5 is
      // stored as 12.5m; GetTargetPropType later yields CrmMoney, and ToProp wraps 12.5m back into
      // a Money.
      if (value is Money)
      {
        return CrmProperty.FromSource(name, ((Money)value).Value, CrmPropType.Money, dataType);
      }
      if (value is int)
      {
        return CrmProperty.FromSource(name, (int)value, CrmPropType.Int, dataType);
      }
      if (value is long)
      {
        return CrmProperty.FromSource(name, (long)value, CrmPropType.Long, dataType);
      }
      if (value is Guid)
      {
        return CrmProperty.FromSource(name, (Guid)value, CrmPropType.Guid, dataType);
      }
      // The option's number and its formatted label are kept together as a CrmNamedValue. The
      // attribute name alone decides the kind: "statecode" becomes State, "statuscode" becomes
      // Status, and any other name becomes PickList.
      if (value is OptionSetValue)
      {
        var strVal = formattedValues[name];
        switch (name)
        {
          case "statecode":
            return CrmProperty.FromSource(
              name,
              new CrmNamedValue(((OptionSetValue)value).Value, strVal),
              CrmPropType.State,
              dataType);

          case "statuscode":
            return CrmProperty.FromSource(
              name,
              new CrmNamedValue(((OptionSetValue)value).Value, strVal),
              CrmPropType.Status,
              dataType);

          default:
            return CrmProperty.FromSource(
              name,
              new CrmNamedValue(((OptionSetValue)value).Value, strVal),
              CrmPropType.PickList,
              dataType);
        }
      }
      // A multi-select keeps the list of selected numbers plus the single formatted label string
      // for the whole attribute.
      if (value is OptionSetValueCollection)
      {
        var multiSelect = new CrmMultiSelect(
          (value as OptionSetValueCollection).Select(optionSetValue => optionSetValue.Value).ToList(),
          formattedValues[name]);
        return CrmProperty.FromSource(name, multiSelect, CrmPropType.MultiSelect, dataType);
      }
      // When the reference has no logical name and the attribute is "owningbusinessunit", the name
      // "businessunit" is filled in. Any other reference keeps its own logical name, empty or not,
      // together with its Id and display Name.
      if (value is EntityReference)
      {
        var entRef = (EntityReference)value;
        var entIdentifier = new CrmEntityIdentifier(
          new CrmName(
            (string.IsNullOrEmpty(entRef.LogicalName)) && (name == "owningbusinessunit")
              ? "businessunit"
              : entRef.LogicalName),
          entRef.Id,
          entRef.Name);
        return CrmProperty.FromSource(name, entIdentifier, CrmPropType.LookupEntity, dataType);
      }
      // The managed property is copied into a CrmBooleanManagedProperty with its logical name,
      // value and CanBeChanged flag.
      if (value is BooleanManagedProperty)
      {
        var mgtProp = (BooleanManagedProperty)value;
        var prop = new CrmBooleanManagedProperty(mgtProp.ManagedPropertyLogicalName)
                   {
                     CanBeChanged = mgtProp.CanBeChanged,
                     Value = mgtProp.Value
                   };
        return CrmProperty.FromSource(name, prop, CrmPropType.BooleanManaged, dataType);
      }
      throw new ArgumentException("Unrecognized data type for conversion: " + dataType.FullName);
    }

    /// <summary>
    /// Switches only on the Crm-prefixed types, which GetTargetPropType and GetPropType produce;
    /// any other DataType reaches the default branch and throws InvalidOperationException naming
    /// the property.
    /// </summary>
    public static object ToProp(this CrmProperty prop)
    {
      switch (prop.DataType)
        {
          case CrmPropType.CrmBit:
          case CrmPropType.CrmString:
          case CrmPropType.CrmInt:
          case CrmPropType.CrmLong:
          case CrmPropType.CrmBool:
          case CrmPropType.CrmDateTime:
          case CrmPropType.CrmDecimal:
          case CrmPropType.CrmFloat:
          case CrmPropType.CrmDouble:
          case CrmPropType.CrmGuid:
          return prop.Value;
          case CrmPropType.CrmMoney:
          // A null amount stays null rather than becoming a Money of zero.
          return prop.Value == null ? null : new Money((decimal)prop.Value);
          case CrmPropType.CrmPickList:
          case CrmPropType.CrmState:
          case CrmPropType.CrmStatus:
          var namedValue = (CrmNamedValue)prop.Value;
          // A named value without a number becomes null, which clears the option set instead of
          // setting it.
          return namedValue.HasValue ? new OptionSetValue(namedValue.Value) : null;
          case CrmPropType.CrmMultiSelect:
          var multiSelect = prop.Value as CrmMultiSelect;
          var value = multiSelect == null
                      ? null
                      : multiSelect.Values.Select(optionValue => new OptionSetValue(optionValue)).ToList();
          return new OptionSetValueCollection(value);
          case CrmPropType.CrmEntity:
          case CrmPropType.CrmCustomer:
          case CrmPropType.CrmLookupEntity:
          case CrmPropType.CrmOwner:
          var entityIdentifier = (CrmEntityIdentifier)prop.Value;
          // An identifier without an Id becomes null, which clears the lookup. Only the logical
          // name and Id are carried into the EntityReference.
          return entityIdentifier.HasId == false ? null : new EntityReference(entityIdentifier.LogicalName, entityIdentifier.Id);
          case CrmPropType.CrmBooleanManaged:
          var boolManagedProp = (CrmBooleanManagedProperty)prop.Value;
          // The SDK type is built through a non-public (bool, string) constructor found by
          // reflection. If the loaded SDK has no such constructor, ArgumentException is thrown.
          var ctor = typeof(BooleanManagedProperty)
            .GetConstructor(
              BindingFlags.NonPublic | BindingFlags.Instance,
              null,
              new Type[] { typeof(bool), typeof(string) },
              null);

          if (ctor == null)
          {
            throw new ArgumentException(
              "Unable to create BooleanManagedProperty; constructor not found.");
          }

          var booleanManagedProp = (BooleanManagedProperty)ctor.Invoke(
            new object[] { boolManagedProp.Value, boolManagedProp.ManagedPropertyLogicalName });

          booleanManagedProp.CanBeChanged = boolManagedProp.CanBeChanged;
          return booleanManagedProp;
          default:
          throw new InvalidOperationException(
            "Unrecognized or unsupported CRM data type for conversion of '"
            + prop.Name + "': " + prop.DataType);
        }
    }

    /// <summary>
    /// Chooses the type from ActualDataType, the runtime type FromProp recorded, not from DataType.
    /// DataType is consulted only for option sets. A null or unlisted actual type throws.
    /// </summary>
    public static CrmPropType GetTargetPropType(this CrmProperty prop)
    {
      var actualType = prop.ActualDataType;

      if (actualType == typeof(string))
      {
        return CrmPropType.CrmString;
      }

      if (actualType == typeof(bool))
      {
        return CrmPropType.CrmBool;
      }

      if (actualType == typeof(DateTime))
      {
        return CrmPropType.CrmDateTime;
      }

      if (actualType == typeof(decimal))
      {
        return CrmPropType.CrmDecimal;
      }

      if (actualType == typeof(float))
      {
        return CrmPropType.CrmFloat;
      }

      if (actualType == typeof(double))
      {
        return CrmPropType.CrmDouble;
      }

      if (actualType == typeof(Money))
      {
        return CrmPropType.CrmMoney;
      }

      if (actualType == typeof(int))
      {
        return CrmPropType.CrmInt;
      }

      if (actualType == typeof(long))
      {
        return CrmPropType.CrmLong;
      }

      if (actualType == typeof(Guid))
      {
        return CrmPropType.CrmGuid;
      }

      if (actualType == typeof(EntityReference))
      {
        return CrmPropType.CrmLookupEntity;
      }

      if (actualType == typeof(OptionSetValue))
      {
        // PickList maps to CrmPickList and Status to CrmStatus; any other DataType, State
        // included, falls through to CrmState.
        return prop.DataType == CrmPropType.PickList
                 ? CrmPropType.CrmPickList
                 : (prop.DataType == CrmPropType.Status
                      ? CrmPropType.CrmStatus
                      : CrmPropType.CrmState);
      }

      if (actualType == typeof(BooleanManagedProperty))
      {
        return CrmPropType.CrmBooleanManaged;
      }

      if (actualType == typeof(OptionSetValueCollection))
      {
        return CrmPropType.CrmMultiSelect;
      }

      throw new InvalidOperationException(
        "Unrecognized or unsupported CRM data type: " + (null == actualType ? "NULL" : actualType.FullName));
    }

    /// <summary>
    /// Parses the attribute type name into AttributeTypeCode with Enum.TryParse, which is
    /// case-sensitive here, then maps the code. For example, "Memo" and "String" both give
    /// CrmString, and "Lookup" gives CrmEntity. A name that does not parse throws, and so does any
    /// code without a case.
    /// </summary>
    public static CrmPropType GetPropType(string crmAttributeType)
    {
      AttributeTypeCode attrTypeCode;

      if (!Enum.TryParse(crmAttributeType, out attrTypeCode))
      {
        throw new InvalidOperationException("Unable to convert the CRM attribute type '" + crmAttributeType + "' to its representative CrmPropType.");
      }

      switch (attrTypeCode)
      {
        case AttributeTypeCode.Boolean:
          return CrmPropType.CrmBool;

        case AttributeTypeCode.Customer:
          return CrmPropType.CrmCustomer;

        case AttributeTypeCode.DateTime:
          return CrmPropType.CrmDateTime;

        case AttributeTypeCode.Decimal:
          return CrmPropType.CrmDecimal;

        case AttributeTypeCode.Double:
          return CrmPropType.CrmDouble;

        case AttributeTypeCode.Integer:
          return CrmPropType.CrmInt;

        case AttributeTypeCode.Lookup:
          return CrmPropType.CrmEntity;

        case AttributeTypeCode.Memo:
          return CrmPropType.CrmString;

        case AttributeTypeCode.Money:
          return CrmPropType.CrmMoney;

        case AttributeTypeCode.Owner:
          return CrmPropType.CrmOwner;

        case AttributeTypeCode.Picklist:
          return CrmPropType.CrmPickList;

        case AttributeTypeCode.State:
          return CrmPropType.CrmState;

        case AttributeTypeCode.Status:
          return CrmPropType.CrmStatus;

        case AttributeTypeCode.BigInt:
          return CrmPropType.CrmLong;

        case AttributeTypeCode.String:
          return CrmPropType.CrmString;

        case AttributeTypeCode.Uniqueidentifier:
          return CrmPropType.CrmGuid;

        // EntityName and every code not listed above, such as PartyList or Virtual, throw instead
        // of mapping.
        case AttributeTypeCode.EntityName:
        default:
          throw new InvalidOperationException(
            "Unrecognized or unsupported CRM data type: " + attrTypeCode);
      }
    }
    #endregion
  }
}
