/*
 * Groups command-line tokens into a map from each dash-prefixed key to the plain tokens that
 * follow it. HasKey and GetValues then answer queries against that map.
 */
using System.Collections.Generic;

namespace CloudCom
{
    public class Arguments
    {
        private readonly IDictionary<string, IList<string>> _keys = new Dictionary<string, IList<string>>();

        public Arguments(IEnumerable<string> args)
        {
            // Stays empty until the first dash token appears, so any values given before a key are
            // dropped.
            var key = string.Empty;
            foreach (var val in args)
            {
                if (val.StartsWith("-"))
                {
                    key = val;
                    // A repeated key reuses its existing list, so its values build up across every
                    // occurrence.
                    if (!_keys.ContainsKey(val))
                    {
                        _keys.Add(val, new List<string>());
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        _keys[key].Add(val);
                    }
                }
            }
        }

        public bool HasKey(string key)
        {
            return _keys.ContainsKey(key);
        }

        public IList<string> GetValues(string key)
        {
            IList<string> vals;
            if (_keys.TryGetValue(key, out vals))
            {
                return vals;
            }

            // Returns null rather than an empty list when the key was never given.
            return null;
        }
    }
}
