using Newtonsoft.Json;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    /// <summary>
    /// One pickup point as JsonParser stores it; APACZKA's JSON maps onto it directly.
    /// </summary>
    public class PointData
    {
        [JsonProperty("foreign_access_point_id")]
        public string Id { get; set; }
        /// <summary>The carrier whose point it is, for example DPD.</summary>
        public string Supplier { get; set; }
        public string Name { get; set; }
        public string Street { get; set; }
        [JsonProperty("postal_code")]
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Description { get; set; }
    }
}
