// Stand-in for Dapper.Contrib (Dapper.Contrib.Extensions attributes): [Key] marks the key column
// that Get and Delete use; [Write(false)] marks a property that is not a column.
using System;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        // Only Get/GetAll/Delete are handed on here and none of them writes columns, so the flag is
        // not read.
        public WriteAttribute(bool write)
        {
        }
    }
}
