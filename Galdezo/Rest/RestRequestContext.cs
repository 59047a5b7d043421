using System.Threading;

namespace Galdezo.Rest
{
    /// <summary>The OData metadata level a request asks for (odata.metadata / $metadata); spellings joined.</summary>
    public enum ODataMetadataLevel
    {
        None,
        Minimal,
        Full,
        full = Full,
        Verbose = Full,
    }

    /// <summary>The context of one REST request: its session (the agent's ZoneContext) and metadata level.</summary>
    public class RestRequestContext
    {
        private static readonly AsyncLocal<RestRequestContext> current = new AsyncLocal<RestRequestContext>();

        public static RestRequestContext Current
        {
            get { return current.Value; }
            set { current.Value = value; }
        }

        public object Session { get; set; }

        public ODataMetadataLevel Metadata { get; set; }

        public RestRequestContext(object session, ODataMetadataLevel metadata = ODataMetadataLevel.Minimal)
        {
            Session = session;
            Metadata = metadata;
        }
    }
}
