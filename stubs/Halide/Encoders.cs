// Stand-in for the Halide utility library: only the members the API calls.
using System;
using Microsoft.AspNetCore.WebUtilities;

namespace Halide
{
    public static class Encoders
    {
        /// <summary>The 16 bytes of the Guid as 22 URL-safe Base64 characters.</summary>
        public static string ShrinkGuid(Guid value)
        {
            return Base64UrlEncode(value.ToByteArray());
        }

        /// <summary>Base64 with "-" and "_" for "+" and "/", without padding.</summary>
        public static string Base64UrlEncode(byte[] bytes)
        {
            return WebEncoders.Base64UrlEncode(bytes);
        }
    }
}
