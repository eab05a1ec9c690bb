/*
 * Attribute that attaches a list of string values to whatever it marks.
 */
using System;

namespace Garmerio.API.Services
{
    public class Authorize : Attribute
    {
        public string[] Values { get; }
        public Authorize(params string[] values) => Values = values;            
    }
}
