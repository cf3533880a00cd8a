/*
 * Adds an order_id string to the members inherited from Data.
 */
namespace DYGroupBuyApi.GroupBuyHelper
{
    public class KSParpareResponse : Data
    {
        public string order_id { get; set; }
    }
}
