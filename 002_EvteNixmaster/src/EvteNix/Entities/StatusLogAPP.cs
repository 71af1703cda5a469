/*
 * Wraps a list of errors that starts empty rather than null.
 */
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class StatusLogAPP
    {
        public List<StatusError> ErrorList { get; set; } = new List<StatusError>();
    }
}
