// Stand-in for ServiceStack.DataAnnotations (part of ServiceStack.OrmLite's old packages, not
// served): the column attributes read by the OrmLite stand-in.

using System;

namespace ServiceStack.DataAnnotations
{
    /// <summary>
    /// The column's value is given by the database: Insert leaves it out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    /// <summary>
    /// The column that Update and GetById find a row by.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
