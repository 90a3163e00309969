// Stand-in for the game's ZRpc: named calls over a socket. Invoke writes the name and the arguments
// into a package and sends it; Update (run by ZNet each frame) reads what arrived and calls the
// handler registered under that name (a name with no handler is dropped).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRpc
{
	public ISocket m_socket;
	private readonly Dictionary<string, (Type type, Delegate handler)> m_functions = new();

	public ZRpc(ISocket socket) => m_socket = socket;

	public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (typeof(T), f);

	public void Invoke(string method, params object[] parameters)
	{
		if (!m_socket.IsConnected()) return;
		var pkg = new ZPackage();
		pkg.Write(method);
		foreach (object p in parameters) WriteParameter(pkg, p);
		m_socket.Send(pkg);
	}

	public void Update()
	{
		ZPackage pkg;
		while ((pkg = m_socket.Recv()) != null)
		{
			string method = pkg.ReadString();
			if (!m_functions.TryGetValue(method, out var f)) continue;
			try
			{
				f.handler.DynamicInvoke(this, ReadParameter(pkg, f.type));
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
		}
	}

	private static void WriteParameter(ZPackage pkg, object p)
	{
		switch (p)
		{
			case ZPackage v: pkg.Write(v); break;
			case string v: pkg.Write(v); break;
			case int v: pkg.Write(v); break;
			case long v: pkg.Write(v); break;
			case float v: pkg.Write(v); break;
			case bool v: pkg.Write(v); break;
			default: throw new ArgumentException("ZRpc cannot send a " + p?.GetType().Name);
		}
	}

	private static object ReadParameter(ZPackage pkg, Type type)
	{
		if (type == typeof(ZPackage)) return pkg.ReadPackage();
		if (type == typeof(string)) return pkg.ReadString();
		if (type == typeof(int)) return pkg.ReadInt();
		if (type == typeof(long)) return pkg.ReadLong();
		if (type == typeof(float)) return pkg.ReadSingle();
		if (type == typeof(bool)) return pkg.ReadBool();
		throw new ArgumentException("ZRpc cannot receive a " + type.Name);
	}
}
