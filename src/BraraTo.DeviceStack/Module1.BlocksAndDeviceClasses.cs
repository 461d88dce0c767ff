/*
 * Low-level pointer helpers for several structures. A set of string-allocator shims covers pair
 * accessors, aligned allocation and pointer forwarding. The Block byte buffer is read as a data
 * pointer at offset 0 and an int length at offset 4, with memory from CoTaskMemAlloc and
 * CoTaskMemFree. The file also holds field accessors for b_ByteBlock, predicates over
 * svdidata.TDeviceClass and SPhi ordering. Access-item lists are copied and trimmed as a count at
 * offset 4, a capacity at offset 8 and an array of 24-byte entries at offset 12. The Block
 * constructors, BlockAppend and BlockResize set a null data pointer whenever the length ends at
 * zero.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    
    /// <summary>
    /// Returns the allocator half of the string pair, which sits at the same address as the pair
    /// itself.
    /// </summary>
    internal static unsafe std.CharAllocator* GetAllocator(std.StringAlloc* self)
    {
        var argl = GetFirst(((std.StringPair*)(self)));
        return argl;
    }
    
    internal static unsafe void OrphanAll(std.StringAlloc* self)
    {
        biv(((std._Container_base0*)(dka(self))));
    }
    
    /// <summary>
    /// Returns the pointer whose pointee is larger; when the values are equal, _Left is returned.
    /// </summary>
    internal static unsafe uint* Max(uint* _Left, uint* _Right)
    {
        var argl = default(uint*);
        if ((*_Left < *_Right))
        {
            argl = _Right;
        }
        else
        {
            argl = _Left;
        }
        
        return argl;
    }
    
    /// <summary>
    /// Allocates biw(_Count) bytes through AllocateBytes, so a zero size yields null and 4096 bytes
    /// or more take the aligned path.
    /// </summary>
    internal static unsafe sbyte* Allocate(std.CharAllocator* allocator, uint _Count)
    {
        var argl = ((sbyte*)(AllocateBytes(biw(_Count))));
        return argl;
    }
    
    internal static unsafe void Deallocate(std.CharAllocator* allocator, sbyte* _Ptr, uint _Count)
    {
        bkg(((void*)(_Ptr)), _Count);
    }
    
    /// <summary>
    /// GetSecond and GetSecondConst reinterpret the pair address as the string value, so both
    /// halves of the pair share one address, as GetFirst does for the allocator.
    /// </summary>
    internal static unsafe std.StringVal* GetSecondConst(std.StringPair* self)
    {
        var argl = ((std.StringVal*)(self));
        return argl;
    }
    
    internal static unsafe std.StringVal* GetSecond(std.StringPair* self)
    {
        var argl = ((std.StringVal*)(self));
        return argl;
    }
    
    internal static unsafe std.CharAllocator* GetFirstConst(std.StringPair* self)
    {
        var argl = ((std.CharAllocator*)(self));
        return argl;
    }
    
    internal static unsafe std.CharAllocator* GetFirst(std.StringPair* self)
    {
        var argl = ((std.CharAllocator*)(self));
        return argl;
    }
    
    internal static unsafe uint MaxSize(std.CharAllocator* allocator)
    {
        var argl = uint.MaxValue;
        return argl;
    }
    
    /// <summary>
    /// Returns _Right only when it is strictly smaller, so a tie returns _Left, as Max does.
    /// </summary>
    internal static unsafe uint* Min(uint* _Left, uint* _Right)
    {
        var argl = default(uint*);
        if ((*_Right < *_Left))
        {
            argl = _Right;
        }
        else
        {
            argl = _Left;
        }
        
        return argl;
    }
    
    internal static unsafe sbyte* Unfancy(sbyte* _Ptr)
    {
        var argl = _Ptr;
        return argl;
    }
    
    /// <summary>
    /// Builds the pair in place from an existing allocator; the empty tag struct only selects this
    /// ConstructPair overload.
    /// </summary>
    internal static unsafe std.StringAlloc* ConstructWithAllocator(std.StringAlloc* self, std.CharAllocator* _Al)
    {
        var argl = default(std._One_then_variadic_args_t);
        ConstructPair(((std.StringPair*)(self)), argl, ForwardAllocator(_Al));
        return self;
    }
    
    internal static unsafe sbyte** MovePointer(sbyte** _Val)
    {
        var argl = _Val;
        return argl;
    }
    
    internal static unsafe void Destroy(std.CharAllocator* allocator, sbyte** _Ptr)
    {}
    
    internal static unsafe void Construct(std.CharAllocator* allocator, sbyte** _Ptr, sbyte** _Other)
    {
        *(((int*)(@new(4u, ((void*)(_Ptr)))))) = *(((int*)(ForwardPointer(_Other))));
    }
    
    /// <summary>
    /// Chooses the allocation path by size: 4096 bytes or more go to AllocateManuallyAligned, 1 to
    /// 4095 bytes go straight to bix, and 0 returns null without allocating.
    /// </summary>
    internal static unsafe void* AllocateBytes(uint _Bytes)
    {
        var argl = default(void*);
        if ((_Bytes >= 4096u))
        {
            argl = ((void*)(AllocateManuallyAligned(_Bytes)));
        }
        else if ((_Bytes != 0u))
        {
            argl = ((void*)(bix(_Bytes)));
        }
        else
        {
            argl = null;
        }
        
        return argl;
    }
    
    internal static unsafe std.StringVal._Bxty* AddressOf(std.StringVal._Bxty* value)
    {
        return value;
    }
    
    internal static unsafe std.CharAllocator* ForwardAllocator(std.CharAllocator* _Arg)
    {
        var argl = _Arg;
        return argl;
    }
    
    /// <summary>
    /// The allocator argument is only passed through ForwardAllocator; bkh is then applied to the
    /// string-value half of the pair.
    /// </summary>
    internal static unsafe std.StringPair* ConstructPair(std.StringPair* self, std._One_then_variadic_args_t tag, std.CharAllocator* _Val1)
    {
        ForwardAllocator(_Val1);
        bkh(((std.StringVal*)(self)));
        return self;
    }
    
    internal static unsafe sbyte** ForwardPointer(sbyte** _Arg)
    {
        var argl = _Arg;
        return argl;
    }
    
    /// <summary>
    /// Over-allocates by 35 bytes so that a 32-byte-aligned address can be returned, with room for
    /// the raw pointer in the 4 bytes just below it.
    /// </summary>
    internal static unsafe void* AllocateManuallyAligned(uint _Bytes)
    {
        var blockSize = _Bytes + 35u;
        // An unsigned wrap makes blockSize smaller than _Bytes; clamping to uint.MaxValue keeps
        // the request from being smaller than needed.
        if ((blockSize <= _Bytes))
        {
            blockSize = uint.MaxValue;
        }
        
        var rawPointer = bix(blockSize);
        if ((rawPointer == null))
        {
            _invalid_parameter_noinfo_noreturn();
        }
        
        // Example: raw 0x1000 gives 0x1023 & ~31 = 0x1020, and the raw pointer is stored at
        // 0x101C. The gap between aligned and raw is always 4 to 35 bytes, so aligned + _Bytes
        // stays inside the block.
        var aligned = ((void*)((((uint)(rawPointer)) + 35u) & ~31u));
        *(((int*)(aligned)) - 1) = ((int)(rawPointer));
        return aligned;
    }
    
    /// <summary>
    /// The length comes from strlen, so _First must be NUL-terminated.
    /// </summary>
    internal static unsafe uint CharLength(sbyte* _First)
    {
        var argl = ((uint)(strlen(_First)));
        return argl;
    }
    
    internal static unsafe sbyte* MoveChars(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        // Uses memmove, so the two ranges may overlap.
        var argl = ((sbyte*)(memmove(((void*)(_First1)), ((void*)(_First2)), _Count)));
        return argl;
    }

    internal static uint ConvertSize(uint _Len)
    {
        var argl = _Len;
        return argl;
    }
    
    /// <summary>
    /// Block is read as a data pointer at offset 0 and an int length at offset 4; every Block
    /// function below uses this layout.
    /// </summary>
    internal static unsafe int BlockSize(ldbmisc.Block* block)
    {
        var argl = *((int*)(((byte*)(block)) + 4));
        return argl;
    }
    
    internal static unsafe byte* BlockData(ldbmisc.Block* block)
    {
        var argl = *((byte**)(block));
        return argl;
    }
    
    /// <summary>
    /// Finds the lowest set bit at or after pos in this item's 32-bit word and returns its global
    /// index, or -1 if there is none. The ushort at offset 0 is the word index and the uint at
    /// offset 4 holds the word's bits.
    /// </summary>
    internal static unsafe int GetKeyFromRightByte(ldbmisc.CBitSet.SItem* item, uint pos)
    {
        var argl = -1;
        var bits = ((uint*)(((byte*)(item)) + 4));
        var rightByte = ((ushort*)(item));
        // Words before pos's word and empty words are skipped; a word after pos's word is scanned
        // from bit 0.
        if ((*bits != 0u) && (*rightByte >= pos / 32u))
        {
            // Example: word 2 and pos 70 give 70/32 = 2 and offset 6. If bit 9 is the first set
            // bit from there, the result is 2*32+9 = 73.
            var offset = (*rightByte == pos / 32u) ? pos % 32u : 0u;
            var check = 1u << ((int)(offset));
            for (var i = ((int)(offset)); ((uint)(i)) < 32u; i++)
            {
                if ((check == (*bits & check)))
                {
                    argl = *rightByte * 32 + i;
                    break;
                }
                
                check = check << 1;
            }
        }
        
        return argl;
    }
    
    /// <summary>
    /// Assembles a little-endian ushort from the first two bytes: 0x34 then 0x12 give 0x1234.
    /// </summary>
    internal static unsafe ushort GetFirstProgVer(svdidata.SDeviceFirstProg* prog)
    {
        var argl = ((ushort)((((uint)(*(((byte*)(prog)) + 1))) << 8) | *((byte*)(prog))));
        return argl;
    }
    
    /// <summary>
    /// Returns the ushort at 14 minus the ushort at 12, which is the span between the block's start
    /// and end offsets.
    /// </summary>
    internal static unsafe ushort ByteBlockTail(DrvBaseLib.b_ByteBlock* block)
    {
        var argl = ((ushort)(((uint)(*((ushort*)(((byte*)(block)) + 14)))) - ((uint)(*((ushort*)(((byte*)(block)) + 12))))));
        return argl;
    }
    
    /// <summary>
    /// Subtracts the end offset at 14 from the capacity at 10, giving the bytes still free after
    /// the data.
    /// </summary>
    internal static unsafe ushort ByteBlockFree(DrvBaseLib.b_ByteBlock* block)
    {
        var argl = ((ushort)(((uint)(*((ushort*)(((byte*)(block)) + 10)))) - ((uint)(*((ushort*)(((byte*)(block)) + 14))))));
        return argl;
    }
    
    /// <summary>
    /// Address of the first data byte: the buffer pointer at offset 4 plus the start offset at 12.
    /// </summary>
    internal static unsafe byte* ByteBlockBuffer(DrvBaseLib.b_ByteBlock* block)
    {
        var argl = *((byte**)(((byte*)(block)) + 4)) + *((ushort*)(((byte*)(block)) + 12));
        return argl;
    }
    
    /// <summary>
    /// Writes the ushort at 16, which the ByteBlock read functions treat as the read position
    /// relative to start.
    /// </summary>
    internal static unsafe void ByteBlockSetStart(DrvBaseLib.b_ByteBlock* block, ushort offset)
    {
        *((ushort*)(((byte*)(block)) + 16)) = offset;
    }
    
    internal static unsafe sbyte* CStr(std.CharString* self)
    {
        var argl = ((sbyte*)(bjl(bjn(((std.StringAlloc*)(self))))));
        return argl;
    }
    
    /// <summary>
    /// Returns the object's own address, which is its inline storage, unless bjk(self) is true; in
    /// that case the pointer stored at its start is returned.
    /// </summary>
    internal static unsafe sbyte* GetStringPointer(std.StringVal* self)
    {
        var argl = ((sbyte*)(self));
        if ((bjk(self)))
        {
            argl = ((sbyte*)(Unfancy(*(((sbyte**)(self))))));
        }
        
        return argl;
    }
    
    internal static unsafe std.StringAlloc* ConstructDefault(std.StringAlloc* self)
    {
        var argl = default(std._Zero_then_variadic_args_t);
        ConstructPairDefault(((std.StringPair*)(self)), argl);
        return self;
    }
    
    /// <summary>
    /// Passes the strlen length of _Ptr to blh, so the assigned text stops at the first NUL.
    /// </summary>
    internal static unsafe std.CharString* Assign(std.CharString* self, sbyte* _Ptr)
    {
        var argl = blh(self, _Ptr, ConvertSize(CharLength(_Ptr)));
        return ((std.CharString*)(argl));
    }
    
    /// <summary>
    /// Works like ConstructPair, but starts from a default-constructed allocator instead of a given
    /// one.
    /// </summary>
    internal static unsafe std.StringPair* ConstructPairDefault(std.StringPair* self, std._Zero_then_variadic_args_t tag)
    {
        ConstructAllocator(((std.CharAllocator*)(self)));
        bkh(((std.StringVal*)(self)));
        return self;
    }
    
    internal static unsafe std.CharAllocator* ConstructAllocator(std.CharAllocator* self)
    {
        return self;
    }
    
    /// <summary>
    /// There is no bounds check, so i must lie within the block's length.
    /// </summary>
    internal static unsafe byte* BlockAt(ldbmisc.Block* block, int i)
    {
        var argl = *((byte**)(block)) + i;
        return argl;
    }
    
    /// <summary>
    /// Creates an empty block with null data and zero length, the same state the other constructors
    /// fall back to.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockConstruct(ldbmisc.Block* block)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        *data = null;
        *size = 0;
        return block;
    }
    
    /// <summary>
    /// Allocates length bytes and zero-fills them; a zero or negative length leaves an empty block.
    /// The old data pointer is overwritten without being freed, so call this only on uninitialised
    /// storage.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockConstruct(ldbmisc.Block* block, int length)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        *size = length;
        if ((length > 0))
        {
            *data = ((byte*)(CoTaskMemAlloc(((uint)(length)))));
        }
        else
        {
            *size = 0;
            *data = null;
        }
        
        if ((*data != null))
        {
            memset(*data, 0, ((uint)(*size)));
        }
        
        return block;
    }
    
    /// <summary>
    /// Allocates and zero-fills length bytes, then copies them from source when source is non-null,
    /// so a null source yields zeros.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockConstruct(ldbmisc.Block* block, byte* source, int length)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        *size = length;
        if ((length > 0))
        {
            *data = ((byte*)(CoTaskMemAlloc(((uint)(*size)))));
            memset(*data, 0, ((uint)(*size)));
        }
        else
        {
            *size = 0;
            *data = null;
        }
        
        if ((*data != null && source != null))
        {
            memcpy(*data, ((void*)(source)), ((uint)(*size)));
        }
        
        return block;
    }
    
    /// <summary>
    /// Copies the half-open range [first, last) of source; a result of last - first that is 0 or
    /// less gives an empty block. Example: first 2 and last 6 copy source[2..5], which is 4 bytes.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockConstruct(ldbmisc.Block* block, int first, int last, byte* source)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        var length = last - first;
        *size = length;
        if ((length > 0))
        {
            *data = ((byte*)(CoTaskMemAlloc(((uint)(*size)))));
        }
        else
        {
            *size = 0;
            *data = null;
        }
        
        if ((*data != null))
        {
            memcpy(*data, ((void*)(source + first)), ((uint)(*size)));
        }
        
        return block;
    }
    
    /// <summary>
    /// Makes a deep copy: other's length is read from its offset 4 and its bytes are copied into
    /// fresh memory, so the two blocks never share a buffer.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockConstruct(ldbmisc.Block* block, ldbmisc.Block* other)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        *size = *((int*)(((byte*)(other)) + 4));
        if ((*size > 0))
        {
            *data = ((byte*)(CoTaskMemAlloc(((uint)(*size)))));
        }
        else
        {
            *size = 0;
            *data = null;
        }
        
        if ((*data != null))
        {
            memcpy(*data, *((byte**)(other)), ((uint)(*size)));
        }
        
        return block;
    }
    
    /// <summary>
    /// Frees the data buffer only; the pointer and length fields are not changed.
    /// </summary>
    internal static unsafe void BlockFree(ldbmisc.Block* block)
    {
        CoTaskMemFree(*((byte**)(block)));
    }
    
    /// <summary>
    /// Grows the block by one byte that holds XorChecksum over the existing bytes; an empty block
    /// is left unchanged. Example: 3 bytes become 4, and the last byte is the checksum of the first
    /// 3.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockAppendChecksum(ldbmisc.Block* block)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        if ((*size != 0))
        {
            var buffer = ((byte*)(CoTaskMemAlloc(((uint)(*size + 1)))));
            memcpy(buffer, *data, ((uint)(*size)));
            buffer[*size] = XorChecksum(buffer, *size);
            *size = *size + 1;
            CoTaskMemFree(*data);
            *data = buffer;
        }
        
        return block;
    }
    
    /// <summary>
    /// Runs XorChecksum over the block's whole current length.
    /// </summary>
    internal static unsafe byte BlockChecksum(ldbmisc.Block* block)
    {
        var argl = XorChecksum(*((byte**)(block)), *((int*)(((byte*)(block)) + 4)));
        return argl;
    }
    
    /// <summary>
    /// Drops the final byte by copying all the other bytes into a new allocation; an empty block is
    /// left as it is.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockRemoveLast(ldbmisc.Block* block)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        if ((*size != 0))
        {
            var buffer = ((byte*)(CoTaskMemAlloc(((uint)(*size - 1)))));
            memcpy(buffer, *data, ((uint)(*size - 1)));
            *size = *size - 1;
            CoTaskMemFree(*data);
            *data = buffer;
        }
        
        return block;
    }
    
    /// <summary>
    /// Copies other into block. Self-assignment and two empty blocks do nothing, and equal lengths
    /// are copied in place. Otherwise the buffer is replaced by a new one of other's length.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockAssign(ldbmisc.Block* block, ldbmisc.Block* other)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        var otherData = ((byte**)(other));
        var otherSize = ((int*)(((byte*)(other)) + 4));
        if ((block != other))
        {
            if ((*size > 0 || *otherSize > 0))
            {
                if ((*size == *otherSize))
                {
                    memcpy(*data, *otherData, ((uint)(*size)));
                }
                else
                {
                    byte* buffer = null;
                    *size = *otherSize;
                    // When other is empty, the new buffer stays null, so the block ends up empty
                    // after its old data is freed.
                    if ((*size != 0))
                    {
                        buffer = ((byte*)(CoTaskMemAlloc(((uint)(*size)))));
                    }
                    
                    if ((buffer != null))
                    {
                        memcpy(buffer, *otherData, ((uint)(*size)));
                    }
                    
                    CoTaskMemFree(*data);
                    *data = buffer;
                }
            }
        }
        
        return block;
    }
    
    /// <summary>
    /// Concatenates other onto block in a new buffer, skipping null data on either side during the
    /// copy. If both blocks are empty, block is reset to null data and length 0.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockAppend(ldbmisc.Block* block, ldbmisc.Block* other)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        var otherData = ((byte**)(other));
        var otherSize = ((int*)(((byte*)(other)) + 4));
        if ((*size + *otherSize > 0))
        {
            var buffer = ((byte*)(CoTaskMemAlloc(((uint)(*size + *otherSize)))));
            if ((*data != null))
            {
                memcpy(buffer, *data, ((uint)(*size)));
            }
            
            if ((*otherData != null))
            {
                memcpy(buffer + *size, *otherData, ((uint)(*otherSize)));
            }
            
            *size = *size + *otherSize;
            CoTaskMemFree(*data);
            *data = buffer;
        }
        else
        {
            CoTaskMemFree(*data);
            *data = null;
            *size = 0;
        }
        
        return block;
    }
    
    /// <summary>
    /// Appends one byte by allocating size + 1 bytes and copying the old contents into them.
    /// </summary>
    internal static unsafe ldbmisc.Block* BlockAppend(ldbmisc.Block* block, byte value)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        var buffer = ((byte*)(CoTaskMemAlloc(((uint)(*size + 1)))));
        if ((*data != null))
        {
            memcpy(buffer, *data, ((uint)(*size)));
        }
        
        buffer[*size] = value;
        *size = *size + 1;
        CoTaskMemFree(*data);
        *data = buffer;
        return block;
    }
    
    /// <summary>
    /// Copies source's bytes into block's data at offset without growing block, so offset plus
    /// source's length must fit inside block's current length.
    /// </summary>
    internal static unsafe void BlockWriteAt(ldbmisc.Block* block, int offset, ldbmisc.Block* source)
    {
        var sourceSize = *((int*)(((byte*)(source)) + 4));
        if ((sourceSize != 0))
        {
            memcpy(*((byte**)(block)) + offset, *((byte**)(source)), ((uint)(sourceSize)));
        }
    }
    
    /// <summary>
    /// A new_len of zero or less frees and empties the block. Shrinking only lowers the length
    /// field and keeps the buffer. Growing allocates a new buffer, copies the old bytes and
    /// zero-fills the rest. Example: 4 bytes resized to 6 give the old 4 bytes plus 2 zeros.
    /// </summary>
    internal static unsafe void BlockResize(ldbmisc.Block* block, int new_len)
    {
        var data = ((byte**)(block));
        var size = ((int*)(((byte*)(block)) + 4));
        if ((new_len <= 0))
        {
            CoTaskMemFree(*data);
            *data = null;
            *size = 0;
        }
        else if ((new_len <= *size))
        {
            *size = new_len;
        }
        else
        {
            var buffer = ((byte*)(CoTaskMemAlloc(((uint)(new_len)))));
            memset(buffer + *size, 0, ((uint)(new_len - *size)));
            memcpy(buffer, *data, ((uint)(*size)));
            *size = new_len;
            CoTaskMemFree(*data);
            *data = buffer;
        }
    }
    
    /// <summary>
    /// Returns 1 when the lengths and bytes match and 0 otherwise; two empty blocks compare equal
    /// without their pointers being read.
    /// </summary>
    internal static unsafe int BlockEquals(ldbmisc.Block* block, ldbmisc.Block* other)
    {
        var argl = 0;
        var size = *((int*)(((byte*)(block)) + 4));
        if ((size != *((int*)(((byte*)(other)) + 4))))
        {
            argl = 0;
        }
        else if ((size != 0))
        {
            argl = (memcmp(*((byte**)(block)), *((byte**)(other)), ((uint)(size))) == 0) ? 1 : 0;
        }
        else
        {
            argl = 1;
        }
        
        return argl;
    }
    
    /// <summary>
    /// Returns true only for the listed device classes; any other class gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDeviceClassSupported(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        switch (deviceClass)
        {
            case svdidata.TDeviceClass.DC_2_0_TU:
            case svdidata.TDeviceClass.DC_3_0_SU:
            case svdidata.TDeviceClass.DC_4_0_TC:
            case svdidata.TDeviceClass.DC_4_0_TU_EXT:
            case svdidata.TDeviceClass.DC_5_0_MB2_OV:
            case svdidata.TDeviceClass.DC_6_0_G2_VU:
            case svdidata.TDeviceClass.DC_8_0_G2_MJ_TU:
            case svdidata.TDeviceClass.DC_10_0_VF2_PHR_DATA:
            case svdidata.TDeviceClass.DC_10_1_VF2_PHR_KEYCOS:
            case svdidata.TDeviceClass.DC_10_2_VF2_PHR_OBJ:
            case svdidata.TDeviceClass.DC_11_1_ASM2_PRO:
            case svdidata.TDeviceClass.DC_11_2_ASM2_EHL:
            case svdidata.TDeviceClass.DC_11_3_ASM2_EXT:
            case svdidata.TDeviceClass.DC_12_0_BASTION:
            case svdidata.TDeviceClass.DC_12_1_BASTION_EXT:
            case svdidata.TDeviceClass.DC_Virtual:
            case svdidata.TDeviceClass.DC_13_0_G3_SU:
            case svdidata.TDeviceClass.DC_13_1_G3_VU:
                argl = true;
                break;
        }
        
        return argl;
    }
    
    /// <summary>
    /// The ushort at offset 0 is read as a stage: 26 or 27 makes the lock unavailable, and so does
    /// a byte at offset 2 of 16 or more. Anything else returns true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPublicLockAvailable(svdidata.SReadPublicLockG2Info* crInfo)
    {
        var argl = true;
        int stage = *((ushort*)(crInfo));
        if ((stage == 26 || stage == 27))
        {
            argl = false;
        }
        else if ((*(((byte*)(crInfo)) + 2) >= 16))
        {
            argl = false;
        }
        
        return argl;
    }
    
    /// <summary>
    /// Returns true for the listed classes. DC_12_0_BASTION is listed separately but yields false,
    /// the same as any unlisted class.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasDeviceSubclass(svdidata.TDeviceClass deviceClass, uint deviceSubclass)
    {
        var argl = false;
        switch (deviceClass)
        {
            case svdidata.TDeviceClass.DC_5_0_MB2_VU:
            case svdidata.TDeviceClass.DC_8_0_G2_MJ_TU:
            case svdidata.TDeviceClass.DC_10_1_VF2_PHR_KEYCOS:
            case svdidata.TDeviceClass.DC_10_2_VF2_PHR_OBJ:
            case svdidata.TDeviceClass.DC_10_3_VF2_PHR_SIGN:
            case svdidata.TDeviceClass.DC_11_1_ASM2_PRO:
            case svdidata.TDeviceClass.DC_11_2_ASM2_EHL:
            case svdidata.TDeviceClass.DC_11_3_ASM2_EXT:
                argl = true;
                break;
            case svdidata.TDeviceClass.DC_12_0_BASTION:
                argl = false;
                break;
        }
        
        return argl;
    }
    
    /// <summary>
    /// Performs the same test as IsVirtualDeviceClass.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVirtualDevice(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_Virtual))
        {
            argl = true;
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVirtualDeviceClass(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_Virtual))
        {
            argl = true;
        }
        
        return argl;
    }
    
    /// <summary>
    /// True for the five listed variant ids and false for all others.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSpecialVariant(svdidata.TDeviceVariantId devVariantId)
    {
        switch (devVariantId)
        {
            case svdidata.TDeviceVariantId.DV_U2F_TA_v1x:
            case svdidata.TDeviceVariantId.DV_G2_SF_v1x:
            case svdidata.TDeviceVariantId.DV_G2_MB2_VC_v1x:
            case svdidata.TDeviceVariantId.DV_G3_SU_v3x:
            case svdidata.TDeviceVariantId.DV_G2_VC_v4x:
                return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// This overload counts every Bastion device as secure storage; the overload taking
    /// deviceSubClass narrows Bastion to subclasses 1, 2 and 3.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSecureStorageClass(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_10_0_VF2_PHR_DATA || deviceClass == svdidata.TDeviceClass.DC_11_0_AS2 || deviceClass == svdidata.TDeviceClass.DC_12_0_BASTION))
        {
            argl = true;
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBastionClass(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_12_0_BASTION))
        {
            argl = true;
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSecureStorageClass(svdidata.TDeviceClass deviceClass, int deviceSubClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_10_0_VF2_PHR_DATA || deviceClass == svdidata.TDeviceClass.DC_11_0_AS2))
        {
            argl = true;
        }
        else if ((deviceClass == svdidata.TDeviceClass.DC_12_0_BASTION))
        {
            argl = (deviceSubClass == 1 || deviceSubClass == 2 || deviceSubClass == 3);
        }
        
        return argl;
    }
    
    /// <summary>
    /// Unlike the single-argument IsBastionClass, this overload also requires deviceSubClass to be
    /// 1, 2 or 3.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBastionClass(svdidata.TDeviceClass deviceClass, int deviceSubClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_12_0_BASTION))
        {
            argl = (deviceSubClass == 1 || deviceSubClass == 2 || deviceSubClass == 3);
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsEmulator(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_Emulator))
        {
            argl = true;
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBlueReader(svdidata.TDeviceClass deviceClass)
    {
        var argl = false;
        if ((deviceClass == svdidata.TDeviceClass.DC_BlueReader))
        {
            argl = true;
        }
        
        return argl;
    }
    
    /// <summary>
    /// The result defaults to true, so any class other than DC_6_0_G2_VC, DC_Emulator and
    /// DC_BlueReader counts as physical, including DC_Virtual.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPhysicalDevice(svdidata.TDeviceClass deviceClass)
    {
        var argl = true;
        if ((deviceClass == svdidata.TDeviceClass.DC_6_0_G2_VC || deviceClass == svdidata.TDeviceClass.DC_Emulator || deviceClass == svdidata.TDeviceClass.DC_BlueReader))
        {
            argl = false;
        }
        
        return argl;
    }
    
    /// <summary>
    /// Stores i as the uint at offset 0 and ie as the uint at offset 4; PhiLess and PhiEquals read
    /// the same offsets.
    /// </summary>
    internal static unsafe svdidata.SPhi* PhiConstruct(svdidata.SPhi* phi, uint i, uint ie)
    {
        *((uint*)(phi)) = i;
        *((uint*)(((byte*)(phi)) + 4)) = ie;
        return phi;
    }
    
    /// <summary>
    /// Orders by ie first and by i second, like a 64-bit number with ie in the high half: (i 5, ie
    /// 1) sorts before (i 0, ie 2).
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PhiLess(svdidata.SPhi* phi, svdidata.SPhi* that)
    {
        var high = *((uint*)(((byte*)(phi)) + 4));
        var thatHigh = *((uint*)(((byte*)(that)) + 4));
        var argl = false;
        if ((high < thatHigh))
        {
            argl = true;
        }
        else
        {
            argl = (high == thatHigh && *((uint*)(phi)) < *((uint*)(that)));
        }
        
        return argl;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PhiEquals(svdidata.SPhi* phi, svdidata.SPhi* that)
    {
        var argl = (*((uint*)(((byte*)(phi)) + 4)) == *((uint*)(((byte*)(that)) + 4)) && *((uint*)(phi)) == *((uint*)(that)));
        return argl;
    }
    
    /// <summary>
    /// SAccessItems and SAccessItemsVN are handled by the same byte-level routines, which read only
    /// the count, capacity and entry-pointer offsets.
    /// </summary>
    internal static unsafe svdidata.SAccessItems* AccessItemsAssign(svdidata.SAccessItems* items, svdidata.SAccessItems* cR)
    {
        CopyAccessList(((byte*)(items)), ((byte*)(cR)));
        return items;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AccessItemsRemove(svdidata.SAccessItems* items, uint id)
    {
        return RemoveAccessListItem(((byte*)(items)), id);
    }
    
    internal static unsafe svdidata.SAccessItemsVN* AccessItemsVNAssign(svdidata.SAccessItemsVN* items, svdidata.SAccessItemsVN* cR)
    {
        CopyAccessList(((byte*)(items)), ((byte*)(cR)));
        return items;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AccessItemsVNRemove(svdidata.SAccessItemsVN* items, uint id)
    {
        return RemoveAccessListItem(((byte*)(items)), id);
    }
    
    /// <summary>
    /// Deep-copies an access list. It frees target's entries and copies the count and capacity. It
    /// then allocates capacity*24 zeroed bytes and copies count*24 bytes of entries into them.
    /// </summary>
    private static unsafe void CopyAccessList(byte* target, byte* source)
    {
        // Returning on a self-copy keeps the source entries from being freed before they are read.
        if ((source == target))
        {
            return;
        }
        
        var size = ((int*)(target + 4));
        var memSize = ((int*)(target + 8));
        var entries = ((byte**)(target + 12));
        var sourceEntries = *((byte**)(source + 12));
        if ((*entries != null))
        {
            CoTaskMemFree(*entries);
        }
        
        *size = *((int*)(source + 4));
        *memSize = *((int*)(source + 8));
        if ((*memSize != 0))
        {
            *entries = ((byte*)(CoTaskMemAlloc(((uint)(*memSize * 24)))));
            // If the allocation fails, the target becomes an empty list with count and capacity
            // set to 0.
            if ((*entries != null))
            {
                memset(*entries, 0, ((uint)(*memSize * 24)));
                if ((sourceEntries != null))
                {
                    memcpy(*entries, sourceEntries, ((uint)(*size * 24)));
                }
            }
            else
            {
                *size = 0;
                *memSize = 0;
            }
        }
        else
        {
            *entries = null;
        }
    }
    
    /// <summary>
    /// Removes the entry at index id by shifting the later entries down one slot; capacity and
    /// memory stay unchanged. Example: count 5 and id 1 move 3 entries from index 2 to index 1 and
    /// leave count 4. An id at or past count returns false.
    /// </summary>
    private static unsafe bool RemoveAccessListItem(byte* list, uint id)
    {
        var size = ((int*)(list + 4));
        var entries = *((byte**)(list + 12));
        if ((id < ((uint)(*size))))
        {
            memmove(entries + id * 24u, entries + id * 24u + 24, (((uint)(*size)) - id - 1u) * 24u);
            *size = *size - 1;
            return true;
        }
        
        return false;
    }

}
