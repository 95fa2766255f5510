/*
 * Defines the kinds of library table and field, and the status values a manufacturer part can
 * take.
 */
using System;

namespace SYDALIX.CIP
{
    public enum CIPTableType
    {
        Component,
        Manufacturer,
        ComponentManufacturerPart
    }

    public enum CIPFieldType
    {
        Link,
        Text
    }

    public enum ManufacturerPartStatus
    {
        None,
        Red,
        Green,
        Blue,
        Yellow
    }
}
