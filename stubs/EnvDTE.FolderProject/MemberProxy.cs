// Stand-in helper for Visual Studio's automation model (EnvDTE): a transparent proxy of one of its
// COM interfaces that answers the members it is given by name (a property's getter is "get_Name")
// and refuses any other with NotSupportedException.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace EnvDTE.FolderProject
{
	internal sealed class MemberProxy : RealProxy
	{
		private readonly Dictionary<string, Func<object[], object>> members;

		private MemberProxy(Type type, Dictionary<string, Func<object[], object>> members)
			: base(type)
		{
			this.members = members;
		}

		public static T Create<T>(Dictionary<string, Func<object[], object>> members)
		{
			return (T)new MemberProxy(typeof(T), members).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage)message;
			Func<object[], object> member;
			if (!members.TryGetValue(call.MethodName, out member))
				return new ReturnMessage(new NotSupportedException(call.MethodBase.DeclaringType.Name + "." + call.MethodName + " is served by Visual Studio only."), call);
			return new ReturnMessage(member(call.InArgs), null, 0, call.LogicalCallContext, call);
		}
	}
}
