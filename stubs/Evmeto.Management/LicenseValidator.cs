// Stand-in for the maker's licence check (Evmeto.Management), which no registry serves.
// It always refuses: no key, setting or date passes it.
using System;

namespace Evmeto.Management
{
    public class LicenseValidator
    {
        public void Validate(string key, DateTime date)
        {
            throw new InvalidOperationException("The licence could not be validated.");
        }
    }
}
