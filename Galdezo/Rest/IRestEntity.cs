using System.Collections.Generic;
using System.IO;

namespace Galdezo.Rest
{
    public interface IRestEntity
    {
        string ID { get; }

        IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request);

        IRestEntity Patch(RestRequestContext request, RestEntry input);

        void Set(RestRequestContext request, string segment, IRestEntity entity);

        void Delete(RestRequestContext request);
    }

    public interface IRestEntity<TID> : IRestEntity
    {
        new TID ID { get; }
    }

    /// <summary>An entity whose content is served as a stream (GET .../$value).</summary>
    public interface IRestStreamProvider
    {
        bool AllowCompression { get; }

        bool PreventCaching { get; }

        bool IsInline(RestRequestContext request);

        Stream GetStream(RestRequestContext request);
    }

    /// <summary>An annotation written as "@Name": Value beside an entity's fields.</summary>
    public interface IRestAnnotation
    {
        string Name { get; }

        object Value { get; }
    }

    /// <summary>The fields of a request body (PATCH/POST), by name, case-insensitive.</summary>
    public class RestEntry : Dictionary<string, object>
    {
        public RestEntry() : base(System.StringComparer.OrdinalIgnoreCase)
        {
        }

        public RestEntry(IDictionary<string, object> values) : base(values, System.StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
