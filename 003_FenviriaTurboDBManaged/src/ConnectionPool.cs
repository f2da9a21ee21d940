/*
 * Keeps a finished LocalSession open for about 100 ms after Disconnect, so that a Connect to the
 * same location in that time can take it back instead of opening the catalog again. Disconnect
 * parks the session in a free ConnectionInfo slot (or a new one), gives it a new id and starts a
 * timer. Connect, CloseSession and the timer callback each find a slot, and when they take or
 * close its session they empty the slot through ClearConnectionInfo. Every access to the slot list
 * runs under a lock on that list, because timer callbacks run on thread-pool threads. Slots are
 * emptied but never removed from the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    /// <summary>
    /// Keeps disconnected sessions open for a short time so they can be reused
    /// </summary>
    internal class ConnectionPool
    {
        private static ConnectionPool connectionPool;
        /// <summary>
        /// When false, Disconnect closes the session at once instead of parking it.
        /// </summary>
        private static bool activePooling = true;

        /// <summary>
        /// Ids run from 1 to int.MaxValue and then wrap to 1, so an emptied slot's id of 0 never
        /// matches a timer's state.
        /// </summary>
        private int lastId;
        private List<ConnectionInfo> connections = new List<ConnectionInfo>(10);

        public ConnectionPool()
        {
        }

        public static ConnectionPool TheConnectionPool
        {
            get
            {
                if (connectionPool == null)
                    connectionPool = new ConnectionPool();
                return connectionPool;
            }
        }

        public void Disconnect(LocalSession session)
        {
            lock (connections)
            {
                // Finish rolls back a running transaction, disposes the session's commands and
                // commits catalog changes, so a parked session holds no open work.
                session.Finish();
                if (activePooling)
                {
                    ConnectionInfo connectionInfo = null;
                    for (int i = 0; i < connections.Count; ++i)
                    {
                        if (connections[i].session == null)
                        {
                            connectionInfo = connections[i];
                            break;
                        }
                    }
                    if (connectionInfo == null)
                    {
                        connectionInfo = new ConnectionInfo();
                        connections.Add(connectionInfo);
                    }
                    connectionInfo.session = session;
                    if (lastId < int.MaxValue)
                        ++lastId;
                    else
                        lastId = 1;
                    connectionInfo.id = lastId;
                    // The timer first fires after 100 ms and carries the id rather than the slot,
                    // so a late callback for a slot that was meanwhile taken and parked again
                    // under a new id finds no match and leaves the new session alone.
                    connectionInfo.timer = new Timer(new TimerCallback(Timer_Callback), connectionInfo.id, 100, 100);
                }
                else
                    session.Close();
            }
        }

        public LocalSession Connect(string location, string password, bool readOnly, bool exclusive, int cacheSizeMB, int timeout)
        {
            LocalSession session;
            lock (connections)
            {
                // The lookup compares only the location, ignoring case, and takes the first match.
                int index = FindConnection(location, readOnly, exclusive);
                if (index >= 0 && connections[index].session.Password != password)
                {
                    // A parked session opened with another password is closed, so the open below
                    // checks this password as a first open does.
                    connections[index].session.Close();
                    ClearConnectionInfo(connections[index]);
                    index = -1;
                }
                if (index >= 0)
                {
                    session = connections[index].session;
                    // Emptying the slot disposes its timer, so the pool will not close the session
                    // after handing it out.
                    ClearConnectionInfo(connections[index]);
                }
                else
                {
                    session = new LocalSession();
                    // Only a newly opened session uses cacheSizeMB and timeout; a reused one keeps
                    // the values it was opened with.
                    session.Open(location, password, cacheSizeMB, timeout);
                }
            }
            return session;
        }

        public void CloseSession(string location, bool readOnly, bool exclusive)
        {
            lock (connections)
            {
                int index = FindConnection(location, readOnly, exclusive);
                if (index >= 0)
                {
                    connections[index].session.Close();
                    ClearConnectionInfo(connections[index]);
                    Log.LogTrace("Connection {0} closed.", location);
                }
            }
        }

        private int FindTimerId(int id)
        {
            int result = -1;
            for (int i = 0; i < connections.Count; ++i)
            {
                if (connections[i] != null && connections[i].id == id)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        private void ClearConnectionInfo(ConnectionInfo connectionInfo)
        {
            // Disposing the timer stops further callbacks, and id 0 keeps a callback that is
            // already queued from matching this slot.
            connectionInfo.timer.Dispose();
            connectionInfo.timer = null;
            connectionInfo.session = null;
            connectionInfo.id = 0;
        }

        private int FindConnection(string location, bool readOnly, bool exclusive)
        {
            int result = -1;
            for (int i = 0; i < connections.Count; ++i)
            {
                if (connections[i].session != null && connections[i].session.Location.Equals(location, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        private void Timer_Callback(object state)
        {
            lock (connections)
            {
                // The state is the id boxed by Disconnect; no match means the session was already
                // taken or closed.
                int index = FindTimerId((int)state);
                if (index >= 0)
                {
                    string location = connections[index].session.Location;
                    connections[index].session.Close();
                    ClearConnectionInfo(connections[index]);
                    Log.LogTrace("Connection {0} closed.", location);
                }
            }
        }

        private class ConnectionInfo
        {
            public Timer timer;
            public LocalSession session;
            public int id;

            public ConnectionInfo()
            {
            }
        }
    }
}
