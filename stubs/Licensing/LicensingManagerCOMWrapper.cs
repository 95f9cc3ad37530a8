// Stand-in for the licence service (a COM component on Windows, not to be had here).
// It always refuses: the key it yields has no product and no component active, and the agent
// key file cannot be restored. A host hands its licence to AutoMateInterpreter.License instead.
using System;
using AutoMate.Constructs.v11.Licensing;

namespace AutoMate.Licensing
{
    public class LicensingManagerCOMWrapper
    {
        public void RestoreAgentKeyFromFile(ref LicenseKeyInfo key)
        {
            throw new InvalidOperationException("No licence service is available.");
        }

        public void GetLicenseKeyInfo(ref LicenseKeyInfo key)
        {
            key = new LicenseKeyInfo();
        }
    }
}
