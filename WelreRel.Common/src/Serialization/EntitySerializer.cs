using System;
using System.IO;
using System.Runtime.Serialization;

namespace WelreRel.Common.Serialization {
	public static class EntitySerializer {
		/// <summary>
		/// Deserialisiert ein Byte Array in ein Entity.
		/// </summary>
		/// <typeparam name="T">Typ des deserialisierten Entity-Objektes. Der Typ muss serialisierbar sein.</typeparam>
		/// <param name="buffer">Deserialisierungs-Buffer.</param>
		public static T FromByteArray<T>(byte[] buffer) {
			// T must match the type that was serialized, because DataContractSerializer checks the
			// root element against T's contract.
			using (MemoryStream ms = new MemoryStream(buffer)) {
				DataContractSerializer ser = new DataContractSerializer(typeof(T));
				return (T) ser.ReadObject(ms);
			}
		}
		/// <summary>
		/// Serialisiert ein Entity-Objekt in ein Byte Array.
		/// </summary>
		/// <param name="o">Das Entity-Objekt, welches serialisiert werden soll.</param>
		public static byte[] ToByteArray(object o) {
			using (MemoryStream ms = new MemoryStream()) {
				// The runtime type of o defines the contract, so FromByteArray must be called with
				// that same type.
				DataContractSerializer ser = new DataContractSerializer(o.GetType());
				ser.WriteObject(ms, o);
				// The stream is rewound to the start before it is copied into the buffer.
				ms.Position = 0;
				byte[] buffer = new byte[ms.Length];
				int bytes = (int) ms.Length;
				int readbytes = 0;
				int readlength;
				while (bytes > 0) {
					// Reads one byte per call; the loop stops early if Read returns 0.
					readlength = ms.Read(buffer, readbytes, 1);
					if (readlength == 0) {
						break;
					}
					readbytes += readlength;
					bytes -= readlength;
				}
				return buffer;
			}
		}
	}
}
