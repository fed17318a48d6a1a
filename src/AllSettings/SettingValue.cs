/*
 * Wraps one typed setting value so it can be read through ISettingValue, and SetValue reports
 * whether the stored value actually changed.
 */
using System;
using System.Collections.Generic;
public class SettingValue<T> : ISettingValue
{
    public SettingValue(T value)
    {
        Value = value;
    }

    public T Value { get; private set; }

    public Type ValueType => typeof(T);

    public object BoxedValue => Value;

    public bool SetValue(T value)
    {
        if (EqualityComparer<T>.Default.Equals(Value, value))
        {
            return false;
        }

        Value = value;
        return true;
    }
}
