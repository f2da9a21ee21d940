/*
 * Keeps one process-wide list of database sessions so that a disconnected session can be handed
 * out again instead of reopened. With pooling on, Disconnect finishes a session and parks it in a
 * free slot whose timer closes it after 100 ms, unless Connect claims it by location first. With
 * pooling off, the session is closed at once. Every slot change happens under a lock on the
 * connections list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {
	internal class ConnectionPool {

		public static ConnectionPool TheConnectionPool {
			get {
				if (connectionPool == null)
					connectionPool = new ConnectionPool();
				return connectionPool;
			}
		}


		public void Disconnect(LocalSession session) {
			lock (connections) {
				session.Finish();
				if (activePooling) {
					// Monitor locks are re-entrant, so this inner lock on the same list does not
					// block.
					lock (connections) {
						ConnectionInfo connectionInfo = null;
						// Find connection info with null as session
						for (int i = 0; i < connections.Count; i++)
							if (connections[i].session == null) {
								connectionInfo = connections[i];
								break;
							}
						// If there was no connection info with null session, create a new instance
						if (connectionInfo == null) {
							connectionInfo = new ConnectionInfo();
							connections.Add(connectionInfo);
						}
						// Store session and its id (which is new for each connection)
						connectionInfo.session = session;
						// Ids wrap from Int32.MaxValue back to 1, so 0 stays reserved for free
						// slots.
						if (lastId < Int32.MaxValue)
							lastId++;
						else
							lastId = 1;
						connectionInfo.id = lastId;
						// The timer carries the slot's id rather than the slot itself, so a
						// callback for a slot that was already claimed or reused finds no match.
						connectionInfo.timer = new Timer(Timer_Callback, connectionInfo.id, 100, 100);
					}
				} else
					session.Close();
			}
		}


		public LocalSession Connect(string location, string password, bool readOnly, bool exclusive, int cacheSizeMB, int timeout) {
			LocalSession session;
			lock (connections) {
				int foundIndex = FindConnection(location, readOnly, exclusive);
				// A parked session is reused, and freeing its slot also disposes its close timer.
				if (foundIndex >= 0) {
					session = connections[foundIndex].session;
					ClearConnectionInfo(connections[foundIndex]);
				} else {
					session = new LocalSession();
					session.Open(location, password, cacheSizeMB, timeout);
				}
			}
			return session;
		}


		public void CloseSession(string location, bool readOnly, bool exclusive) {
			lock (connections) {
				int foundIndex = FindConnection(location, readOnly, exclusive);
				if (foundIndex >= 0) {
					connections[foundIndex].session.Close();
					ClearConnectionInfo(connections[foundIndex]);
					Log.LogTrace("Connection {0} closed.", location);
				}
			}
		}


		private int FindTimerId(int id) {
			int foundIndex = -1;
			for (int i = 0; i < connections.Count; i++)
				if (connections[i] != null && connections[i].id == id) {
					foundIndex = i;
					break;
				}
			return foundIndex;
		}


		private void ClearConnectionInfo(ConnectionInfo connectionInfo) {
			connectionInfo.timer.Dispose();
			connectionInfo.timer = null;
			connectionInfo.session = null;
			connectionInfo.id = 0;
		}


		private int FindConnection(string location, bool readOnly, bool exclusive) {
			int foundIndex = -1;
			for (int i = 0; i < connections.Count; i++) {
				if (((connections[i].session != null) && (connections[i].session.Location.Equals(location, StringComparison.InvariantCultureIgnoreCase)))) {
					foundIndex = i;
					break;
				}
			}
			return foundIndex;
		}


		private void Timer_Callback(object state) {
			lock (connections) {
				// Example: a session parked with id 7 is claimed by Connect, which zeroes the slot
				// id. A callback for 7 that is already waiting on the lock then finds no slot and
				// closes nothing.
				int foundIndex = FindTimerId((int) state);
				if (foundIndex >= 0) {
					string location = connections[foundIndex].session.Location;
					connections[foundIndex].session.Close();
					ClearConnectionInfo(connections[foundIndex]);
					Log.LogTrace("Connection {0} closed.", location);
				}
			}
		}

		#region Privates

		private static bool activePooling = false;


		private class ConnectionInfo {
			public Timer timer;
			public LocalSession session;
			public int id;
		}

		private static ConnectionPool connectionPool;
		private List<ConnectionInfo> connections = new List<ConnectionInfo>(10);
		private int lastId;

		#endregion
	}
}
