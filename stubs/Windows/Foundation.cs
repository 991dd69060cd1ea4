/*
 * Stand-in for the Windows Runtime API, which cannot be had here: only the members that UWPAdapter
 * and UWPArmband call, over the simulated armband in SimulatedArmband.cs. This file holds the
 * foundation, buffer, reader and cryptography pieces.
 */
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public uint UnconsumedBufferLength { get { return (uint)(bytes.Length - position); } }

        public byte ReadByte()
        {
            if (position >= bytes.Length)
            {
                throw new InvalidOperationException("The buffer holds no more data.");
            }
            return bytes[position++];
        }

        public void ReadBytes(byte[] value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = ReadByte();
            }
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static Windows.Storage.Streams.IBuffer CreateFromByteArray(byte[] value)
        {
            return new Windows.Storage.Streams.ByteBuffer((byte[])value.Clone());
        }
    }
}
