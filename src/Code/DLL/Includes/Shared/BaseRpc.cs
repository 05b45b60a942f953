/*
 * Abstract base for device RPC transports. Each derived class implements authentication, test-mode
 * switching and request sending, and each of these reports an RpcErrors code. The base creates one
 * RpcDataBuilder per instance and exposes it so subclasses can encode commands from the shared
 * header layout.
 */
using System;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC
{
	public abstract class BaseRpc
	{
		/// <summary>
		/// Created in the constructor, so RpcBuilder is non-null for every instance.
		/// </summary>
		private RpcDataBuilder mRpcDataBuilder = null;
		protected RpcErrors mErrCode = RpcErrors.RpcOK;

		public abstract RpcErrors Authenticate(string pDeviceUrl);
		public abstract RpcErrors EnterTestMode();
		public abstract RpcErrors ExitTestMode();
		public abstract RpcErrors Send(byte[] pRpcData, uint pMaxResponseTime, out RpcResponse pRpcResponse);
		public abstract RpcErrors Send(byte[] pRpcData, out RpcResponse pRpcResponse);
		public abstract RpcErrors SendRequest(byte pRequestId, byte pModifier, byte[] pData, uint pMaxResponseTime, out RpcResponse pResponse);
		public abstract RpcErrors SendRequest(byte pRequestId, byte pModifier, byte[] pData, out RpcResponse pResponse);
		public RpcErrors ErrCode { get { return mErrCode; } }
		public RpcDataBuilder RpcBuilder { get { return mRpcDataBuilder; } }
		
		public BaseRpc()
		{
			mRpcDataBuilder = new RpcDataBuilder();
		}

		public static string GetDllVersion()
		{
			// Reads the informational version from the assembly containing this code, not from the
			// calling application.
			System.Reflection.AssemblyInformationalVersionAttribute attribute = System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
			return attribute.InformationalVersion;
		}
	}
}
