/*
 * Event data through which a handler returns a password; Password stays null until a handler sets
 * it.
 */
using System;

namespace Fenviria.TurboDBManaged
{
	public class TurboDBPasswordNeededEventArgs : EventArgs
	{
		private string _password;

    public TurboDBPasswordNeededEventArgs() : base()
		{
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}
	}
}
