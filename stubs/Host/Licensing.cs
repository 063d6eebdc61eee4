// Stand-in for the host's licence manager (OBNELIN.Shared). It holds no licence and activates none:
// every activation is refused.
using System;
using System.Collections.Generic;

namespace OBNELIN.Shared
{
    public enum LicenceProduct
    {
        SCANFIELD_MANAGER,
    }

    public enum LicenseFeature
    {
        SCANFIELD_MANAGER_SINGLE,
        SCANFIELD_MANAGER_MULTI,
    }

    public class ProductItem
    {
        public LicenseFeature Feature { get; set; }

        public string SerialNumber { get; set; }

        public string Text { get; set; }

        public DateTime MaintenanceStart { get; set; }

        public DateTime MaintenanceEnd { get; set; }
    }

    public interface ILicenseManager
    {
        IEnumerable<ProductItem> GetProductItems(LicenceProduct product);

        /// <summary>
        /// Activates the licence update in the file and returns the licence's name.
        /// </summary>
        string ActivateLicence(string file);
    }

    public class LicenseManager : ILicenseManager
    {
        public IEnumerable<ProductItem> GetProductItems(LicenceProduct product) => new ProductItem[0];

        public string ActivateLicence(string file)
            => throw new InvalidOperationException("The licence could not be activated: no licence server is available to this installation.");
    }
}
