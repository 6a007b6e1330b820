/*
 * Marker attribute with no data; only its presence matters.
 */
using System;

namespace Synevan.Data
{
    public class HasSafetyAttribute : Attribute
    {
        public HasSafetyAttribute()
        {

        }
    }
}
