/*
 * Mutable generic key/value pair with settable properties and a parameterless constructor, unlike
 * the readonly struct in System.Collections.Generic.
 */
using System.Collections.Generic;

namespace ZalneRia.Entitys
{
    public class KeyValuePair<TKey,TValue>
    {
        public KeyValuePair()
        {
        }

        public KeyValuePair(TKey key, TValue value)
        {
            this.Key = key;
            this.Value = value;
        }
        public TKey Key { get; set; }
        public TValue Value { get; set; }
    }
}
