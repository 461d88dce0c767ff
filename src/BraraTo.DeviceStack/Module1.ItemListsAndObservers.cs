/*
 * Holds helpers of four kinds. Copy and remove routines serve several counted item arrays kept in
 * CoTaskMem buffers. Parity and checksum helpers encode and decode 16-bit identifiers. Other
 * helpers convert between raw byte blocks, hex text and strings. The item-array routines share one
 * layout (used count at offset 4, allocated count at offset 8, buffer at offset 12) and differ
 * only in element size. The observer functions keep one read cursor at offset 0, so profile and
 * priority lookups on the same observer move the same position.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
	internal static unsafe svdidata.SVNDataItems* VNDataItemsAssign(svdidata.SVNDataItems* target, svdidata.SVNDataItems* source)
	{
		// Self-assignment is skipped; otherwise the target's old buffer is freed before anything
		// is copied, so the target does not keep its previous elements.
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			// The new buffer is sized from the allocated count at 12 bytes a slot and zeroed, but
			// only the used count is copied; for example, 3 used of 8 allocated gives a 96-byte
			// buffer with 36 bytes copied and the rest zero.
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 12));
				// If CoTaskMemAlloc returns 0, both counts are reset to 0, leaving an empty list
				// with a null buffer.
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 12));
					// A null source buffer leaves the target's zeroed slots in place, while the
					// counts copied from the source remain.
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 12));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool VNDataItemsRemove(svdidata.SVNDataItems* items, uint id)
	{
		bool removed;
		// Only indices below the used count are accepted; any other index returns false and
		// changes nothing.
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			// Elements after id shift down one slot; for example, with 5 used and id 1, the three
			// elements at 2..4 move to 1..3. The buffer is not shrunk, and the allocated count
			// stays the same.
			memmove(*(int*)((nint)items + 12) + (int)(id * 12u), *(int*)((nint)items + 12) + (int)(id * 12u) + 12, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 12u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	internal static unsafe svdidata.SOiAccessItems* OiAccessItemsAssign(svdidata.SOiAccessItems* target, svdidata.SOiAccessItems* source)
	{
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 80));
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 80));
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 80));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OiAccessItemsRemove(svdidata.SOiAccessItems* items, uint id)
	{
		bool removed;
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			// The stride is 80 bytes; for example, with 4 used and id 0, 240 bytes move down.
			memmove(*(int*)((nint)items + 12) + (int)(id * 80u), *(int*)((nint)items + 12) + (int)(id * 80u) + 80, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 80u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	internal static unsafe svdidata.SIOfflineBlacklistItems* OfflineBlacklistItemsAssign(svdidata.SIOfflineBlacklistItems* target, svdidata.SIOfflineBlacklistItems* source)
	{
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			// Slots are 40 bytes here; an allocated count of zero leaves a null buffer even when
			// the source has one.
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 40));
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 40));
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 40));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OfflineBlacklistItemsRemove(svdidata.SIOfflineBlacklistItems* items, uint id)
	{
		bool removed;
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			// The stride is 40 bytes; removing the last index moves 0 bytes and only lowers the
			// count.
			memmove(*(int*)((nint)items + 12) + (int)(id * 40u), *(int*)((nint)items + 12) + (int)(id * 40u) + 40, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 40u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	internal static unsafe svdidata.SIOfflineAccessItems* OfflineAccessItemsAssign(svdidata.SIOfflineAccessItems* target, svdidata.SIOfflineAccessItems* source)
	{
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 40));
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 40));
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 40));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OfflineAccessItemsRemove(svdidata.SIOfflineAccessItems* items, uint id)
	{
		bool removed;
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			memmove(*(int*)((nint)items + 12) + (int)(id * 40u), *(int*)((nint)items + 12) + (int)(id * 40u) + 40, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 40u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	internal static unsafe svdidata.SIOfflineEventItems* OfflineEventItemsAssign(svdidata.SIOfflineEventItems* target, svdidata.SIOfflineEventItems* source)
	{
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			// Slots are 96 bytes for this list.
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 96));
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 96));
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 96));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OfflineEventItemsRemove(svdidata.SIOfflineEventItems* items, uint id)
	{
		bool removed;
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			// The stride is 96 bytes; for example, with 3 used and id 1, one 96-byte element
			// moves.
			memmove(*(int*)((nint)items + 12) + (int)(id * 96u), *(int*)((nint)items + 12) + (int)(id * 96u) + 96, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 96u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	internal static unsafe svdidata.SIOSSAccessItems* OSSAccessItemsAssign(svdidata.SIOSSAccessItems* target, svdidata.SIOSSAccessItems* source)
	{
		if ((nint)source != (nint)target)
		{
			if (*(int*)((nint)target + 12) != 0)
			{
				CoTaskMemFree(*(int*)((nint)target + 12));
			}

			*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
			*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
			// Slots are 24 bytes for this list.
			if (*(int*)((nint)target + 8) != 0)
			{
				*(int*)((nint)target + 12) = CoTaskMemAlloc((uint)(*(int*)((nint)target + 8) * 24));
				if (*(int*)((nint)target + 12) != 0)
				{
					memset(*(int*)((nint)target + 12), 0, (uint)(*(int*)((nint)target + 8) * 24));
					if (*(int*)((nint)source + 12) != 0)
					{
						memcpy(*(int*)((nint)target + 12), *(int*)((nint)source + 12), (uint)(*(int*)((nint)target + 4) * 24));
					}
				}
				else
				{
					*(int*)((nint)target + 4) = 0;
					*(int*)((nint)target + 8) = 0;
				}
			}
			else
			{
				*(int*)((nint)target + 12) = 0;
			}
		}

		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OSSAccessItemsRemove(svdidata.SIOSSAccessItems* items, uint id)
	{
		bool removed;
		if (id >= 0u && id < (uint)(*(int*)((nint)items + 4)))
		{
			memmove(*(int*)((nint)items + 12) + (int)(id * 24u), *(int*)((nint)items + 12) + (int)(id * 24u) + 24, ((uint)(*(int*)((nint)items + 4)) - id - 1u) * 24u);
			*(int*)((nint)items + 4) = *(int*)((nint)items + 4) - 1;
			removed = true;
		}
		else
		{
			removed = false;
		}

		return removed;
	}

	/// <summary>
	/// A thin wrapper over the CRT _localtime64, turning a 64-bit time value into a tm structure.
	/// </summary>
	internal static unsafe tm* bpd(long* _Time)
	{
		tm* result = _localtime64(_Time);
		return result;
	}

	/// <summary>
	/// A thin wrapper over the CRT _mktime64, turning a tm structure back into a 64-bit time value.
	/// </summary>
	internal static unsafe long bpe(tm* _Tm)
	{
		long result = _mktime64(_Tm);
		return result;
	}

	internal static byte AddParity(byte value)
	{
		// Computes even parity over the low 7 bits: three XOR folds reduce them to one bit, which
		// goes into bit 0 while the data bits shift up to bits 1..7. For example, 0x01 has one set
		// bit, so the parity bit is 1 and the result is 0x03; 0x03 has two, giving 0x06.
		byte parity = (byte)(value & 127u);
		parity = (byte)(parity & 15u ^ (uint)(parity >> 4));
		parity = (byte)(parity & 3u ^ (uint)(parity >> 2));
		parity = (byte)(parity & 1u ^ (uint)(parity >> 1));
		byte result = (byte)(parity & 1u | (uint)value << 1 & 254u);
		return result;
	}

	internal static unsafe byte XorChecksum(byte* p, int n)
	{
		// Starts from 255, so a zero or negative n returns 255; a single byte 0x0F yields 0xF0.
		byte bh = 255;
		while (true)
		{
			int num_bytes = n;
			n = n - 1;
			if (num_bytes <= 0)
			{
				break;
			}

			bh = (byte)((uint)bh ^ (uint)(*p));
			p = p + 1;
		}

		return bh;
	}

	internal static unsafe sbyte bph(int index)
	{
		// Only the low four bits of index count, so the offset from mm stays within 0..15; index
		// 18 reads offset 2.
		sbyte result = *(sbyte*)((nint)mm + (index & 15));
		return result;
	}

	internal static byte StripParity(byte value)
	{
		// Undoes the data shift of AddParity by dropping bit 0; the parity bit is not checked.
		byte result = (byte)(value >> 1 & 127);
		return result;
	}

	internal static byte LowByte(int n)
	{
		byte result = (byte)(n & 255);
		return result;
	}

	internal static byte HighByte(int n)
	{
		byte result = (byte)(n >> 8 & 255);
		return result;
	}

	internal static int MakeWord(byte bh, byte bl)
	{
		int result = bh << 8 | bl;
		return result;
	}

	internal static unsafe ushort MakeWord(ldbmisc.Block* block, int i)
	{
		ushort result;
		// Both i and i+1 must lie inside the length from bkq, and the byte at i becomes the high
		// byte; otherwise 0 is returned, which looks the same as a stored zero word.
		if (i >= 0 && i + 1 < bkq(block))
		{
			result = (ushort)MakeWord(*blo(block, i), *blo(block, i + 1));
		}
		else
		{
			result = 0;
		}

		return result;
	}

	internal static byte HighWithParity(int n)
	{
		// Takes bits 7..13 of n, so anything above 14 bits is lost.
		byte high = (byte)(n >> 7 & 127);
		return AddParity(high);
	}

	internal static byte LowWithParity(int n)
	{
		byte low = (byte)(n & 127);
		return AddParity(low);
	}

	internal static int HasValidParity(byte value)
	{
		int valid;
		// Recomputes the parity bit from the 7 data bits in bits 1..7 and compares the result with
		// the whole byte.
		if (AddParity((byte)(value >> 1)) == value)
		{
			valid = 1;
		}
		else
		{
			valid = 0;
		}

		return valid;
	}

	internal static int CombineWithoutParity(byte bh, byte bl)
	{
		// Rebuilds a 14-bit value from two parity-coded bytes: bh's data bits become bits 7..13
		// and bl's become bits 0..6; bh 0x03 and bl 0x06 give 128 + 3 = 131.
		int result = (bh & 254) << 6 | bl >> 1 & 127;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool bpt(int week)
	{
		int flag;
		// Any value of 256 or more yields true.
		if (week >= 256)
		{
			flag = 1;
		}
		else
		{
			flag = 0;
		}

		bool result = flag != 0;
		return result;
	}

	internal static unsafe void bpu(byte* s, sbyte* t)
	{
		// Reads 16 bytes from s and writes 8 to t, each output byte being s[i] XOR s[i+8].
		for (int i = 0; i < 8; i++)
		{
			*(sbyte*)((nint)t + i) = (sbyte)(*(byte*)((nint)s + i) ^ *(byte*)((nint)s + (i + 8)));
		}
	}

	internal static uint MergeBits(uint l, uint r, uint mask)
	{
		// Bits set in mask come from r and the rest from l; l 0xF0, r 0x0F and mask 0x3C give
		// 0xCC.
		uint result = l & ~mask | r & mask;
		return result;
	}

	internal static int bpw(byte bh, byte bl, [MarshalAs(UnmanagedType.U1)] bool g1_ext)
	{
		int id = MakeWord(bh, bl);
		// With g1_ext, a word with bit 15 set is returned raw. Otherwise the 14-bit value is
		// decoded, and bits 13 (8192) and 14 (16384) flag a parity error in bl and bh
		// respectively.
		if (g1_ext)
		{
			if ((id & 32768) == 0)
			{
				id = CombineWithoutParity(bh, bl);
				if (HasValidParity(bl) == 0)
				{
					id = id | 8192;
				}

				if (HasValidParity(bh) == 0)
				{
					id = id | 16384;
				}
			}
		}
		else
		{
			// Without g1_ext, the three listed raw words pass through unchanged, and every other
			// word is decoded and cut to 13 bits.
			switch (id)
			{
				case 65532:
				case 65535:
				case 65530:
				break;

				default:
				id = CombineWithoutParity(bh, bl) & 8191;
				break;
			}
		}

		return id;
	}

	internal static ushort LsmSidToG2(ushort sidLsm)
	{
		ushort result;
		int combined;
		byte low;
		// Encodes the low 14 bits of sidLsm as two parity bytes, with the byte for the low part in
		// the upper half; 131 becomes upper byte 6 and lower byte 3, that is 0x0603. G2SidToLsm
		// reverses this.
		byte high = HighWithParity(sidLsm);
		low = LowWithParity(sidLsm);
		combined = low << 8 | high;
		result = (ushort)combined;
		return result;
	}

	internal static ushort G2SidToLsm(ushort sidG2)
	{
		// The low byte holds the high-part bits and the high byte the low-part bits, matching
		// LsmSidToG2, so 0x0603 decodes back to 131; the parity bits are dropped without being
		// checked.
		ushort result = (ushort)CombineWithoutParity(LowByte(sidG2), HighByte(sidG2));
		return result;
	}

	internal static unsafe ATL.CAtlReleaseManagedClassFactories* bri(ATL.CAtlReleaseManagedClassFactories* factories)
	{
		return factories;
	}

	internal static unsafe sbyte* biu(sbyte* _First, uint _Count, sbyte _Ch)
	{
		sbyte* result = (sbyte*)memset((void*)_First, _Ch, _Count);
		return result;
	}

	internal static unsafe byte* brm(ldbmisc.Block* block)
	{
		// The first int of the block is read as the data address; brn does the same with a signed
		// byte type.
		byte* data = (byte*)(*(int*)block);
		return data;
	}

	internal static unsafe sbyte* brn(ldbmisc.Block* block)
	{
		sbyte* data = (sbyte*)(*(int*)block);
		return data;
	}

	internal static unsafe void DestroyPropertiesStates(DrvBaseLib.cPropertiesStates* states)
	{
		free(*(int*)((nint)states + 4));
	}

	internal static unsafe void DestroyEa(DrvBaseLib.cEA* ea)
	{
		bjc((am*)((nint)ea + 4));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool bsc(SSVDIOperState* rState, int Z)
	{
		// bsr runs before the state is zeroed, and since the first int is set to 0 just before the
		// test, the result is true.
		bsr(Z);
		*(int*)((nint)rState + 4) = 0;
		*(int*)rState = 0;
		bool result;
		if (*(int*)rState != 0)
		{
			result = false;
		}
		else
		{
			result = true;
		}

		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool bsg()
	{
		bool result;
		if (pk == 252645135)
		{
			result = true;
		}
		else
		{
			result = false;
		}

		return result;
	}

	internal static string bsh()
	{
		string version = "7.64.10";
		return version;
	}

	internal static void bsi(int Z)
	{
		pi = Z;
	}

	internal static int bsj()
	{
		// Reads and resets: it returns what bsi last stored and sets it to -1, so a second call
		// with no bsi in between returns -1.
		int previous = pi;
		pi = -1;
		return previous;
	}

	internal static unsafe svdidata.SBaltechConfBlock* ConstructBaltechConfBlock(svdidata.SBaltechConfBlock* conf)
	{
		blp((ldbmisc.Block*)((nint)conf + 4));
		return conf;
	}

	internal static unsafe void DestroyBaltechConfBlock(svdidata.SBaltechConfBlock* conf)
	{
		blq((ldbmisc.Block*)((nint)conf + 4));
	}

	internal static string btr(int deviceClass)
	{
		string name;
		// The result of caj picks between the two names; no other name is returned.
		if (caj(deviceClass))
		{
			name = "Basic_Conf_TS37";
		}
		else
		{
			name = "Basic_Conf_TS36";
		}

		return name;
	}

	internal static string buh(uint I_PHI, string I_patchString, string I_patternString)
	{
		string replacement = null;
		string patched = null;
		uint byte0, byte1, byte2;
		// Splits I_PHI into four bytes, lowest first; 0x01020304 gives 4, 3, 2, 1. byte3 is what
		// is left after three divisions, so it is always below 256.
		byte0 = I_PHI % 256;
		I_PHI = (I_PHI - byte0) / 256;
		byte1 = I_PHI % 256;
		I_PHI = (I_PHI - byte1) / 256;
		byte2 = I_PHI % 256;
		I_PHI = (I_PHI - byte2) / 256;
		uint byte3 = I_PHI;
		replacement = "";
		replacement = replacement + (IntToHexLE((int)byte0, 2) + "34");
		replacement = replacement + (IntToHexLE((int)byte1, 2) + "34");
		replacement = replacement + (IntToHexLE((int)byte2, 2) + "34");
		replacement = replacement + (IntToHexLE((int)byte3, 2) + "34");
		patched = I_patchString;
		// Every occurrence of I_patternString is replaced, and an absent pattern returns the patch
		// string unchanged; an empty pattern makes String.Replace throw ArgumentException.
		patched = patched.Replace(I_patternString, replacement);
		return patched;
	}

	internal static unsafe void DestroyOLHeaderData(DrvBaseLib.tOLHeaderData* header)
	{
		bjc((am*)header);
	}

	internal static unsafe DrvBaseLib.tOLHeaderData* AssignOLHeaderData(DrvBaseLib.tOLHeaderData* target, DrvBaseLib.tOLHeaderData* source)
	{
		// Offset 0 holds a root string copied through AssignRootString; the eight ints at offsets
		// 4 to 32 are copied as plain values.
		AssignRootString((am*)target, (am*)source);
		*(int*)((nint)target + 4) = *(int*)((nint)source + 4);
		*(int*)((nint)target + 8) = *(int*)((nint)source + 8);
		*(int*)((nint)target + 12) = *(int*)((nint)source + 12);
		*(int*)((nint)target + 16) = *(int*)((nint)source + 16);
		*(int*)((nint)target + 20) = *(int*)((nint)source + 20);
		*(int*)((nint)target + 24) = *(int*)((nint)source + 24);
		*(int*)((nint)target + 28) = *(int*)((nint)source + 28);
		*(int*)((nint)target + 32) = *(int*)((nint)source + 32);
		return target;
	}

	internal static int bvx(int devClass)
	{
		int result = -1;
		// The switch is on devClass - 1, so devClass 1 selects case 0 and yields 32657; classes
		// with no case yield -1. Classes 26 and 27 share one value.
		devClass = devClass - 1;
		switch (devClass)
		{
			case 0:
			result = 32657;
			break;

			case 4:
			result = 65309;
			break;

			case 9:
			result = 32708;
			break;

			case 10:
			result = 64556;
			break;

			case 14:
			result = 65396;
			break;

			case 17:
			result = 65458;
			break;

			case 22:
			result = 65455;
			break;

			case 24:
			result = 64569;
			break;

			case 25:
			result = 65479;
			break;

			case 26:
			result = 65479;
			break;

			case 27:
			result = 65460;
			break;

			case 28:
			result = 65463;
			break;

			case 29:
			result = 65107;
			break;

			case 55:
			result = 65373;
			break;
		}

		return result;
	}

	internal static unsafe void DestroySortedList(DrvBaseLib.cSortedList* list)
	{
		bjc((am*)((nint)list + 66016));
	}

	internal static string GetProfileName(DrvBaseLib.eProfile whichProfile)
	{
		string name = null;
		if (whichProfile == DrvBaseLib.eProfile.TRA_G1_Profile)
		{
			name = "TRA_Profile_G1";
		}
		else
		{
			if (whichProfile == DrvBaseLib.eProfile.TRA_G2_Profile)
			{
				name = "TRA_Profile_G2";
			}
			else
			{
				if (whichProfile == DrvBaseLib.eProfile.TRA_G2_Lock_Prio_Profile)
				{
					name = "TRA_Profile_G2_Lock_Prio";
				}
				else
				{
					if (whichProfile == DrvBaseLib.eProfile.CL_Offline_Profile)
					{
						name = "Card_lock_profile_Offs";
					}
					else
					{
						if (whichProfile == DrvBaseLib.eProfile.Group_Profile)
						{
							name = "Group_Profile";
						}
						else
						{
							// CL_Offline_SVN7_Profile maps to the same name as CL_Offline_Profile,
							// and any profile not listed falls through to Lock_Profile.
							if (whichProfile == DrvBaseLib.eProfile.CL_Offline_SVN7_Profile)
							{
								name = "Card_lock_profile_Offs";
							}
							else
							{
								name = "Lock_Profile";
							}
						}
					}
				}
			}
		}

		return name;
	}

	internal static unsafe int BytesToBlock(void* data, int len, ldbmisc.Block* block)
	{
		byte* d = (byte*)data;
		// bmc receives the length before the copy, and the return value is always len.
		bmc(block, len);
		for (int i = 0; i < len; i++)
		{
			*blo(block, i) = *(byte*)((nint)d + i);
		}

		return len;
	}

	internal static unsafe int HexToBlock(string str, byte* block, int length)
	{
		// Two characters make one byte, read through ceg at positions 1, 3, 5 and so on, and a
		// trailing odd character is ignored. Writing stops at length and returns the count
		// written; for example, 7 characters with length 2 give 3 candidate bytes, of which 2 are
		// written.
		int k = Len(str) / 2;
		int written = k;
		for (int i = 0; i < k; i++)
		{
			if (i >= length)
			{
				written = i;
				break;
			}

			*(byte*)((nint)block + i) = ceg(str, i * 2 + 1);
		}

		return written;
	}

	internal static unsafe int HexToBlock(string str, ldbmisc.Block* block)
	{
		int k = Len(str) / 2;
		// This overload has no cap: bmc first sizes the block to Len(str) / 2.
		bmc(block, k);
		for (int i = 0; i < k; i++)
		{
			*blo(block, i) = ceg(str, i * 2 + 1);
		}

		return k;
	}

	internal static unsafe int StringToBuffer(string str, byte* block, int maxLen)
	{
		// Each char is cut to its low 8 bits; no terminator is added, and at most maxLen bytes are
		// written.
		int k = Len(str);
		int written = k;
		for (int i = 0; i < k; i++)
		{
			if (i >= maxLen)
			{
				written = i;
				break;
			}

			*(sbyte*)((nint)block + i) = (sbyte)str[i];
		}

		return written;
	}

	internal static unsafe string BlockToHex(byte* block, int len)
	{
		string hex = "";
		for (int i = 0; i < len; i++)
		{
			// Each byte is formatted by IntToHexLE with width 2 and appended in order.
			hex = hex + IntToHexLE(*(byte*)((nint)block + i), 2);
		}

		return hex;
	}

	internal static unsafe string BlockToHex(ldbmisc.Block* block, int len)
	{
		string hex = "";
		// len is clamped to the block length from bkq, and zero or a negative value gives an empty
		// string.
		if (len > bkq(block))
		{
			len = bkq(block);
		}

		string result;
		if (len <= 0)
		{
			result = "";
		}
		else
		{
			for (int i = 0; i < len; i++)
			{
				hex = hex + IntToHexLE(*(byte*)((nint)brm(block) + i), 2);
			}

			result = hex;
		}

		return result;
	}

	internal static unsafe string BlockToString(ldbmisc.Block* block, int len)
	{
		int i, j;
		byte[] buffer = null;
		string s = null;
		j = 0;
		bool withV = false;
		if (len > bkq(block))
		{
			len = bkq(block);
		}

		string d;
		if (len <= 0)
		{
			d = "";
		}
		else
		{
			buffer = new byte[len + 1];
			i = 0;
			// A leading byte 34 is skipped and marks the text as delimited, so copying stops at
			// the next byte 34. Without it, all len bytes are copied, including any zero bytes in
			// the middle.
			if (*(byte*)((nint)brm(block) + i) == 34)
			{
				withV = true;
				i = i + 1;
			}

			for (; i < len; i++)
			{
				if (withV && *(byte*)((nint)brm(block) + i) == 34)
				{
					break;
				}

				buffer[j] = *(byte*)((nint)brm(block) + i);
				j = j + 1;
			}

			char[] x = new char[1];
			x[0] = '\0';
			// Decodes with Encoding.Default, whose code page depends on the runtime and system,
			// then trims trailing NUL characters; bytes 34 65 66 34 67 decode to AB.
			s = System.Text.Encoding.Default.GetString(buffer, 0, j).TrimEnd(x);
			d = s;
		}

		return d;
	}

	internal static unsafe string BlockToString(ldbmisc.Block* block)
	{
		StringBuilder text = new StringBuilder();
		text.Clear();
		string result;
		int length = bkq(block);
		if (length <= 0)
		{
			result = "";
		}
		else
		{
			int i = 0;
			byte terminator;
			// This overload reads the whole block and stops at the first zero byte, or at the
			// closing 34 when the first byte is 34. Each byte becomes the char with the same code
			// through Convert.ToChar, so bytes above 127 can decode differently from the
			// Encoding.Default overload.
			if (*(byte*)((nint)brm(block) + i) == 34)
			{
				terminator = 34;
				i = i + 1;
			}
			else
			{
				terminator = 0;
			}

			while (i < length && *(byte*)((nint)brm(block) + i) != terminator)
			{
				text.Append(Convert.ToChar(*(byte*)((nint)brm(block) + i)));
				i = i + 1;
			}

			char[] x = new char[1];
			x[0] = '\0';
			result = text.ToString().TrimEnd(x);
		}

		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool bwr(SSVDIInterfaces* LSMInterface)
	{
		bool interfacesPresent;
		// Each of these three checks tests for a null pointer first, then one int at offset 4, 8
		// or 16 respectively.
		if (LSMInterface != null && *(int*)((nint)LSMInterface + 4) != 0)
		{
			interfacesPresent = true;
		}
		else
		{
			interfacesPresent = false;
		}

		return interfacesPresent;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool bws(SSVDIInterfaces* LSMInterface)
	{
		bool interfacesPresent;
		if (LSMInterface != null && *(int*)((nint)LSMInterface + 8) != 0)
		{
			interfacesPresent = true;
		}
		else
		{
			interfacesPresent = false;
		}

		return interfacesPresent;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool bwt(SSVDIInterfaces* LSMInterface)
	{
		bool interfacesPresent;
		if (LSMInterface != null && *(int*)((nint)LSMInterface + 16) != 0)
		{
			interfacesPresent = true;
		}
		else
		{
			interfacesPresent = false;
		}

		return interfacesPresent;
	}

	internal static unsafe void InitObserver(DrvBaseLib.cObserver* observer, int Release, int ReleaseOld)
	{
		*(int*)observer = 0;
		// The cursor starts at 0, so the first lookup after init has to pass first to begin
		// reading at position 1.
		AssignRootString((am*)((nint)observer + 4), "");
		AssignRootString((am*)((nint)observer + 8), "");
		*(int*)((nint)observer + 12) = Release;
		*(int*)((nint)observer + 16) = ReleaseOld;
	}

	internal static unsafe void AddObserverProfile(DrvBaseLib.cObserver* observer, int portion, int firstID, string prof)
	{
		// Appends one record: portion, firstID and the data length, each through IntToHexLE with
		// width 4, then the data. Records should be added in ascending portion order, because
		// lookups stop at the first larger portion.
		AssignRootString((am*)((nint)observer + 4), GetRootString((am*)((nint)observer + 4)) + IntToHexLE(portion, 4) + IntToHexLE(firstID, 4) + IntToHexLE(Len(prof), 4) + prof);
	}

	internal static unsafe void AddObserverPrio(DrvBaseLib.cObserver* observer, int portion, int firstID, string prio)
	{
		AssignRootString((am*)((nint)observer + 8), GetRootString((am*)((nint)observer + 8)) + IntToHexLE(portion, 4) + IntToHexLE(firstID, 4) + IntToHexLE(Len(prio), 4) + prio);
	}

	internal static unsafe string GetObserverProfile(DrvBaseLib.cObserver* observer, int portion, ushort* firstID, [MarshalAs(UnmanagedType.U1)] bool first)
	{
		// The scan starts from the shared cursor at offset 0, reset to 1 when first is set. Each
		// record is a 12-character header (portion, firstID and length, read at offsets 0, 4 and
		// 8) followed by its data.
		if (first)
		{
			*(int*)observer = 1;
		}

		string d;
		while (true)
		{
			if (*(int*)observer > Len(GetRootString((am*)((nint)observer + 4))))
			{
				d = "";

				break;
			}

			int current, length;
			current = readStrHex32(GetRootString((am*)((nint)observer + 4)), *(int*)observer);
			int oldposition = *(int*)observer;
			length = readStrHex32(GetRootString((am*)((nint)observer + 4)), *(int*)observer + 8);

			// The lookup gives up at the first record with a larger portion, so records are
			// expected in ascending portion order.
			if (current > portion)
			{
				d = "";

				break;
			}

			*(int*)observer = *(int*)observer + (length + 12);
			// The cursor already points past this record, so a later call without first continues
			// after the match. For example, a record with portion 1, firstID 5 and data AB in a
			// 14-character string is found at 1, returns AB and leaves the cursor at 15, so the
			// next call returns empty.
			if (current == portion)
			{
				*firstID = readStrHex32(GetRootString((am*)((nint)observer + 4)), oldposition + 4);
				d = Mid(GetRootString((am*)((nint)observer + 4)), oldposition + 12, length);

				break;
			}

			if (*(int*)observer > Len(GetRootString((am*)((nint)observer + 4))))
			{
				d = "";

				break;
			}
		}

		return d;
	}

	internal static unsafe string GetObserverPrio(DrvBaseLib.cObserver* observer, int portion, ushort* firstID, [MarshalAs(UnmanagedType.U1)] bool first)
	{
		if (first)
		{
			*(int*)observer = 1;
		}

		string d;
		// Unlike the profile lookup, this one tests the end with >= before the first read;
		// otherwise it scans the string at offset 8 the same way and moves the same cursor.
		if (*(int*)observer >= Len(GetRootString((am*)((nint)observer + 8))))
		{
			d = "";
		}
		else
		{
			while (true)
			{
				int oldposition;
				int position2, length2;
				int position = readStrHex32(GetRootString((am*)((nint)observer + 8)), *(int*)observer);
				oldposition = *(int*)observer;
				length2 = readStrHex32(GetRootString((am*)((nint)observer + 8)), *(int*)observer + 8);

				if (position > portion)
				{
					d = "";

					break;
				}

				*(int*)observer = *(int*)observer + (length2 + 12);
				if (position == portion)
				{
					*firstID = readStrHex32(GetRootString((am*)((nint)observer + 8)), oldposition + 4);
					d = Mid(GetRootString((am*)((nint)observer + 8)), oldposition + 12, length2);

					break;
				}

				if (*(int*)observer >= Len(GetRootString((am*)((nint)observer + 8))))
				{
					d = "";

					break;
				}
			}
		}

		return d;
	}

	internal static unsafe int GetObserverRelease(DrvBaseLib.cObserver* observer)
	{
		// Returns the Release value stored by InitObserver; ReleaseOld at offset 16 is not read
		// here.
		int release = *(int*)((nint)observer + 12);
		return release;
	}
}
