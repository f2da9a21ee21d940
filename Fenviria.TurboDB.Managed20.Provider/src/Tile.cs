/*
 * Holds one tile's bytes, multi times the given size, along with a lock count, a modified flag and
 * its identity: the owning storage's first tile, its index in that storage and its position in the
 * tile space. It also carries links into a doubly linked list, which Unchain leaves by joining its
 * neighbours.
 */
using System;
namespace Fenviria.TurboDBManaged
{
	internal class Tile
	{
		internal Tile(int size, short multi)
		{
            data = new byte[multi * size];
            this.multi = multi;
		}

		/// <summary>
		/// Each Lock must be matched by one Unlock; PageSite pairs them in EnsurePageLoaded and
		/// ReleaseTile.
		/// </summary>
		internal void Lock()
		{
			++locks;
		}

		internal void Unlock()
		{
			--locks;
		}

		internal int Locks
		{
			get { return locks; }
		}

		internal void SetId(int firstTileNo, int tileIdx)
		{
			this.firstTileNo = firstTileNo;
			this.tileIdx = tileIdx;
		}

		internal bool Modified
		{
			get { return modified; }
			set 
            {
                modified = value; 
            }
		}

		internal void Reset()
		{
			// Clears identity, modified flag and links, but leaves data, tileIdx and the lock
			// count unchanged.
			firstTileNo = -1;
			modified = false;
            prior = null;
            next = null;
            tileNo = -1;
		}

        internal void Unchain()
        {
            Tile oldPrior = prior;
            Tile oldNext = next;
            if (prior != null)
            {
                prior.next = oldNext;
                prior = null;
            }
            if (next != null)
            {
                next.prior = oldPrior;
                next = null;
            }
        }

		internal byte[] Data { get { return data; } }

		#region Fields
		internal int firstTileNo;
		internal int tileIdx;       // Index into storage
        internal int tileNo;        // Position in tileSpace
        internal short multi;        

		internal bool modified;
		int locks;
        internal Tile next;
        internal Tile prior;

        internal byte[] data; 
		#endregion

	}
}
