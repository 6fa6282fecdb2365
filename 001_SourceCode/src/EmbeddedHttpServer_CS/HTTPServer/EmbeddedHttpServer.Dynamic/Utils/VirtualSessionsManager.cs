/*
 * Holds live sessions in a concurrent map keyed by session ID. RegisterSession adds a session and,
 * given a response, also sets a SESSION_ID cookie and attaches the session to the current request.
 * Fetch and Search read the map. DestroySession removes a session and disposes the removed
 * instance. Null or empty IDs count as absent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EmbeddedHttpServer.Core;

namespace EmbeddedHttpServer.Utils
{
    public class VirtualSessionsManager : IVirtualSessionsManager 
    {
        private readonly ConcurrentDictionary<string, VirtualSession> _Sessions = new ConcurrentDictionary<string, VirtualSession>();
        public VirtualSessionsManager()
        {
        }

        public VirtualSession _Fetch(string sessionId)
        {
            return Fetch(sessionId);
        }

        /// <summary>
        /// Returns null both for a null or empty ID and for an unknown one.
        /// </summary>
        public VirtualSession Fetch(string sessionId)
        {
            if (sessionId == null || sessionId == "")
                return null;

            VirtualSession session = null;
            _Sessions.TryGetValue(sessionId, out session);
            return session;
        }

        public delegate bool SessionsSelector(VirtualSession session);

        /// <summary>
        /// Values is a snapshot, so the predicate sees the sessions present when the search began,
        /// and changes made during the loop don't affect it.
        /// </summary>
        public VirtualSession[] Search(SessionsSelector predicate)
        {
            List<VirtualSession> result = new List<VirtualSession>();
            foreach (VirtualSession session in _Sessions.Values)
            {
                if (predicate(session))
                    result.Add(session);
            }

            return result.ToArray();
        }

        /// <summary>
        /// TryAdd leaves an existing entry with the same ID in place, yet the cookie and the
        /// request are still set to the session passed in.
        /// </summary>
        public void RegisterSession(VirtualSession session, HttpResponse response = null)
        {
            _Sessions.TryAdd(session.ID, session);
            if (response != null)
            {
                response.SetCookie("SESSION_ID", session.ID, true, 0, "/");
                response.Request._Session = session;
            }
        }

        /// <summary>
        /// Only a session still in the map is disposed. It is the stored instance for that ID,
        /// which may be a different object from the one passed.
        /// </summary>
        public void DestroySession(VirtualSession session)
        {
            if (session == null)
                return;

            VirtualSession removedSession = null;
            _Sessions.TryRemove(session.ID, out removedSession);
            if (removedSession != null)
            {
                removedSession.Dispose();
            }
        }

        /// <summary>
        /// Same as the overload above, by ID; an unknown ID does nothing.
        /// </summary>
        public void DestroySession(string sessionId)
        {
            if (sessionId == null || sessionId == "")
                return;

            VirtualSession removedSession = null;
            _Sessions.TryRemove(sessionId, out removedSession);
            if (removedSession != null)
            {
                removedSession.Dispose(); 
            }
        }
    }
}
