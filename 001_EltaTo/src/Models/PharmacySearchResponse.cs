using System.Collections.Generic;
using EltaTo.Extensions;
using EltaTo.Managers;
using Newtonsoft.Json.Linq;

namespace EltaTo.Models
{
    /// <summary>
    /// A pharmacy search answer: the pharmacies nearest first, the searched place, and the text
    /// for the header row of the list.
    /// </summary>
    public class PharmacySearchResponse
    {
        private readonly JObject _response;
        private List<PharmacySearchResult> _results;

        public PharmacySearchResponse(JObject response)
        {
            _response = response ?? new JObject();
        }

        public static SearchPharmacyApiMapping SearchMapping => ConfigurationManager.Current.Config.Api.SearchPharmacy.Mapping;

        public List<PharmacySearchResult> Results
        {
            get
            {
                if (_results == null)
                {
                    _results = new List<PharmacySearchResult>();
                    if (_response.GetProperty(SearchMapping.Results) is JArray items)
                        foreach (var item in items)
                            if (item is JObject pharmacy)
                                _results.Add(new PharmacySearchResult(pharmacy));
                }
                return _results;
            }
        }

        public SearchLocation Location => _response.GetProperty(SearchMapping.Location) is JObject location ? new SearchLocation(location) : new SearchLocation();

        /// <summary>
        /// Valid when the search found at least one pharmacy.
        /// </summary>
        public bool IsValid => Results.Count > 0;

        public string Status => !IsValid ? "No pharmacies found" : Results.Count == 1 ? "1 pharmacy found" : $"{Results.Count} pharmacies found";
    }
}
