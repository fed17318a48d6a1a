/*
 * A setting value's runtime type together with the value boxed as object.
 */
using System;

public interface ISettingValue
{
    Type ValueType { get; }
    object BoxedValue { get; }
}
