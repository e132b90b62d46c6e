/*
 * Wraps the native CMos calls so that any exception they throw becomes a false return instead of
 * reaching the caller. The return says only whether the call could be made at all. The driver's
 * own answer comes back in three ways: through the ref flag for controls, by the string being set
 * or left alone for text, and folded into the result for a frame. Out values are copied from
 * locals after the try, so they are always assigned.
 */
using System;

namespace Valvinex.Imager
{
	/// <summary>
	/// The driver calls of CMos that read strings, controls and frames.
	/// </summary>
	public partial class CMos
	{
		protected unsafe bool CallGetApiDate(ref string date, uint bufLeng)
		{
			bool gtg = true;
			sbyte* buffer = stackalloc sbyte[(int)bufLeng];
			uint copied;
			try
			{
				// If the driver reports failure, the string keeps the caller's value and gtg stays
				// true. Only the first copied bytes of the buffer become text.
				if (CMos.GetApiDate(buffer, bufLeng, &copied))
					date = new string(buffer, 0, (int)copied);
			}
			catch (System.Exception)
			{
				gtg = false;
			}
			return gtg;
		}

		protected unsafe bool CallGetApiDescription(ref string description, uint bufLeng)
		{
			bool gtg = true;
			sbyte* buffer = stackalloc sbyte[(int)bufLeng];
			uint copied;
			try
			{
				if (CMos.GetApiDescription(buffer, bufLeng, &copied))
					description = new string(buffer, 0, (int)copied);
			}
			catch (System.Exception)
			{
				gtg = false;
			}
			return gtg;
		}

		protected unsafe bool CallGetImagerControl(ref bool success, uint control, out int val, out bool auto)
		{
			bool gtg = true;
			int v = 0;
			sbyte a = 0;
			try
			{
				success = CMos.GetImagerControl(control, &v, &a);
			}
			catch (System.Exception)
			{
				gtg = false;
			}
			val = v;
			// The driver writes auto as a byte, and any nonzero value counts as on. After an
			// exception, val is 0 and auto is false.
			auto = a != 0;
			return gtg;
		}

		protected unsafe bool CallGetImagerControlRange(ref bool success, uint control, out int min, out int max)
		{
			bool gtg = true;
			int mi = 0, ma = 0;
			try
			{
				success = CMos.GetImagerControlRange(control, &mi, &ma);
			}
			catch (System.Exception)
			{
				gtg = false;
			}
			min = mi;
			max = ma;
			return gtg;
		}

		/// <summary>
		/// The driver writes the address of its frame buffer into the first argument; a zero
		/// return or a missing driver gives false.
		/// </summary>
		protected unsafe bool CallGetImage(out void* frame, out uint width, out uint height, out uint bpp)
		{
			ulong buffer = 0;
			uint w = 0, h = 0, b = 0;
			bool gtg;
			try
			{
				// A frame counts only if the call returns nonzero and the address it wrote is
				// nonzero.
				gtg = CMos.GetImage(&buffer, &w, &h, &b) != 0 && buffer != 0;
			}
			catch (System.Exception)
			{
				gtg = false;
			}
			frame = (void*)buffer;
			width = w;
			height = h;
			bpp = b;
			return gtg;
		}
	}
}
