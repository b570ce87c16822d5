// Stand-in for the maker's ContactCenter socket library: named values sent to the CCA server as one argument.
using System.Collections.Generic;
using System.Text;

namespace ContactCenter
{
    /// <summary>
    /// ToString gives one "key=value" line per entry; in keys and values \ is written \\, a line break \n and = \=.
    /// </summary>
    public class PropertyList
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string this[string key]
        {
            get { return _values.TryGetValue(key, out string v) ? v : null; }
            set { _values[key] = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in _values)
            {
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value));
            }
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("=", "\\=");
        }
    }
}
