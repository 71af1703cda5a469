/*
 * A generic list entry: a key, detail text, an untyped Tag and a date.
 */
using System;

namespace EvteNix.Entities
{
    public class GenericItem
    {
        public string Key { get; set; }
        public string Detail { get; set; }
        public object Tag { get; set; }
        public DateTime Fecha { get; set; }
    }
}
