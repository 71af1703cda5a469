/*
 * Carries one error message string in the ErrorResult property.
 */
using System;

namespace EvteNix.Entities
{
    public class ErrorLog
    {
        public String ErrorResult{ get; set; }
    }
}
