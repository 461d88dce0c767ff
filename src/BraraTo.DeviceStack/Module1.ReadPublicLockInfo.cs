/*
 * Decodes a raw public-lock readout string into an SReadPublicLockG2Info structure, writing each
 * field at its byte offset. Numeric fields come from cik lookups by field name, SvTimeToDate turns
 * the timestamp text into a date, and a 16-bit flag word at offset 8 is built one bit at a time.
 * bzm on the device class decides how the first flag bits are filled. They are either moved
 * directly from the state word, or tested by name with cim against the ROM_Variablen entry found
 * by cgm. Door and fault bits are always tested by name on the state text.
 */
using svdidata;
partial class Module1
{
    internal unsafe static void ParseReadPublicLockG2Info(string rawData, SReadPublicLockG2Info* info)
    {
        string s = null;
        int cur = 0;
        string inStateStr = null;
        // The top bit of PHI (0x80000000) sets the flag byte at offset 48, and the low 31 bits go
        // to offset 4. For PHI 0x80000005 the flag is 1 and the value is 5. When the bit is clear,
        // offset 48 keeps whatever the caller left there.
        uint phi = ((uint)(cik(rawData,"PHI",-27)));
        if ((phi & 2147483648u) != 0)
        {
            ((sbyte*)((byte*)info + ((ulong)48)))[0] = 1;
        }
        ((int*)((byte*)info + ((ulong)4)))[0] = ((int)(phi & 2147483647));
        // bze and bzf split the device class into the ushort at offset 0 and the byte at offset 2.
        // The ushort at offset 0 is the value that bzm and the ROM_Variablen query use below.
        int device_class = cik(rawData,"device_class",-27);
        ((ushort*)info)[0] = bze(device_class);
        ((byte*)info)[2] = bzf(device_class);
        ((sbyte*)((byte*)info + ((ulong)3)))[0] = ((sbyte)(cik(rawData,"FW_version",-27)));
        ((int*)((byte*)info + ((ulong)12)))[0] = ((ushort)(cik(rawData,"prog_counter",-27)));
        ((sbyte*)((byte*)info + ((ulong)16)))[0] = ((sbyte)(cik(rawData,"sequence_no",-27)));
        ((sbyte*)((byte*)info + ((ulong)17)))[0] = ((sbyte)(cik(rawData,"EE_size_and_minutes",-27) & 15));
        // Mid positions are 1-based, so chy's result times two plus one selects the field's first
        // character in the hex text, as at the end of the method; a result of 10 gives position
        // 21. One character of EE_size_and_minutes plus six of time_15min form the text that
        // SvTimeToDate turns into a date, which is stored at offset 24 as an OLE Automation
        // double.
        s = (Mid(rawData, chy(-27, "EE_size_and_minutes") * 2 + 1,1) + Mid(rawData, chy(-27, "time_15min") * 2 + 1,6));
        ((double*)((byte*)info + ((ulong)24)))[0] = SvTimeToDate(s).ToOADate();
        ((short*)((byte*)info + ((ulong)32)))[0] = ((short)(cik(rawData,"FW_version_internal",-27)));
        ((short*)((byte*)info + ((ulong)34)))[0] = 0;
        ((short*)((byte*)info + ((ulong)36)))[0] = (short)(cik(rawData,"S_ID",-27));
        ((short*)((byte*)info + ((ulong)38)))[0] = (short)(cik(rawData,"LT_ID",-27));
        ((short*)((byte*)info + ((ulong)40)))[0] = (short)(cik(rawData,"VariantID",-27));
        ((sbyte*)((byte*)info + ((ulong)42)))[0] = (sbyte)(cik(rawData,"Lock_LAuthErr_TRA_PwdLayers",-27));
        ((short*)((byte*)info + ((ulong)46)))[0] = ((short)(cik(rawData,"Configuration",-27)));
        ((short*)((byte*)info + ((ulong)44)))[0] = ((short)(cik(rawData,"state",-27)));
        // cur is the ID that cgm returns for the STd_State variable of this device class in
        // ROM_Variablen. Every cim call on the state word below passes it, so names resolve for
        // the right class.
        cur = cgm("ID", "ROM_Variablen", ("DevClassID=" + myStr((int)(((ushort*)info)[0])) + " AND VarName='STd_State'"),0,0);
        // For bzm classes, progState (read with layout -153) overwrites the zero at offset 34, and
        // flag bits 0 to 6 are moved straight from the state word at offset 44. Other classes look
        // each bit up by name instead. Each step clears one bit of the word at offset 8 with a
        // mask and ORs in the new value, so bits that no step writes keep their earlier value.
        if (bzm(((ushort*)info)[0]))
        {
            ((short*)((byte*)info + ((ulong)34)))[0] = (short)(cik(rawData,"progState",-153));
            // The fixed moves map state bit 3 to flag bit 0, 4 to 1, 5 to 2, 1 to 3, 2 to 4, 0 to
            // 5 and 6 to 6. State 0x0009 (bits 0 and 3) sets flag bits 0 and 5.
            t__BL_RD_PUBLIC_0_AX__state* xx5 = (t__BL_RD_PUBLIC_0_AX__state*)((byte*)info + ((ulong)44));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65534) | (((ushort*)xx5)[0] >> 3 & 1)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65527) | ((((ushort*)xx5)[0] >> 1 & 1) << 3)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65533) | ((((ushort*)xx5)[0] >> 4 & 1) << 1)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65531) | ((((ushort*)xx5)[0] >> 5 & 1) << 2)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65471) | ((((ushort*)xx5)[0] >> 6 & 1) << 6)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65503) | (((ushort*)xx5)[0] << 5 & 32)));
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65519) | ((((ushort*)xx5)[0] >> 2 & 1) << 4)));
            // Flag bit 12 comes from the localKeyError entry; mask 61439 clears only that bit
            // before it is set.
            byte bl = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"localKeyError") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 61439) | (((int)(bl)) << 12)));
        }
        else
        {
            // This branch fills the same flag positions as the fixed moves, but finds each one by
            // name through cim: Bat_Warn 0, Bat_Alarm 1, Freeze 2, D 3, mech_active 4, F 5 and
            // Lagermode 6. It also sets hasExtAntenna at bit 7, which only this branch writes.
            byte bl = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"Bat_Warn") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65534) | ((int)(bl))));
            byte bl2 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"Bat_Alarm") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65533) | (((int)(bl2)) << 1)));
            byte bl3 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"Freeze") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65531) | (((int)(bl3)) << 2)));
            byte bl4 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"D") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65527) | (((int)(bl4)) << 3)));
            byte bl5 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"Lagermode") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65471) | (((int)(bl5)) << 6)));
            byte bl6 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"F") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65503) | (((int)(bl6)) << 5)));
            byte bl7 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"mech_active") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65519) | (((int)(bl7)) << 4)));
            byte bl8 = (byte)(cim((int)((ushort*)((byte*)info + ((ulong)44)))[0], cur,0,"hasExtAntenna") ? 1 : 0);
            ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65407) | (((int)(bl8)) << 7)));
        }
        // For every class the state is read again as text, and from its third character on it is
        // tested by name with layout -53. The length argument is large enough to take the rest of
        // the text.
        inStateStr = null;
        inStateStr = cij(rawData, "state",-27);
        inStateStr = Mid(inStateStr,3, 1073741823);
        // Door and fault bits share the flag word: door_open is bit 8, door_secured 9,
        // manipulation 10 and hw_error 11.
        byte bl9 = (byte)(cim(inStateStr,"door_secured",-53) ? 1 : 0);
        ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65023) | (((int)(bl9)) << 9)));
        byte bl10 = (byte)(cim(inStateStr,"door_open",-53) ? 1 : 0);
        ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 65279) | (((int)(bl10)) << 8)));
        byte bl11 = (byte)(cim(inStateStr,"hw_error",-53) ? 1 : 0);
        ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 63487) | (((int)(bl11)) << 11)));
        byte bl12 = (byte)(cim(inStateStr,"manipulation",-53) ? 1 : 0);
        ((short*)((byte*)info + ((ulong)8)))[0] = ((short)((((ushort*)((byte*)info + ((ulong)8)))[0] & 64511) | (((int)(bl12)) << 10)));
        ((sbyte*)((byte*)info + ((ulong)49)))[0] = 0;
        // Offset 49 stays 0 for bzm classes. For other classes it gets the first hex digit of
        // EE_size_and_minutes, so "A" gives 10 and the range is 0 to 15.
        if (!bzm(((ushort*)info)[0]))
        {
            ((sbyte*)((byte*)info + ((ulong)49)))[0] = ((sbyte)(myVal(("0x" + Mid(rawData, chy(-27, "EE_size_and_minutes") * 2 + 1,1)))));
        }
    }
}
