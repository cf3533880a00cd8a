namespace DYGroupBuyApi
{
    /// <summary>A store (point of interest) of a life-service account, as listed in QueryPoiInfo.pois[].poi.</summary>
    public class Poi
    {
        public string poi_id { get; set; }
        public string poi_name { get; set; }
        public string address { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
}
