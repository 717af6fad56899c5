// Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange: written from the plug-in's calls.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);

        // Comment line written above the setting in the file, or null for none.
        public virtual string ToDescriptionString() => null;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null)
            {
                throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            }
            // Equal minimum and maximum pass in this stub, while BepInEx's own constructor throws
            // unless minValue is strictly below maxValue.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
                + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
        }
    }
}
