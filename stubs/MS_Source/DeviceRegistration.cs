// Stand-in for Microsoft's Live ID device registration (a sign-in service, not rebuilt here):
// it registers nothing and gives ProxyBase a device Id and Password made on this machine.
using System;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.MS_Source
{
    internal static class DeviceRegistration
    {
        private static readonly string _password = Guid.NewGuid().ToString("N");

        public static (string Id, string Password) GetRegistrationInformation()
            => ("11" + Environment.MachineName.ToLowerInvariant(), _password);
    }
}
