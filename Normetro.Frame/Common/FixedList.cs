using System.Collections.Generic;

namespace Normetro.Frame.Common
{
    /// <summary>A two-way map: a key is found from its value as well (e.g. "colour,size" from a SKU id).</summary>
    public class FixedList
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();
        private readonly Dictionary<object, object> keys = new Dictionary<object, object>();

        public void Add(object key, object value)
        {
            values[key] = value;
            keys[value] = key;
        }

        public object GetKey(object value) => keys.TryGetValue(value, out object key) ? key : null;
    }
}
