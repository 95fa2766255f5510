using System;

namespace SYDALIX.CIP
{
    /// <summary>
    /// Which table a SearchField comes from: a component table, the per part manufacturer table or
    /// the manufacturer table.
    /// </summary>
    public enum SearchFieldType
    {
        Component,
        ComponentManufacturer,
        Manufacturer
    }
}
