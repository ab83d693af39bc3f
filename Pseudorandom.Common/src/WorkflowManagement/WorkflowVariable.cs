/*
 * Pairs a scheme definition with the current value of one variable in one workflow. It exposes
 * typed accessors and defaults, raises change notifications through BaseManaged, and persists
 * changes through WorkflowManager. The value is a single object; each typed getter returns that
 * type's default when the stored value has another type. Every setter goes through SetValue, which
 * ignores equal values and notifies all four typed properties. When the manager is initialized and
 * the change is not from config loading, SetValue then saves the value, or removes the saved entry
 * if the value now matches the scheme default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.Util;

namespace Pseudorandom.Common.WorkflowManagement
{
    public class WorkflowVariable : BaseManaged
    {
        private readonly WorkflowSchemeVariable _schemeVariable;
        private object _value;
        private readonly ILogger _log;

        public string BindsTo => _schemeVariable.binds_to;

        public int IntValue
        {
            // Reads 0 unless the stored object is a boxed int; a boxed long or double also yields
            // 0.
            get => GetValue<int>();
            set
            {
                // Clamps only when both limits exist: with Min 1 and Max 10, 15 becomes 10 and -3
                // becomes 1; the MinInt and MaxInt fallbacks are not used here.
                if (HasRange)
                    value = Math.Max(Min.Value, Math.Min(Max.Value, value));
                SetValue(value);
            }
        }

        public string StringValue
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public float FloatValue
        {
            get => GetValue<float>();
            set
            {
                // The int limits widen to float, so with Min 0 and Max 1, 1.5 becomes 1.0.
                if (HasRange)
                    value = Math.Max(Min.Value, Math.Min(Max.Value, value));
                SetValue(value);
            }
        }

        public bool BoolValue
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        private string _workflowId = string.Empty;
        internal WorkflowVariable(WorkflowSchemeVariable schemeVariable, object value, string workflowId)
        {
            _schemeVariable = schemeVariable;
            _value = value;
            _workflowId = workflowId;
            // Takes its logger from the CentralManager singleton, so that manager's logger factory
            // must exist before any variable is constructed.
            _log = CentralManager.Instance.loggerFactory.CreateLogger<WorkflowVariable>();
        }

        // Properties that delegate to _schemeVariable
        public string Name => _schemeVariable.name;
        public VariableType Type => _schemeVariable.type;

        public string Description => _schemeVariable.description;
        public int? Min => _schemeVariable.min;
        public int? Max => _schemeVariable.max;
        public int? Step => _schemeVariable.step;
        /// <summary>
        /// Reads the same field as BindsTo. SetValue uses it as the key under which WorkflowManager
        /// stores or removes the override.
        /// </summary>
        public string BindingString => _schemeVariable.binds_to;
        /// <summary>
        /// Fallback bounds for callers when the scheme gives none: 0 to 100 for ints, 0 to 1 for
        /// floats, step 1. The setters do not apply them.
        /// </summary>
        public int MinInt => Min ?? 0;
        public int MaxInt => Max ?? 100;
        public float MinFloat => Min ?? 0f;
        public float MaxFloat => Max ?? 1f;
        public int StepInt => Step ?? 1;

        public bool HasRange => Min.HasValue && Max.HasValue;
        /// <summary>
        /// Variables that do not say otherwise count as basic.
        /// </summary>
        public bool IsBasic => _schemeVariable.is_basic ?? true;

        /// <summary>
        /// A null default yields 0, 0f, "" or false. A default of another boxed type still throws
        /// InvalidCastException on the unbox.
        /// </summary>
        public int DefaultIntValue => (int)(_schemeVariable.defaultValue ?? 0);
        public float DefaultFloatValue => (float)(_schemeVariable.defaultValue ?? 0f);
        public string DefaultStringValue => (string)(_schemeVariable.defaultValue ?? "");
        public bool DefaultBoolValue => (bool)(_schemeVariable.defaultValue ?? false);
        public bool IsUsingDefault
        {
            get
            {
                switch (_schemeVariable.type)
                {
                    // Unlike the Default properties, this unboxes the default without a null
                    // fallback, so Int, Float and Bool variables need a non-null default of the
                    // matching type.
                    case VariableType.Int: return IntValue == (int)_schemeVariable.defaultValue;
                    // float.Epsilon is the smallest positive float, so this test passes only when
                    // the two values are exactly equal.
                    case VariableType.Float: return Math.Abs(FloatValue - (float)_schemeVariable.defaultValue) < float.Epsilon;
                    case VariableType.String: return StringValue == (string)_schemeVariable.defaultValue;
                    case VariableType.Bool: return BoolValue == (bool)_schemeVariable.defaultValue;
                    // Types outside the four known ones always count as default, so SetValue never
                    // saves them.
                    default: return true;
                }
            }
        }
        public bool IsCustomized => !IsUsingDefault;

        /// <summary>
        /// A new empty dictionary is returned on each call when none is declared, so adding to it
        /// does not change the scheme.
        /// </summary>
        public Dictionary<string, string> EnumOptions => _schemeVariable.enum_options ?? new Dictionary<string, string>();
        public bool HasEnumOptions => _schemeVariable.enum_options != null && _schemeVariable.enum_options.Any();
        public List<object> Options
        {
            get
            {
                // Built only from the enum_options values, in dictionary order, as a new list on
                // each call; the scheme's separate options list is not used.
                if (HasEnumOptions)
                    return _schemeVariable.enum_options.Values.Cast<object>().ToList();
                else
                    return new List<object>();
            }
        }

        private T GetValue<T>()
        {
            // The pattern match needs an exact boxed type: a stored boxed int 5 read as float
            // gives 0f.
            return _value is T t ? t : default;
        }

        private bool ValuesAreEqual<T>(object oldValue, T newValue)
        {
            if (oldValue == null && newValue == null)
                return true;

            // For a value-type T, newValue is never null, so these checks only matter for strings
            // and other reference types.
            if (oldValue == null || newValue == null)
                return false;

            if (oldValue is T oldTypedValue)
            {
                // Special handling for float comparison to handle precision issues
                if (typeof(T) == typeof(float))
                {
                    // The double cast through object unboxes T to float, which a direct cast from
                    // a generic type does not allow.
                    var oldFloat = (float)(object)oldTypedValue;
                    var newFloat = (float)(object)newValue;
                    return Math.Abs(oldFloat - newFloat) < float.Epsilon;
                }

                return EqualityComparer<T>.Default.Equals(oldTypedValue, newValue);
            }

            // If direct cast fails, try to convert both to the same type
            try
            {
                // Used when the stored type differs from T. With old boxed int 3 and new 3f,
                // ChangeType gives 3f, so the values count as equal and nothing changes.
                var convertedOld = Convert.ChangeType(oldValue, typeof(T));
                if (convertedOld is T convertedOldTyped)
                {
                    var areEqual = EqualityComparer<T>.Default.Equals(convertedOldTyped, newValue);
                    _log?.LogTrace("Converted type comparison result: {areEqual}", areEqual);
                    return areEqual;
                }
            }
            catch
            {
                _log?.LogTrace("Type conversion failed, values are different");
                // A failed conversion, such as non-numeric text to int, counts as a change, so the
                // new value is written.
                return false;
            }

            _log?.LogTrace("No comparison method worked, values are different");
            return false;
        }

        internal void SetValue<T>(T newValue, bool fromConfig = false)
        {
            var oldValue = _value;
            // Captured before the assignment so that a change of default state can be detected
            // afterwards.
            var wasUsingDefault = IsUsingDefault;

            // Use our new comparison method
            if (ValuesAreEqual(oldValue, newValue))
                return;

            // The new value is stored boxed as T and replaces the old type, so later reads through
            // a different typed getter return that type's default.
            _value = newValue;
            var isUsingDefaultNow = IsUsingDefault;

            _log?.LogTrace("Variable '{variableName}' value changed from '{oldValue}' to '{newValue}' (Type: {variableType})",
                _schemeVariable.name, oldValue, newValue, typeof(T).Name);

            // Notify that the value properties have changed
            OnPropertyChanged(nameof(IntValue));
            // All four typed properties are notified, together with IntValue, because they read
            // the one backing value.
            OnPropertyChanged(nameof(StringValue));
            OnPropertyChanged(nameof(FloatValue));
            OnPropertyChanged(nameof(BoolValue));

            // If IsUsingDefault changed state, notify that too
            if (wasUsingDefault != isUsingDefaultNow)
            {
                // Sent only when the value crosses to or from the default, not on every change.
                OnPropertyChanged(nameof(IsUsingDefault));
                OnPropertyChanged(nameof(IsCustomized));
            }

            // Only save if not from config loading and manager is initialized
            if (!fromConfig && WorkflowManager.IsInitialized)
            {
                // Matching the default removes the saved override rather than storing the default,
                // so only customized values stay persisted under workflow id and binding key.
                if (isUsingDefaultNow)
                {
                    WorkflowManager.Instance.RemoveVariableValue(_workflowId, BindingString);
                }
                else
                {
                    WorkflowManager.Instance.SaveVariableValue(_workflowId, BindingString, newValue);
                }
            }
        }

        internal void SetValueFromConfig<T>(T value)
        {
            // Used while applying stored values: the value and notifications update, but nothing
            // is written back to WorkflowManager.
            SetValue(value, fromConfig: true);
        }

        internal void ResetToDefaultValue()
        {
            // Goes through the typed setters, so an Int or Float default outside Min to Max is
            // clamped. If the value already equals the default, SetValue returns early and nothing
            // is saved.
            switch (_schemeVariable.type)
            {
                case VariableType.Int: IntValue = (int)_schemeVariable.defaultValue; break;
                case VariableType.Float: FloatValue = (float)_schemeVariable.defaultValue; break;
                case VariableType.String: StringValue = (string)_schemeVariable.defaultValue; break;
                case VariableType.Bool: BoolValue = (bool)_schemeVariable.defaultValue; break;
                default: throw new System.InvalidOperationException($"Unknown VariableType: {_schemeVariable.type}");
            }
        }

        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
