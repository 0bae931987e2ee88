/*
 * Extension helpers that fit sequences to an exact length and turn configuration values into
 * bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConfigLib
{
	static class IrConfigExtensions
	{
		public static IEnumerable<T> Pad<T>(this IEnumerable<T> data, int count)
		{
			var padding = Enumerable.Repeat<T>(default(T), count);
			var outp = Enumerable.Concat(data, padding);
			// Take also truncates: [1,2] with count 4 gives 1,2,0,0.
			return outp.Take(count);
		}

		public static IEnumerable<byte> ToBytes(this ConfigMapEntry map) {
			return BitConverter.GetBytes (map.Version).Concat(BitConverter.GetBytes(map.EntryNumber));
		}

		public static byte[] ToBytes(this DacMapping map) {
			// Byte 0 stays zero.
			byte[] outp = new byte [4];
			outp [1] = map.Low;
			outp [2] = map.Medium;
			outp [3] = map.High;

			return outp;
		}

		public static byte[] ToBytes(this LedMode mode) {
			uint converted = (uint)mode.IdleMode;

			// Disabled sets bit 31, so disabled Cylon gives 0x80000001.
			if(mode.Disabled)
				converted |= 1u << 31;

			return BitConverter.GetBytes (converted);
		}
	}
}
