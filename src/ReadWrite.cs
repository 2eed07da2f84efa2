using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace PelriLin
{
	/// <summary>
	/// Methods to read and write types (Int16, String, partially native) to/from a TcpClient.
	/// </summary>
	public class ReadWrite {
		/// <summary>
		/// Obtains the next Event ID and sets the index to the next read point (after the ID). If any error
		/// occurs, an exception will be thrown.
		/// </summary>
		/// <returns>16 bit Int representing the event waiting</returns>
		public static Int16 ReadEventID(TcpClient client) {
			// On this path event ids are two bytes.
			return ReadInt16(client);
		}

		/// <summary>
		/// Attempts to read a number of bytes from the bsae stream, and if successful, returns a byte[] containing
		/// the results. Because data is sent using exact sizes by the server, this is used for reading
		/// data of an exact length, eg, an exact number of bytes for an ID, or the exact number of bytes
		/// for the length integer ahead of reading the string.
		/// </summary>
		/// <param name="Client">Client to read raw bytes from</param>
		/// <param name="BytesToRead">Exact amount to read in bytes</param>
		/// <returns>Byte[] containing both exact amount of data requested</returns>
		public static byte[] ReadExactBytes(TcpClient Client, int BytesToRead) {
			// A count of zero returns an empty array without reading.
			byte[] ToReturn = new byte[BytesToRead];
			try {
				int Count = 0;
				while (Count < BytesToRead) {
					int Next = Client.GetStream().ReadByte();
					if (Next == -1)
						throw new Exception("Client lost on read!");
					ToReturn[Count] = (byte)Next;
					Count++;
				}
			} catch {
				// Any failure, including end of stream, is rethrown with this one message, and the
				// original exception is dropped.
				throw new Exception("Client lost on read!");
			}
			return ToReturn;
		}

		/// <summary>
		/// Reads and returns 2 bytes from the client stream and returns the Int16 at that point
		/// </summary>
		/// <param name="Client">Client whose stream to read from</param>
		/// <returns>Int16 value</returns>
		public static Int16 ReadInt16(TcpClient client) {
			byte[] R = new byte[2];
			try {
				for (int i = 0; i < 2; i++) {
					int Next = client.GetStream().ReadByte();
					if (Next == -1)
						throw new Exception("Client lost on read!");
					R[i] = (byte)Next;
				}
			} catch {
				throw new Exception("Client lost on read!");
			}

			// BitConverter uses the machine byte order. On a little-endian machine, bytes 0x01
			// 0x02 give 0x0201, which is 513.
			return BitConverter.ToInt16(R,0);
			
		}

		public static UInt16 ReadUshort(TcpClient client) {
			byte[] R = new byte[2];
            try {
                for (int i = 0; i < 2; i++) {
                    R[i] = ReadExactBytes(client, 1)[0];
                }
            } catch {
				throw new Exception("client lost on read!");
			}

			return BitConverter.ToUInt16(R, 0);
			
		}

		public static string ReadString(TcpClient client) {
			byte[] Read;
			try {
				// The length prefix is one byte, so strings are 0 to 255 bytes long. A prefix of 5
				// is followed by 5 bytes.
				Read = ReadExactBytes(client, (ReadExactBytes(client,1))[0]);
			} catch {
				throw new Exception("Client lost on read!");
			}
			// ASCII decoding turns bytes above 127 into '?'.
			return Encoding.ASCII.GetString(Read);
		}

		public static bool ReadBool(TcpClient client) {
			try {
				int Outgoing = ReadExactBytes(client, 1)[0];
				// Only 1 is true, and every other byte value reads as false.
				if (Outgoing == 1)
					return true;
				return false;
			} catch {
				throw new Exception("Client lost on read!");
			}
		}

		public static byte ReadByte(TcpClient client) {
            try {
                return ReadExactBytes(client,1)[0];
            } catch {
                throw new Exception("Client lost on read!");
            }
		}

		public static void Write(TcpClient Client, byte[] message) {
			try {
				Client.GetStream().Write(message, 0, message.Length);
				Client.GetStream().Flush();
			} catch (Exception) {
				throw new Exception("Client lost on read!");
			}
		}

		public static void Write(TcpClient Client, Int16 Int16) {
			Write(Client, BitConverter.GetBytes(Int16));
		}

		public static void Write(TcpClient Client, UInt16 Ushort) {
			Write(Client, BitConverter.GetBytes(Ushort));
		}

		public static void Write(TcpClient Client, String message) {
			if (message.Length > 255)
				throw new Exception("String error in ServerClientConnection Write-String - Message provided longer than maximum.");
			try {
                // On little-endian machines, element 0 is the low byte of the length. The 255
                // limit above ensures that byte holds the whole length.
                Client.GetStream().WriteByte(BitConverter.GetBytes(message.Length)[0]);
                // ASCII writes one byte per character, with non-ASCII characters becoming '?', so
                // the byte count equals message.Length.
                Client.GetStream().Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
                Client.GetStream().Flush();
            } catch {
                throw new Exception("Client lost on read!");
            }
		}

		public static void Write(TcpClient Client, byte message) {
			Write(Client, new byte[] { message });
		}

		/// <summary>
		/// A bool is sent as one byte, 1 or 0, matching ReadBool.
		/// </summary>
		public static void Write(TcpClient Client, bool truefalse) {
			if (truefalse)
				Write(Client, (byte)1);
			else
				Write(Client, (byte)0);
		}

		public static void WriteEventID(TcpClient Client, Int16 ID) {
			Write(Client, ID);
		}
	}
}
