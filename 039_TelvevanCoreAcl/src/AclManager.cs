/*
 * Holds the current feature set and keeps it in step with licence activation. Each Activated event
 * from the service manager yields a module string, which is parsed and stored. AclChanged fires
 * only when the stored value actually changes. Callers query features through CanAccess.
 */
using Telvevan.FibroViewLite.Client;
using System;

namespace Telvevan.Core.Acl
{
    public class AclManager : IAclManager
    {
        private readonly IServiceManager _serviceManager;
        private readonly IConfiguration _configuration;

        public AclManager(IServiceManager serviceManager, IConfiguration configuration)
        {
            _configuration = configuration;
            _serviceManager = serviceManager ?? throw new ArgumentNullException(nameof(serviceManager));
            _serviceManager.Activated += ServiceManager_Activated;
        }

        public AclEnum CurrentAcl { get; private set; }

        public event AclChangedEventHandler AclChanged;

        public void ApplyAcl(string aclString)
        {
            var oldAcl = CurrentAcl;
            var newAcl = AclParser.Parse(aclString);

            // Skipping equal values keeps repeated activations silent. CurrentAcl starts at None,
            // so a null or empty string on the first call raises nothing.
            if (oldAcl != newAcl)
            {
                CurrentAcl = newAcl;
                AclChanged?.Invoke(this, new AclChangedEventArgs(oldAcl, newAcl));
            }
        }

        /// <summary>
        /// HasFlag needs every bit of acl. CanAccess(Pro) is false while only Basic (31) is held,
        /// and CanAccess(None) is always true.
        /// </summary>
        public bool CanAccess(AclEnum acl) => CurrentAcl.HasFlag(acl);

        private void ServiceManager_Activated(object sender, ActivationEventArgs e)
        {
            var modules = e.ActivationInfo?.License?.Modules;
            // The licence lists its modules by alias ("PRO") or by name; both parse here.
            if (_configuration.GetValue<bool>("EnableEDC") && !string.IsNullOrEmpty(modules))
            {
                // With EnableEDC set, "PRO" parses to 223 and EDC lifts it to 479. ToString
                // renders that as comma-joined names, which ApplyAcl parses back because comma is
                // a separator.
                var result = AclParser.Parse(modules) | AclEnum.EDC;
                modules = result.ToString();
            }

            ApplyAcl(modules);
        }
    }
}
