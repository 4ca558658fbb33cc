/*
 * Serializable receipt line: item count, name, and price in hundredths.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.WBPayPlugin
{
    public class Position
    {
        public int count { get; set; }
        public string name { get; set; }
        public int price { get; set; }
    }
}
