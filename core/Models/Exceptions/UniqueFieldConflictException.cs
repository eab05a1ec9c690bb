/*
 * Carries the name of the unique field whose value is already taken, both in Message and in Field.
 */
using System;

namespace Garmerio.Core.Models.Exceptions
{
    public class UniqueFieldConflictException : Exception
    {
        public UniqueFieldConflictException(string field) : base("A unique field is already in use: " + field)
        {
            Field = field;
        }

        public string Field { get; }
    }
}
