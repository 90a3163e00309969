// Stand-in for the game's ZPackage: a byte buffer written and read in order.
using System.IO;

public class ZPackage
{
	private readonly MemoryStream m_stream = new();
	private readonly BinaryWriter m_writer;
	private readonly BinaryReader m_reader;

	public ZPackage()
	{
		m_writer = new BinaryWriter(m_stream);
		m_reader = new BinaryReader(m_stream);
	}

	/// <summary>A package holding these bytes, read from the start.</summary>
	public ZPackage(byte[] data) : this()
	{
		m_writer.Write(data);
		m_stream.Position = 0;
	}

	public void Write(int data) => m_writer.Write(data);
	public void Write(long data) => m_writer.Write(data);
	public void Write(float data) => m_writer.Write(data);
	public void Write(bool data) => m_writer.Write(data);
	public void Write(string data) => m_writer.Write(data ?? "");
	public void Write(byte[] data)
	{
		m_writer.Write(data.Length);
		m_writer.Write(data);
	}
	public void Write(ZPackage pkg) => Write(pkg.GetArray());

	public int ReadInt() => m_reader.ReadInt32();
	public long ReadLong() => m_reader.ReadInt64();
	public float ReadSingle() => m_reader.ReadSingle();
	public bool ReadBool() => m_reader.ReadBoolean();
	public string ReadString() => m_reader.ReadString();
	public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
	public ZPackage ReadPackage() => new(ReadByteArray());

	public byte[] GetArray() => m_stream.ToArray();
}
