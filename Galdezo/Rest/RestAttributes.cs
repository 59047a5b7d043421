using System;

namespace Galdezo.Rest
{
    /// <summary>A class whose [RestProperty] members and [RestOperation] methods are served by the REST API.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public sealed class RestResourceAttribute : Attribute
    {
    }

    /// <summary>A property served as a path segment (entity, collection) or as a JSON field (value).</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class RestPropertyAttribute : Attribute
    {
        public bool Searchable { get; set; }
    }

    /// <summary>How an operation is called: Default/Action = POST (parameters from the JSON body),
    /// Function = GET (parameters from the query), Delete = DELETE (parameters from the query or body).</summary>
    public enum RestOperationKind
    {
        Default,
        Action,
        Function,
        Delete
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class RestOperationAttribute : Attribute
    {
        public RestOperationKind Type { get; set; }
    }
}
