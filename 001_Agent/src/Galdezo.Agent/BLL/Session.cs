/*
 * Exposes the sessions known to UserSessions as REST entities. Every List call builds fresh
 * Session objects, and the one whose session ID matches the caller's user is marked primary.
 */
using System.Collections.Generic;

using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL
{
    public class Session : Entity<int>
    {
        private readonly int id;
        private readonly string name;
        private readonly bool primary;

        [RestProperty] public override int ID { get { return id; } }

        [RestProperty]
        public string Name { get { return name; } }

        [RestProperty]
        public bool Primary { get { return primary; } }

        internal Session(int id, string name, bool primary)
        {
            this.id = id;
            this.name = name;
            this.primary = primary;
        }

        /// <summary>
        /// Full metadata gets two annotations, readonly and important, both false; any other level
        /// gets none.
        /// </summary>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                return new IRestAnnotation[]
                {
                    new RestBooleanAnnotation("#readonly", false),
                    new RestBooleanAnnotation("#important", false),
                };
            }

            return new IRestAnnotation[0];
        }
    }

    public class Sessions : EntityCollection<int, Session>
    {
        internal Sessions()
        {
        }

        public override Session Get(ZoneContext context, int id)
        {
            // Linear search over a freshly built list; returns null when no session has this ID.
            foreach (var session in List(context))
            {
                if (session.ID == id)
                    return session;
            }
            return null;
        }

        public override IEnumerable<Session> List(ZoneContext context)
        {
            Session session;
            foreach (var id in UserSessions.List())
            {
                // When the caller has no user, the nullable comparison is false, so no session is
                // marked primary.
                session = new Session(id.GetContext().User.SessionID, id.GetContext().User.UserName, context.User?.SessionID == id.GetContext().User.SessionID);
                yield return session;
            }
        }

        /// <summary>Forgets the zone context of a user session that logged off.</summary>
        internal void Logout(int id)
        {
            // Unknown IDs, and sessions without a context or zone, stop at the null checks and do
            // nothing.
            var context = UserSessions.Get(id)?.GetContext();
            context?.ZoneInfo?.RemoveContext(context.User);
        }
    }
}
