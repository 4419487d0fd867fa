using System.Globalization;

namespace ProductConfig
{
    /// <summary>
    /// The country of the current user
    /// </summary>
    public static class UserLocation
    {
        /// <summary>
        /// method returns the two-letter country code of the current region
        /// </summary>
        /// <returns></returns>
        public static string GetLocation()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}

namespace WarrantyObjectChecker
{
    /// <summary>
    /// The country code that the warranty check uses: the user's location
    /// </summary>
    public class LangCountry
    {
        public string GetCountryCodeForCurrentUser()
        {
            return ProductConfig.UserLocation.GetLocation();
        }
    }
}
