// Stands in for the Options enum of the Future Electronics part-lookup web-service proxy.
using System;

namespace FutureElectronics
{
    [Flags]
    public enum Options
    {
        None = 0,
        AvailableSoon = 1,
        LeadFreeOnly = 2,
        RohsCompliantOnly = 4
    }
}
