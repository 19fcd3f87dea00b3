// Stand-in for the host library Awoo.IO: a persistent first-in first-out queue in one file.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Awoo.IO
{
    /// <summary>
    /// The file holds a header (head slot, count) and at most capacity records of
    /// Marshal.SizeOf(itemType) bytes, reused as a ring. Fields are written at their marshalled
    /// offsets one by one (Mono cannot marshal a DateTime field): ByValTStr strings cut to
    /// SizeConst - 1 bytes, DateTime as its binary form. The file is opened for each call, so the
    /// entries outlive this instance.
    /// </summary>
    public class FileQueue
    {
        private const int HeaderSize = 8;
        private readonly string _Path;
        private readonly Type _ItemType;
        private readonly int _Capacity;
        private readonly int _ItemSize;

        public FileQueue(string path, Type itemType, int capacity)
        {
            _Path = path;
            _ItemType = itemType;
            _Capacity = capacity;
            _ItemSize = Marshal.SizeOf(itemType);
        }

        public int Count
        {
            get { return this.Access((stream, head, count) => count); }
        }

        public void Enqueue(object item)
        {
            this.Access((stream, head, count) =>
            {
                if (count >= _Capacity)
                {
                    throw new InvalidOperationException("The queue is full.");
                }

                var buffer = new byte[_ItemSize];
                foreach (var field in _ItemType.GetFields())
                {
                    int offset = (int)Marshal.OffsetOf(_ItemType, field.Name);
                    var value = field.GetValue(item);
                    if (value is DateTime)
                    {
                        BitConverter.GetBytes(((DateTime)value).ToBinary()).CopyTo(buffer, offset);
                    }
                    else if (value != null)
                    {
                        var bytes = Encoding.Default.GetBytes((string)value);
                        Array.Copy(bytes, 0, buffer, offset, Math.Min(bytes.Length, SizeConst(field) - 1));
                    }
                }

                stream.Position = HeaderSize + (long)((head + count) % _Capacity) * _ItemSize;
                stream.Write(buffer, 0, _ItemSize);
                WriteHeader(stream, head, count + 1);
                return item;
            });
        }

        public object Peek()
        {
            return this.Access(this.ReadHead);
        }

        public object Dequeue()
        {
            return this.Access((stream, head, count) =>
            {
                var item = this.ReadHead(stream, head, count);
                WriteHeader(stream, (head + 1) % _Capacity, count - 1);
                return item;
            });
        }

        private object ReadHead(FileStream stream, int head, int count)
        {
            if (count == 0)
            {
                throw new InvalidOperationException("The queue is empty.");
            }

            var buffer = new byte[_ItemSize];
            stream.Position = HeaderSize + (long)head * _ItemSize;
            stream.Read(buffer, 0, _ItemSize);
            var item = Activator.CreateInstance(_ItemType);
            foreach (var field in _ItemType.GetFields())
            {
                int offset = (int)Marshal.OffsetOf(_ItemType, field.Name);
                if (field.FieldType == typeof(DateTime))
                {
                    field.SetValue(item, DateTime.FromBinary(BitConverter.ToInt64(buffer, offset)));
                }
                else
                {
                    int length = Array.IndexOf(buffer, (byte)0, offset, SizeConst(field)) - offset;
                    field.SetValue(item, Encoding.Default.GetString(buffer, offset, length));
                }
            }

            return item;
        }

        private static int SizeConst(FieldInfo field)
        {
            return ((MarshalAsAttribute)Attribute.GetCustomAttribute(field, typeof(MarshalAsAttribute))).SizeConst;
        }

        private T Access<T>(Func<FileStream, int, int, T> action)
        {
            using (var stream = new FileStream(_Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var header = new byte[HeaderSize];
                stream.Read(header, 0, HeaderSize);
                return action(stream, BitConverter.ToInt32(header, 0), BitConverter.ToInt32(header, 4));
            }
        }

        private static void WriteHeader(FileStream stream, int head, int count)
        {
            stream.Position = 0;
            stream.Write(BitConverter.GetBytes(head), 0, 4);
            stream.Write(BitConverter.GetBytes(count), 0, 4);
        }
    }
}
