// Stand-in (stubs/) for the platform's reference-data cache of categories: the current catalog is
// the stand-in store's list of categories.
using System.Linq;
using Fenlalio.ReferenceData.Entities.Core;
using PlatformStandIns;

namespace Fenlalio.ReferenceData.Entities.Core
{
    public class CategoryRefData
    {
        public string Code { get; set; }
        public string Norm { get; set; }
        public string Version { get; set; }
    }
}

namespace AlneDex.ReferenceData.Entities.Client.Helpers
{
    public class CategoryRefDataCache
    {
        public static readonly CategoryRefDataCache Instance = new CategoryRefDataCache();

        /// <summary>The current catalog's category of that code and type, or null.</summary>
        public CategoryRefData GetCurrentCatalogVersion(string code, string typeCode)
        {
            return StandInData.Load().Categories
                .Where(item => item.Code == code && item.TypeCode == typeCode)
                .Select(item => new CategoryRefData { Code = item.Code, Norm = item.Norm, Version = item.Version })
                .FirstOrDefault();
        }
    }
}
