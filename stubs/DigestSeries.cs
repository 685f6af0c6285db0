// Stand-in (stubs/) for the platform's BI data source of digest series: the series come from the
// stand-in store.
using System.Collections.Generic;
using System.Linq;
using PlatformStandIns;

namespace Fenlalio.BI.HighChartsDataSources
{
    public class _028_DigestNotifications
    {
        /// <summary>
        /// The company's series of that digest type, by key, each with its pairs in stored order.
        /// Series without pairs are left out unless includeEmptySeries is set.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<string, string>>> GetSeries(Dictionary<string, string> filters,
            string companyCode, string digestType, bool includeEmptySeries, out List<string> seriesKeys)
        {
            var series = StandInData.Load().Series
                .Where(item => item.CompanyCode == companyCode && item.DigestType == digestType)
                .Where(item => includeEmptySeries || item.Pairs.Any())
                .ToDictionary(item => item.Key,
                    item => item.Pairs.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value)).ToList());
            seriesKeys = series.Keys.ToList();
            return series;
        }
    }
}
