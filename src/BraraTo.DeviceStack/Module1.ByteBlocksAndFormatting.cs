/*
 * Implements the b_ByteBlock buffer and the text formatting used for logs and dumps. A b_ByteBlock
 * keeps flag bits in byte 0 (bit 7 overflow, bit 6 locked) and a buffer pointer as an int at
 * offset 4. Its ushort fields are leading space at 8, capacity at 10, start at 12, end at 14 and
 * read position at 16; data lies between start and end, and reads are relative to start. Writers
 * never grow the buffer: a write that does not fit sets the overflow bit and is dropped. Space and
 * data wrappers are ByteBlocks with a host pointer at offset 20 that write into a host's free tail
 * or view a slice of its data, and their commit and close calls pass overflow back to the host.
 */
using System;

internal partial class Module1
{
    /// <summary>
    /// Adds msg.Length to the counter at offset 428 and returns true once the counter reaches
    /// 200000. When cjj of the time stored at offset 416 exceeds 24, the time is first set to now
    /// and the counter to 0.
    /// </summary>
    internal static unsafe bool IsLogLimitReached(DrvBaseLib.cLog* b, string msg)
    {
        if (cjj(*(double*)((nint)b + (nint)(416))) > (double)(24m))
        {
            DateTime dateTime = DateTime.Now;
            *(double*)((nint)b + (nint)(416)) = dateTime.ToOADate();
            *(int*)((nint)b + (nint)(428)) = 0;
        }
        *(int*)((nint)b + (nint)(428)) = *(int*)((nint)b + (nint)(428)) + msg.Length;
        return (uint)(*(int*)((nint)b + (nint)(428))) >= 200000u;
    }

    /// <summary>
    /// Treats the int at offset 0 as a GCHandle and returns its target as a string; the cast throws
    /// if the target is of another type.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe string GetHandleString(am* b)
    {
        string target;
        var p1 = new System.IntPtr(*(int*)(b + 0));
        var p2 = (System.Runtime.InteropServices.GCHandle)(p1);
        target = (string)(p2.Target);
        return target;
    }

    internal static unsafe void SetOverflow(DrvBaseLib.b_ByteBlock* b)
    {
        *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 128);
    }

    /// <summary>
    /// Bit 6 ends up equal to newState, and the other flag bits are kept.
    /// </summary>
    internal static unsafe void SetLocked(DrvBaseLib.b_ByteBlock* b, bool newState)
    {
        bool v2 = true;
        *(sbyte*)(b) = (sbyte)(((byte)(*(byte*)(b) & ~64) | ((int)((newState && v2) ? 1 : 0) << 6)));
    }

    internal static unsafe bool IsLocked(DrvBaseLib.b_ByteBlock* b)
    {
        var invalidMask = ((*(byte*)b) >> 6) & 1;
        return invalidMask != 0;
    }

    /// <summary>
    /// Address where the next appended byte goes: the buffer pointer, read as a 32-bit int, plus
    /// the end offset at 14.
    /// </summary>
    internal static unsafe byte * GetWritePointer(DrvBaseLib.b_ByteBlock* b)
    {
        return (byte*)((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(14))));
    }

    /// <summary>
    /// A positive count overflows when end + bytes exceeds capacity; a negative count overflows
    /// when more than start bytes would be prepended. Example: with capacity 100 and end 95,
    /// appending 10 gives 105 &gt; 100, so bit 7 is set and true is returned.
    /// </summary>
    internal static unsafe bool CheckOverflow(DrvBaseLib.b_ByteBlock* b, short bytes)
    {
        if ((((int)bytes > 0 && (uint)(*(ushort*)((nint)b + (nint)(14)) + bytes) > (uint)(*(ushort*)((nint)b + (nint)(10)))) || ((int)bytes < 0 && (-(int)bytes) > (uint)(*(ushort*)((nint)b + (nint)(12))))))
        {
            *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 128);
            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// Sets the capacity and zero leading space, then lets ResetByteBlock clear the positions and
    /// flags; it does not set the buffer pointer.
    /// </summary>
    internal static unsafe DrvBaseLib.b_ByteBlock * InitByteBlock(DrvBaseLib.b_ByteBlock* b, ushort physCapacity)
    {
        memset((void*)(b), 0, (uint)1);
        *(ushort*)((nint)b + (nint)(10)) = physCapacity;
        *(short*)((nint)b + (nint)(8)) = (short)0;
        ResetByteBlock(b);
        return b;
    }

    /// <summary>
    /// Empties the block: start and end both move to the leading space at offset 8, which leaves
    /// that many bytes in front for Prepend. The read position and the overflow and locked bits are
    /// cleared.
    /// </summary>
    internal static unsafe void ResetByteBlock(DrvBaseLib.b_ByteBlock* b)
    {
        *(ushort*)((nint)b + (nint)(12)) = *(ushort*)((nint)b + (nint)(8));
        *(ushort*)((nint)b + (nint)(14)) = *(ushort*)((nint)b + (nint)(8));
        *(short*)((nint)b + (nint)(16)) = (short)0;
        *(sbyte*)(b) = (sbyte)(*(byte*)(b) & ~128);
        *(sbyte*)(b) = (sbyte)(*(byte*)(b) & ~64);
    }

    /// <summary>
    /// Takes effect on the next ResetByteBlock. Example: a leading space of 8 followed by a reset
    /// gives start = end = 8, so up to 8 bytes can be prepended.
    /// </summary>
    internal static unsafe void SetLeadingSpace(DrvBaseLib.b_ByteBlock* b, ushort L_space)
    {
        *(ushort*)((nint)b + (nint)(8)) = L_space;
    }

    /// <summary>
    /// Overwrites existing data at offset from start. A write reaching past end is refused and sets
    /// overflow instead, so this never extends the data.
    /// </summary>
    internal static unsafe void WriteAt(DrvBaseLib.b_ByteBlock* b, void * inData, ushort offset, ushort bytes)
    {
        var totalLength = (short)((*(ushort*)((nint)b + (nint)(12))) + offset);
        if ((totalLength + bytes) > (*(ushort*)((nint)b + (nint)(14))))
        {
            *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 128);
        }
        else {
            memcpy((void*)((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(12))) + offset), inData, bytes);
        }
    }

    /// <summary>
    /// Copies the bytes after end and advances end; when CheckOverflow fails, nothing is copied and
    /// only the overflow bit records the loss.
    /// </summary>
    internal static unsafe void Append(DrvBaseLib.b_ByteBlock* b, void * inData, ushort bytes)
    {
        if (CheckOverflow(b, (short)bytes))
        {
            return;
        }
        memcpy((void*)((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(14)))), inData, bytes);
        *(short*)((nint)b + (nint)(14)) = (short)((*(ushort*)((nint)b + (nint)(14))) + bytes);
    }

    /// <summary>
    /// Copies up to bytes from Src starting at offset, clipped to bkv(Src) - offset. An offset at
    /// or beyond bkv(Src) appends nothing and sets no flag. Example: bkv 10, offset 6 and bytes 8
    /// copy 4 bytes.
    /// </summary>
    internal static unsafe void AppendFrom(DrvBaseLib.b_ByteBlock* b, DrvBaseLib.b_ByteBlock* Src, ushort offset, ushort bytes)
    {
        ushort c = bytes;
        if (bkv(Src) < (offset + bytes))
        {
            if (bkv(Src) <= offset)
            {
                return;
            }
            c = (ushort)(((uint)(bkv(Src))) - offset);
        }
        if (CheckOverflow(b, (short)c))
        {
            return;
        }
        memcpy((void*)((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(14)))), (void*)((bkx(Src)) + offset), c);
        *(short*)((nint)b + (nint)(14)) = (short)((*(ushort*)((nint)b + (nint)(14))) + c);
    }

    /// <summary>
    /// Reserves bytes after end without writing them; CommitSpaceWrapper uses this to take in data
    /// already written into the host's tail.
    /// </summary>
    internal static unsafe void AppendSpace(DrvBaseLib.b_ByteBlock* b, ushort bytes)
    {
        if (CheckOverflow(b, (short)bytes))
        {
            return;
        }
        *(short*)((nint)b + (nint)(14)) = (short)((*(ushort*)((nint)b + (nint)(14))) + bytes);
    }

    /// <summary>
    /// Copies the bytes in front of start and moves start down, which needs that many bytes of
    /// leading space.
    /// </summary>
    internal static unsafe void Prepend(DrvBaseLib.b_ByteBlock* b, void * inData, ushort bytes)
    {
        if (CheckOverflow(b, (short)(-bytes)))
        {
            return;
        }
        memcpy((void*)((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(12))) - bytes), inData, bytes);
        *(short*)((nint)b + (nint)(12)) = (short)((*(ushort*)((nint)b + (nint)(12))) - bytes);
    }

    internal static unsafe void PrependSpace(DrvBaseLib.b_ByteBlock* b, ushort bytes)
    {
        if (CheckOverflow(b, (short)(-bytes)))
        {
            return;
        }
        *(short*)((nint)b + (nint)(12)) = (short)((*(ushort*)((nint)b + (nint)(12))) - bytes);
    }

    /// <summary>
    /// Drops bytes from the front by moving start up; asking for bkv(b) or more collapses start
    /// onto end.
    /// </summary>
    internal static unsafe void TrimFront(DrvBaseLib.b_ByteBlock* b, ushort bytes)
    {
        if (bytes >= bkv(b))
        {
            *(ushort*)((nint)b + (nint)(12)) = *(ushort*)((nint)b + (nint)(14));
        }
        else {
            *(short*)((nint)b + (nint)(12)) = (short)((*(ushort*)((nint)b + (nint)(12))) + bytes);
        }
    }

    /// <summary>
    /// Drops bytes from the back by moving end down; asking for bkv(b) or more sets end to start.
    /// </summary>
    internal static unsafe void TrimBack(DrvBaseLib.b_ByteBlock* b, ushort bytes)
    {
        if (bytes >= bkv(b))
        {
            *(ushort*)((nint)b + (nint)(14)) = *(ushort*)((nint)b + (nint)(12));
        }
        else {
            *(short*)((nint)b + (nint)(14)) = (short)((*(ushort*)((nint)b + (nint)(14))) - bytes);
        }
    }

    /// <summary>
    /// Clamps the new read position into the range 0 to bkv(b). Example: at position 10 with bkv
    /// 12, delta 5 becomes 2 and ends at 12; delta -15 from 10 becomes -10 and ends at 0.
    /// </summary>
    internal static unsafe void MoveReadPosition(DrvBaseLib.b_ByteBlock* b, short delta)
    {
        if ((int)delta >= 0)
        {
            if ((*(ushort*)((nint)b + (nint)(16))) + delta > bkv(b))
            {
                delta = (short)(bkv(b) - (*(ushort*)((nint)b + (nint)(16))));
            }
        }
        else if (abs(delta) > (*(ushort*)((nint)b + (nint)(16))))
        {
            delta = (short)((*(ushort*)((nint)b + (nint)(16))) * -1);
        }
        *(short*)((nint)b + (nint)(16)) = (short)((*(ushort*)((nint)b + (nint)(16))) + delta);
    }

    /// <summary>
    /// Returns the data length (end - start) minus the read position, or 0 once the position has
    /// reached the end.
    /// </summary>
    internal static unsafe ushort GetUnreadCount(DrvBaseLib.b_ByteBlock* b)
    {
        if ((*(ushort*)((nint)b + (nint)(16))) >= ((*(ushort*)((nint)b + (nint)(14))) - (*(ushort*)((nint)b + (nint)(12)))))
        {
            return (ushort)(0);
        }
        return ((ushort)((((*(ushort*)((nint)b + (nint)(14))) - (*(ushort*)((nint)b + (nint)(12)))) - (*(ushort*)((nint)b + (nint)(16))))));
    }

    /// <summary>
    /// Returns start plus the read position, which is where the next Read copies from.
    /// </summary>
    internal static unsafe byte * GetReadPointer(DrvBaseLib.b_ByteBlock* b)
    {
        return (byte*)(((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(12)))) + (*(ushort*)((nint)b + (nint)(16))));
    }

    /// <summary>
    /// Returns the address at the old read position, then advances by posDelta as clamped by
    /// MoveReadPosition.
    /// </summary>
    internal static unsafe byte * TakeReadPointer(DrvBaseLib.b_ByteBlock* b, ushort posDelta)
    {
        ushort c = *(ushort*)((nint)b + (nint)(16));
        MoveReadPosition(b, (short)posDelta);
        return (byte*)(((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(12)))) + c);
    }

    /// <summary>
    /// Clamps the count to the unread bytes and copies when outData is non-null; a null outData
    /// just skips the bytes. It then advances the position and returns the count actually consumed.
    /// </summary>
    internal static unsafe ushort Read(DrvBaseLib.b_ByteBlock* b, void * outData, ushort bytes)
    {
        if (bytes > GetUnreadCount(b))
        {
            bytes = GetUnreadCount(b);
        }
        if (outData != null)
        {
            memcpy(outData, (void*)(((*(int*)((nint)b + (nint)(4))) + (*(ushort*)((nint)b + (nint)(12)))) + (*(ushort*)((nint)b + (nint)(16)))), bytes);
        }
        *(short*)((nint)b + (nint)(16)) = (short)((*(ushort*)((nint)b + (nint)(16))) + bytes);
        return bytes;
    }

    /// <summary>
    /// Moves up to bytes from b's read position to the end of Dest; b's read position moves before
    /// Append runs, whether or not Dest has room.
    /// </summary>
    internal static unsafe void ReadInto(DrvBaseLib.b_ByteBlock* b, DrvBaseLib.b_ByteBlock* Dest, ushort bytes)
    {
        if (bytes > GetUnreadCount(b))
        {
            bytes = GetUnreadCount(b);
        }
        Append(Dest, (void*)(TakeReadPointer(b, bytes)), bytes);
    }

    /// <summary>
    /// The limit is the data length minus offset, capped at maxBytes. The copy itself starts at the
    /// current read position, because offset only reduces the limit.
    /// </summary>
    internal static unsafe ushort ReadMax(DrvBaseLib.b_ByteBlock* b, void * outData, ushort offset, ushort maxBytes)
    {
        var max = (ushort)((((uint)(*(ushort*)((nint)b + (nint)(14)))) - (*(ushort*)((nint)b + (nint)(12)))) - offset);
        if (maxBytes < max)
        {
            max = maxBytes;
        }
        return Read(b, outData, max);
    }

    /// <summary>
    /// Allocates physCapacity bytes with malloc and stores the address at offset 4;
    /// FreeOwnedByteBlock releases this memory.
    /// </summary>
    internal static unsafe DrvBaseLib.cByteBlock * InitOwnedByteBlock(DrvBaseLib.cByteBlock* b, ushort physCapacity)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), physCapacity);
        *(int*)((nint)b + (nint)(4)) = (int)(malloc(physCapacity));
        return b;
    }

    internal static unsafe void FreeOwnedByteBlock(DrvBaseLib.cByteBlock* b)
    {
        free((void*)(*(int*)((nint)b + (nint)(4))));
    }

    /// <summary>
    /// Creates a space wrapper with no buffer, no host and a capacity of 0.
    /// </summary>
    internal static unsafe DrvBaseLib.cBB_SpaceWrapper * InitSpaceWrapper(DrvBaseLib.cBB_SpaceWrapper* b)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), 0);
        *(int*)((nint)b + (nint)(20)) = 0;
        return b;
    }

    /// <summary>
    /// Creates a standalone space wrapper over a caller buffer of physCapacity bytes; no host is
    /// set, so CommitSpaceWrapper returns at once.
    /// </summary>
    internal static unsafe DrvBaseLib.cBB_SpaceWrapper * InitSpaceWrapper(DrvBaseLib.cBB_SpaceWrapper* b, ushort physCapacity, void * buf)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), physCapacity);
        *(int*)((nint)b + (nint)(20)) = 0;
        AttachSpaceBuffer(b, buf, physCapacity);
        return b;
    }

    /// <summary>
    /// Opens a write window over the host's free tail: the wrapper's buffer is the host's write
    /// pointer and its capacity is bkw(host). The host stays locked until CommitSpaceWrapper runs.
    /// If the host is already locked, the wrapper keeps capacity 0, so any write into it overflows.
    /// </summary>
    internal static unsafe DrvBaseLib.cBB_SpaceWrapper * InitSpaceWrapper(DrvBaseLib.cBB_SpaceWrapper* b, DrvBaseLib.b_ByteBlock* HostWhereAppended)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), 0);
        *(int*)((nint)b + (nint)(20)) = (int)(HostWhereAppended);
        *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 2);
        if (IsLocked(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))))
        {
            return b;
        }
        *(ushort*)((nint)b + (nint)(10)) = bkw(HostWhereAppended);
        *(int*)((nint)b + (nint)(4)) = (int)(GetWritePointer(HostWhereAppended));
        SetLocked(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)), true);
        return b;
    }

    /// <summary>
    /// Works like the host overload but asks for a fixed size: if bytes exceeds bkw(host), the
    /// wrapper starts in overflow with capacity 0 and the host is not locked.
    /// </summary>
    internal static unsafe DrvBaseLib.cBB_SpaceWrapper * InitSpaceWrapper(DrvBaseLib.cBB_SpaceWrapper* b, DrvBaseLib.b_ByteBlock* HostWhereAppended, ushort bytes)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), bytes);
        *(int*)((nint)b + (nint)(20)) = (int)(HostWhereAppended);
        *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 2);
        if (IsLocked(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))))
        {
            return b;
        }
        if (bytes <= bkw(HostWhereAppended))
        {
            *(int*)((nint)b + (nint)(4)) = (int)(GetWritePointer(HostWhereAppended));
            SetLocked(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)), true);
        }
        else {
            *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 128);
            *(short*)((nint)b + (nint)(10)) = (short)0;
            *(int*)((nint)b + (nint)(4)) = (int)(GetWritePointer(HostWhereAppended));
        }
        return b;
    }

    /// <summary>
    /// Finishes a space wrapper: it copies the wrapper's overflow bit to the host, unlocks the host
    /// and extends the host's end by the wrapper's end. Because the wrapper starts at 0, that end
    /// equals the bytes written, so writing 6 bytes grows the host by 6.
    /// </summary>
    internal static unsafe void CommitSpaceWrapper(DrvBaseLib.cBB_SpaceWrapper* b)
    {
        if ((*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))) == null)
        {
            return;
        }
        if ((((*(byte*)(b)) >> 7) & 1) != 0)
        {
            SetOverflow(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)));
        }
        SetLocked(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)), false);
        AppendSpace(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)), *(ushort*)((nint)b + (nint)(14)));
    }

    /// <summary>
    /// Points the wrapper at buf with a capacity of bytes and empty data, ready for appends.
    /// </summary>
    internal static unsafe DrvBaseLib.b_ByteBlock * AttachSpaceBuffer(DrvBaseLib.cBB_SpaceWrapper* b, void * buf, ushort bytes)
    {
        ResetByteBlock((DrvBaseLib.b_ByteBlock*)(b));
        *(int*)((nint)b + (nint)(4)) = (int)(buf);
        *(ushort*)((nint)b + (nint)(10)) = bytes;
        return (DrvBaseLib.b_ByteBlock*)(b);
    }

    internal static unsafe DrvBaseLib.cBB_DataWrapper * InitDataWrapper(DrvBaseLib.cBB_DataWrapper* b)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), 0);
        *(int*)((nint)b + (nint)(20)) = 0;
        return b;
    }

    internal static unsafe DrvBaseLib.cBB_DataWrapper * InitDataWrapper(DrvBaseLib.cBB_DataWrapper* b, ushort physCapacity, void * buf)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), physCapacity);
        *(int*)((nint)b + (nint)(20)) = 0;
        AttachDataBuffer(b, buf, physCapacity);
        return b;
    }

    /// <summary>
    /// Views the host's data from offset to its end, which is bkv(HostBuf) - offset bytes.
    /// </summary>
    internal static unsafe DrvBaseLib.cBB_DataWrapper * InitDataWrapper(DrvBaseLib.cBB_DataWrapper* b, DrvBaseLib.b_ByteBlock* HostBuf, ushort offset)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), 0);
        AttachDataHost(b, HostBuf, offset, (ushort)(bkv(HostBuf) - offset));
        return b;
    }

    internal static unsafe DrvBaseLib.cBB_DataWrapper * InitDataWrapper(DrvBaseLib.cBB_DataWrapper* b, DrvBaseLib.b_ByteBlock* HostBuf, ushort offset, ushort bytes)
    {
        InitByteBlock((DrvBaseLib.b_ByteBlock*)(b), bytes);
        AttachDataHost(b, HostBuf, offset, bytes);
        return b;
    }

    /// <summary>
    /// Passes the wrapper's overflow bit to the host; the wrapper itself is left as it is.
    /// </summary>
    internal static unsafe void CloseDataWrapper(DrvBaseLib.cBB_DataWrapper* b)
    {
        if ((*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))) == null)
        {
            return;
        }
        if ((((*(byte*)(b)) >> 7) & 1) != 0)
        {
            SetOverflow(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)));
        }
    }

    /// <summary>
    /// Unlike AttachSpaceBuffer, this sets end to bytes, so the whole buffer counts as data to
    /// read.
    /// </summary>
    internal static unsafe DrvBaseLib.b_ByteBlock * AttachDataBuffer(DrvBaseLib.cBB_DataWrapper* b, void * buf, ushort bytes)
    {
        ResetByteBlock((DrvBaseLib.b_ByteBlock*)(b));
        *(int*)((nint)b + (nint)(4)) = (int)(buf);
        *(ushort*)((nint)b + (nint)(10)) = bytes;
        *(ushort*)((nint)b + (nint)(14)) = bytes;
        return (DrvBaseLib.b_ByteBlock*)(b);
    }

    /// <summary>
    /// The four-argument overload clips a span of 65535 to everything after offset.
    /// </summary>
    internal static unsafe DrvBaseLib.b_ByteBlock * AttachDataHost(DrvBaseLib.cBB_DataWrapper* b, DrvBaseLib.b_ByteBlock* HostBuf, ushort offset)
    {
        return AttachDataHost(b, HostBuf, offset, (ushort)(65535));
    }

    /// <summary>
    /// Makes the wrapper a read view of HostBuf's data from offset, clipped to the data that is
    /// there. Example: bkv 20, offset 5 and byteSpan 65535 give a 15-byte view starting at
    /// bkx(HostBuf) + 5. An offset past bkv(HostBuf) gives an empty view with the overflow bit set.
    /// </summary>
    internal static unsafe DrvBaseLib.b_ByteBlock * AttachDataHost(DrvBaseLib.cBB_DataWrapper* b, DrvBaseLib.b_ByteBlock* HostBuf, ushort offset, ushort byteSpan)
    {
        *(int*)((nint)b + (nint)(20)) = (int)(HostBuf);
        *(int*)((nint)b + (nint)(4)) = (int)(bkx(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))));
        if (offset > bkv(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))))
        {
            *(sbyte*)(b) = (sbyte)(*(byte*)(b) | 128);
            *(short*)((nint)b + (nint)(10)) = (short)0;
            *(int*)((nint)b + (nint)(4)) = (int)(GetWritePointer(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))));
            return (DrvBaseLib.b_ByteBlock*)(b);
        }
        if ((offset + byteSpan) > bkv(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))))
        {
            byteSpan = (ushort)(((uint)(bkv(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))))) - offset);
        }
        *(int*)((nint)b + (nint)(4)) = (int)(((bkx(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)))) + offset));
        *(ushort*)((nint)b + (nint)(10)) = byteSpan;
        *(ushort*)((nint)b + (nint)(14)) = *(ushort*)((nint)b + (nint)(10));
        return (DrvBaseLib.b_ByteBlock*)(b);
    }

    /// <summary>
    /// Passes overflow to the host as CloseDataWrapper does, then empties the wrapper while keeping
    /// the host pointer at offset 20.
    /// </summary>
    internal static unsafe void DetachDataWrapper(DrvBaseLib.cBB_DataWrapper* b)
    {
        if ((*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20))) == null)
        {
            return;
        }
        if ((((*(byte*)(b)) >> 7) & 1) != 0)
        {
            SetOverflow(*(DrvBaseLib.b_ByteBlock**)((nint)b + (nint)(20)));
        }
        ResetByteBlock((DrvBaseLib.b_ByteBlock*)(b));
    }

    /// <summary>
    /// These count getters read the int at offset 4, the same place GetAccessItemCount reads for
    /// SAccessItems.
    /// </summary>
    internal static unsafe uint GetAccessItemCount(svdidata.SOiAccessItems* b)
    {
        return ((uint)(*(int*)((nint)b + (nint)(4))));
    }

    internal static unsafe uint GetBlacklistItemCount(svdidata.SIOfflineBlacklistItems* b)
    {
        return ((uint)(*(int*)((nint)b + (nint)(4))));
    }

    internal static unsafe uint GetEventItemCount(svdidata.SIOfflineEventItems* b)
    {
        return ((uint)(*(int*)((nint)b + (nint)(4))));
    }

    internal static unsafe uint GetOssAccessItemCount(svdidata.SIOSSAccessItems* b)
    {
        return ((uint)(*(int*)((nint)b + (nint)(4))));
    }

    internal static unsafe ushort GetReadPosition(DrvBaseLib.b_ByteBlock* b)
    {
        return *(ushort*)((nint)b + (nint)(16));
    }

    /// <summary>
    /// Looks up token=value in the block's text; a value ends at the next space or at the end of
    /// the string. Example: "a=1 bb=22" with token bb gives "22", and a missing token gives an
    /// empty string.
    /// </summary>
    internal static unsafe string GetParameter(ldbmisc.Block* Params, string token)
    {
        var s = BlockToString(Params);
        var ind0 = s.IndexOf(token + "=");
        string a;
        if (ind0 < 0)
        {
            a = "";
        }
        else {
            ind0 = ind0 + (token.Length + 1);
            var ind1 = s.IndexOf(' ', ind0);
            if (ind1 < 0)
            {
                ind1 = s.Length;
            }
            a = s.Substring(ind0, ind1 - ind0);
        }
        return a;
    }

    /// <summary>
    /// Puts bits 8-15 as ID and bits 16-23 as AppID into the cgl query and appends the low 4 bits
    /// as an index: 0x00030215 gives ID=2, AppID=3 and "[5]".
    /// </summary>
    internal static string GetHandleName(uint fullHandle)
    {
        var base1 = cgl("Content", "Handles", "ID=" + ((byte)(fullHandle >> 8)) + " AND AppID=" + ((byte)(fullHandle >> 16)), (short)0, "");
        return base1 + "[" + (fullHandle & 15) + "]";
    }

    /// <summary>
    /// The high byte, read as signed, is the message code and the low byte is the sub-code; a
    /// non-zero sub-code adds its name after "__". Example: 0xFE05 gives code -2 and sub-code 5.
    /// </summary>
    internal static string GetErrorCodeName(short errorCode)
    {
        string str;
        var sIValue = (sbyte)(errorCode >> 8);
        var subCode = errorCode & 255;
        str = cgl("msgCodeName", "FSG_MsgCodes", "msgCode =" + sIValue, (short)0, "");
        if (subCode != 0)
        {
            str = str + ("_" + "_" + cgl("msgSubCodeName", "FSG_MsgSubCodes", "msgCodeID =" + sIValue + " AND ID=" + subCode, (short)0, ""));
        }
        return str;
    }

    /// <summary>
    /// Builds one fixed-column text line from a log entry. It reads the time from offset 0, the
    /// code and sub-code bytes at 12 and 13, the two location words at 4 and 8, and four ints at 16
    /// to 28.
    /// </summary>
    internal static unsafe string FormatLogEntry(t__FSG_logEntry* entry, bool longLine)
    {
        string str;
        string sLine = null;
        string time = null;
        string value2 = null;
        string param1_Loc = null;
        string param2_TraceID = null;
        string param3 = null;
        string param4 = null;
        string str8 = null;
        uint unixTime;
        sLine = null;
        time = null;
        str8 = cgl("msgCodeName", "FSG_MsgCodes", "msgCode=" + *(sbyte*)((nint)entry + 12), (short)0, "");
        param2_TraceID = cgl("msgSubCodeName", "FSG_MsgSubCodes", "ID=" + (((byte)(*(byte*)((nint)entry + 13)))) + "  AND  msgCodeID=" + *(sbyte*)((nint)entry + 12), (short)0, "");
        unixTime = (uint)(*(int*)((nint)entry + 0));
        // Values up to 65535 print in decimal, and larger ones as 8 hex digits.
        if ((uint)(*(int*)((nint)entry + 16)) <= 65535)
        {
            sLine = myStr((uint)(*(int*)((nint)entry + 16)));
        }
        else {
            sLine = IntToHex(*(int*)((nint)entry + 16), 8);
        }
        if ((uint)(*(int*)((nint)entry + 20)) <= 65535)
        {
            time = myStr((uint)(*(int*)((nint)entry + 20)));
        }
        else {
            time = IntToHex(*(int*)((nint)entry + 20), 8);
        }
        param3 = IntToHex(*(int*)((nint)entry + 24), 8);
        param4 = IntToHex(*(int*)((nint)entry + 28), 8);
        param1_Loc = cck(*(u__location*)((nint)entry + 4), 31);
        value2 = cck(*(u__location*)((nint)entry + 8), 40);
        // When the top byte of the first location word is 0xFC, the second location is shown
        // through cci from its 4 raw bytes instead.
        if ((*(int*)((nint)entry + 4) & -16777216) == unchecked((int)(0xFC000000)))
        {
            value2 = "i_" + cci((void*)((nint)entry + 8), 4) + "_";
        }
        str = null;
        str = AxTimeToString(unixTime, 0);
        // Each field is placed with AlignLeftAt or AlignRightAt, given the current line length and
        // one of the column numbers used here.
        str = str + (AlignLeftAt(str.Length, str8, 20) + " (" + param2_TraceID + ")");
        str = str + AlignLeftAt(str.Length, param1_Loc, 56);
        str = str + AlignLeftAt(str.Length, value2, 103);
        str = str + AlignRightAt(str.Length, sLine, 152);
        str = str + AlignRightAt(str.Length, time, 162);
        str = str + AlignRightAt(str.Length, param3, 172);
        str = str + AlignRightAt(str.Length, param4, 182);
        return str + " \r\n";
    }

    /// <summary>
    /// Uses the current culture's N format with decimalPlace decimals.
    /// </summary>
    internal static string FormatScaled(long value, double factor, int decimalPlace)
    {
        string str;
        double temp = value * factor;
        str = temp.ToString("N" + decimalPlace);
        return str;
    }

    /// <summary>
    /// Formats with the de-DE culture, whose group separator is '.', then removes the dots: 1234567
    /// with factor 0.01 and 2 places gives 12.345,67 and then 12345,67.
    /// </summary>
    internal static string FormatScaledNoGrouping(long value, double factor, int decimalPlace)
    {
        string str;
        double temp = value * factor;
        str = temp.ToString("N" + decimalPlace, System.Globalization.CultureInfo.CreateSpecificCulture("de-DE")).Replace(".", "");

        return str;
    }

    /// <summary>
    /// A zero P2 prints DIV 0 instead of dividing. Example: P1 1 and P2 3 give 33.33, which N0
    /// shows as 33, followed by " %  [1]".
    /// </summary>
    internal static string FormatPercent(int baseStrLen, long P1, long P2)
    {
        string s;
        if (P2 == 0)
        {
            s = AlignRightAt(baseStrLen, " ", 36) + "    DIV 0";
        }
        else {
            double temp = (100d * (P1)) / P2;

            s = AlignRightAt(baseStrLen, temp.ToString("N0"), 36) + " %  [" + P1 + "]";
        }

        return s;
    }

    internal static string FormatValueWithReference(int baseStrLen, double P1, double P2, int decimals, string unit)
    {
        string r;
        double temp1 = P2;
        double temp = P1;
        r = AlignRightAt(baseStrLen, temp.ToString("N" + decimals), 36) + " " + unit + "  (" + temp1.ToString("N0") + ") " + unit;
        return r;
    }

    /// <summary>
    /// After bkz(BB, 0), reads records through ckj as an ID followed by a size and skips each
    /// non-matching record by size bytes. On a match, the read position is left just after the ID.
    /// </summary>
    internal static unsafe bool FindGauge(DrvBaseLib.b_ByteBlock* BB, ushort gaugeID)
    {
        bkz(BB, 0);
        bool stop;
        while (GetUnreadCount(BB) != 0)
        {
            byte size;
            ushort nextGaugeID = ckj(BB);
            if (nextGaugeID == gaugeID)
            {
                return true;
            }
            size = ckj(BB);
            MoveReadPosition(BB, size);
        }
        stop = false;

        return stop;
    }

    /// <summary>
    /// The static field aio holds the last timestamp shown as a gap. The gap column prints j - aio
    /// only when it exceeds 100, then moves aio to j; a timestamp below aio resets aio to 0.
    /// Example: aio 1000 and timestamp 1250 print 250 and set aio to 1250, and a following 1300
    /// prints a blank.
    /// </summary>
    internal static string FormatTraceLine(double RTime, int timestamp, string type, string location, string param8, string param16, string RPCSizes)
    {
        string dumpStr = null;
        string tStr = null;
        int diffTime;
        string padding = null;
        dumpStr = null;
        tStr = null;
        padding = " ";
        System.DateTime dateTime = System.DateTime.FromOADate(RTime);
        tStr = dateTime.ToLongTimeString();
        if (timestamp > 0)
        {
            unchecked
            {
                var j = timestamp;
                tStr = tStr + AlignRightAt(tStr.Length, FormatThousands(j % 1000), 13);
                if (j < aio)
                {
                    aio = 0;
                }
                diffTime = j - aio;
                if (diffTime > 100)
                {
                    padding = myStr(diffTime);
                    aio = j;
                }
            }
        }
        dumpStr = dumpStr + AlignRightAt(0, tStr, 13);
        dumpStr = dumpStr + AlignRightAt(dumpStr.Length, padding, 20);
        dumpStr = dumpStr + AlignLeftAt(dumpStr.Length, location, 23);
        dumpStr = dumpStr + AlignLeftAt(dumpStr.Length, type, 53);
        dumpStr = dumpStr + AlignLeftAt(dumpStr.Length, param8, 68);
        dumpStr = dumpStr + AlignRightAt(dumpStr.Length, param16, 97);
        dumpStr = dumpStr + AlignLeftAt(dumpStr.Length, RPCSizes, 100);

        return dumpStr + " \r\n";
    }

    /// <summary>
    /// Walks dataStr in steps of 32 from position 1, writing two 16-character Mid slices per row
    /// after a fixed indent.
    /// </summary>
    internal static string FormatDataDump(string dataStr)
    {
        string dumpStr = null;
        dumpStr = null;
        var i = 1;
        while (i < dataStr.Length)
        {
            dumpStr = dumpStr + ("                               >>  ");
            dumpStr = dumpStr + (Mid(dataStr, i, 16));
            dumpStr = dumpStr + (" ");
            dumpStr = dumpStr + (Mid(dataStr, i + 16, 16));
            i = i + 32;
        }

        return dumpStr + " \r\n";
    }

    /// <summary>
    /// Returns the smaller of value and limit.
    /// </summary>
    internal static uint Limit(uint limit, uint value)
    {
        uint c;
        if (value > limit)
        {
            c = limit;
        }
        else {
            c = value;
        }
        return c;
    }

    /// <summary>
    /// Sizes errMsg to the name's length with bmc and copies the text in through bkr(errMsg); the
    /// result is always true.
    /// </summary>
    internal static unsafe bool GetErrorMessage(short errorCode, ldbmisc.Block* errMsg)
    {
        string s = null;
        s = GetErrorCodeName(errorCode);
        bmc(errMsg, s.Length);
        StringToBuffer(s, bkr(errMsg), s.Length);
        return true;
    }

    /// <summary>
    /// Reverses the order of the two-character pairs: A1B2C3 becomes C3B2A1.
    /// </summary>
    internal static string SwapHexByteOrder(string hexStr)
    {
        int charIndex;
        string swapped = null;
        swapped = "";
        int strLen = hexStr.Length;
        charIndex = 0;
        while (charIndex < (strLen / 2))
        {
            swapped = swapped + (hexStr.Substring(((strLen - charIndex * 2) - 2), 2));
            charIndex = charIndex + 1;
        }
        return swapped;
    }

    /// <summary>
    /// Names each set bit among bits 0-4 and shows bits 5-7 as free=value&gt;&gt;5. Example: 0A
    /// gives 0x0A:WDT, SoftReset, and 21 gives 0x21:Hardfault, free=1. A zero value gives 0x00, and
    /// invalid gives an empty string.
    /// </summary>
    internal static string FormatResetReason(string hexByte, bool invalid)
    {
        string s = null;
        string result;
        if (invalid)
        {
            result = "";
        }
        else {
            s = "0x" + hexByte;
            int value = myVal(s);
            if (value == 0)
            {
                result = "0x00";
            }
            else {
                s = s + ":";
                if ((value & 1) != 0)
                {
                    s = s + ("Hardfault, ");
                }
                if ((value & 2) != 0)
                {
                    s = s + ("WDT, ");
                }
                if ((value & 4) != 0)
                {
                    s = s + ("MWU, ");
                }
                if ((value & 8) != 0)
                {
                    s = s + ("SoftReset, ");
                }
                if ((value & 16) != 0)
                {
                    s = s + ("BLE_error, ");
                }
                if ((value & 224) != 0)
                {
                    s = s + ("free=" + (value >> 5) + ", ");
                }
                result = s.TrimEnd(' ')
                .TrimEnd(',')
                ;
            }
        }

        return result;
    }

    /// <summary>
    /// Byte-swaps the hex string, parses it as seconds and formats the AxTimeToDate result with
    /// formatStr; invalid gives an empty string.
    /// </summary>
    internal static string FormatHexTime(string hexValue, string formatStr, bool invalid)
    {
        string str;
        if (invalid)
        {
            str = "";
        }
        else {
            int seconds = myVal("0x" + SwapHexByteOrder(hexValue));
            System.DateTime value = AxTimeToDate(((uint)(seconds)), 0);
            str = value.ToString(formatStr);
        }
        return str;
    }

    /// <summary>
    /// Prints one field from four records placed 128 characters apart in hexStr, starting with
    /// record hfi % 4 and wrapping around. Each value is len bytes, which is len*2 hex characters,
    /// and is byte-swapped; pos then advances by len*2 for the next field. Example: hfi 2 puts
    /// records 2, 3, 0 and 1 into ss1, ss4, ss3 and ss2.
    /// </summary>
    internal static unsafe string FormatHexColumns(string name, int colum, string hexStr, int* pos, int len, uint* invalidMask, int hfi)
    {
        string ss1 = null;
        string ss4 = null;
        string ss3 = null;
        string ss2 = null;
        string res = null;
        ss1 = "0x" + SwapHexByteOrder(hexStr.Substring((*(int*)(pos + 0)) + ((hfi % 4) * 128), len * 2));
        ss4 = "0x" + SwapHexByteOrder(hexStr.Substring((*(int*)(pos + 0)) + ((hfi + 1) % 4) * 128, len * 2));
        ss3 = "0x" + SwapHexByteOrder(hexStr.Substring((*(int*)(pos + 0)) + ((hfi + 2) % 4) * 128, len * 2));
        ss2 = "0x" + SwapHexByteOrder(hexStr.Substring((*(int*)(pos + 0)) + ((hfi + 3) % 4) * 128, len * 2));
        // invalidMask is bit0 = ss1 invalid, bit1 = ss4 invalid, bit2 = ss3 invalid, bit3 = ss2 invalid
        if (((*(int*)invalidMask) & 1) != 0)
        {
            ss1 = "";
        }
        if (((*(int*)invalidMask) & 2) != 0)
        {
            ss4 = "";
        }
        if (((*(int*)invalidMask) & 4) != 0)
        {
            ss3 = "";
        }
        if (((*(int*)invalidMask) & 8) != 0)
        {
            ss2 = "";
        }
        res = name.PadRight(colum) + " =" + " " + ss1.PadRight(16) + " " + ss4.PadRight(16) + " " + ss3.PadRight(16) + " " + ss2.PadRight(16) + " \r\n";
        *(int*)(pos + 0) = (*(int*)(pos + 0)) + (len * 2);
        // The row named valid sets the mask bit of each column whose value differs from the
        // literal marker, so later rows blank those columns.
        if (name == "valid")
        {
            if (ss1 != "0xDEADBEAF")
            {
                *(int*)invalidMask = (*(int*)invalidMask) | 1;
            }
            if (ss4 != "0xDEADBEAF")
            {
                *(int*)invalidMask = (*(int*)invalidMask) | 2;
            }
            if (ss3 != "0xDEADBEAF")
            {
                *(int*)invalidMask = (*(int*)invalidMask) | 4;
            }
            if (ss2 != "0xDEADBEAF")
            {
                *(int*)invalidMask = (*(int*)invalidMask) | 8;
            }
        }
        return res;
    }

    /// <summary>
    /// Strips NUL, CR, LF and spaces, cuts at the first non-hex character and drops a final odd
    /// character. Example: "12zz34" becomes 12, and "12ABC" becomes 12AB.
    /// </summary>
    internal static string CleanHexString(string text)
    {
        text = text.Replace("\0", "");
        text = text.Replace("\r", "").Replace("\n", "").Replace(" ", "");
        int makeShorter;
        makeShorter = 0;
        while (makeShorter < text.Length)
        {
            if (((text[makeShorter]) < '0' || (text[makeShorter]) > '9') && ((text[makeShorter]) < 'A' || (text[makeShorter]) > 'F') && ((text[makeShorter]) < 'a' || (text[makeShorter]) > 'f'))
            {
                text = text.Substring(0, makeShorter);
                break;
            }
            makeShorter = makeShorter + 1;
        }
        if ((text.Length & 1) == 1)
        {
            text = text.Substring(0, text.Length - 1);
        }
        return text;
    }

    /// <summary>
    /// The high 16 bits print in decimal with a dot after the first digit, followed by the low 16
    /// bits: 0x00D20005 gives 2.10.5.
    /// </summary>
    internal static string FormatFirmwareVersion(int FWVer)
    {
        string FWVerStr;
        int version0_1 = FWVer >> 16;
        FWVerStr = System.Convert.ToString(version0_1).Insert(1, ".") + "." + ((ushort)(FWVer));
        return FWVerStr;
    }

    /// <summary>
    /// Prints the high byte, a dot, then the low byte: 0x0203 gives 2.3.
    /// </summary>
    internal static string FormatVersion(ushort FWVer)
    {
        string FWVerStr = System.Convert.ToString(FWVer >> 8) + "." + ((byte)(FWVer));
        return FWVerStr;
    }

    /// <summary>
    /// Formats count ushorts the same way, each followed by two spaces; a count of 0 returns null.
    /// </summary>
    internal static unsafe string FormatVersion(ushort* FWVer, byte count)
    {
        int j;
        string FWVerStr = null;
        FWVerStr = null;
        j = 0;
        while (j < count)
        {
            FWVerStr = FWVerStr + (System.Convert.ToString((*(ushort*)((nint)(FWVer) + j * 2)) >> 8) + "." + ((byte)((*(ushort*)((nint)(FWVer) + j * 2)))) + "  ");
            j = j + 1;
        }

        return FWVerStr;
    }
}
