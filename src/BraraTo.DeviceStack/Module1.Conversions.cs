/*
 * Helpers that convert device identifiers, text, hex strings, bit arrays and two time encodings to
 * and from one another. The hex readers (readStrHex32, readStrHex8, readStrHex, ceg) cut digit
 * pairs with the 1-based Mid and parse them with myVal. IntToHexLE and ULongToHexLE reverse the
 * byte order of IntToHex and ULongToHex output. The SV time routines (cdd to cdo) are built from
 * these, counting quarter hours, hours or days from GetSvTimeBase, while AX times count from
 * GetAxTimeBase. A Stopwatch is kept in fu.specificPort as a GCHandle pointer: cbx allocates it,
 * cbt, cbu and cbv use it, and cbw frees it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

internal partial class Module1 {
	#region Methods

	internal static unsafe bool cbi(int Z) {
	int deviceGroup = GetDrvDev(Z)->deviceGroup;
	
		// The group number is shifted down by one. Groups 1, 5 and 6 give true, group 2 gives true
		// only while revisionNo is below 1507338, and every other group gives false.
		deviceGroup = deviceGroup - 1;
		switch (deviceGroup)
		{case 0:
			return true;
		case 1:
			if (GetDrvDev(Z)->revisionNo >= 1507338)
			{
				return false;
			}
			return true;
		case 4:
		case 5:
			return true;}
		return false;
		}

	internal static bool cbk(int I_deviceClass, byte I_deviceSubClass) {
		I_deviceSubClass = I_deviceSubClass;
		// True when cas, cat or cau accepts the class; the subclass plays no part.
		if (!cas(I_deviceClass) && !cat(I_deviceClass) && !cau(I_deviceClass)) {
			return false;
		}
		return true;
		}

	internal static bool cbl(int I_deviceClass, byte I_deviceSubClass) {
		// Classes accepted by cas or cat pass for any subclass; a class accepted only by cau also
		// needs subclass 1 or 3.
		if (!cas(I_deviceClass) && !cat(I_deviceClass))
		{
			if (cau(I_deviceClass))
			{
				switch (I_deviceSubClass)
				{
				case 1:
				case 3:
					return true;
				}
			}
			return false;
		}
		return true;
		}

	/// <summary>
	/// Class 56 (tested by cbn) is checked first, a class that cbk rejects gives an empty string,
	/// cau classes get the LSI name and all others the NLSM name.
	/// </summary>
	internal static string cbm(int I_deviceClass, byte I_deviceSubClass) {
		if (cbn(I_deviceClass, I_deviceSubClass))
		{
			return "Basic_Conf_SI_offline";
		}
		if(cbk(I_deviceClass, I_deviceSubClass)){
		}
		else {
			return "";
		}
		if (cau(I_deviceClass))
		{
			return "Basic_Conf_LSI";
		}
		return "Basic_Conf_NLSM";
		}

	internal static bool cbn(int I_deviceClass, byte I_deviceSubClass) {
		I_deviceSubClass = I_deviceSubClass;
		if (I_deviceClass == 56)
		{
			return true;
		}
		return false;
		}

	internal static bool cbo(int I_deviceClass, byte I_deviceSubClass) {
		if (car(I_deviceClass) || cbk(I_deviceClass, I_deviceSubClass) || cba(I_deviceClass))
		{
			return true;
		}
		return false;
		}

	internal static bool cbs(DrvBaseLib.tDrvDev DrvDev) {
		// True if either cbq or cbr holds; cbr is called only when cbq is false.
		if (!cbq(DrvDev) && !cbr(DrvDev))
		{
			return false;
		}
		return true;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe Stopwatch cbt(fu* b) {
		Stopwatch t;

		// specificPort holds a handle stored as a pointer by cbx, so this works only between cbx
		// and cbw; the cast throws InvalidCastException if the target is not a Stopwatch.
		t = (Stopwatch)((GCHandle)new System.IntPtr(b->specificPort)).Target;
		return t;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe Stopwatch cbu(fu* b) {
		Stopwatch t;

		t = (Stopwatch)((GCHandle)new System.IntPtr(b->specificPort)).Target;
		return t;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe fu* cbv(fu* b, Stopwatch t) {
		// Swaps the object behind the existing handle without allocating a new one, so the pointer
		// in specificPort stays the same.
		GCHandle handle = (GCHandle)new System.IntPtr(b->specificPort);
		handle.Target = t;
		return b;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe void cbw(fu* b) {
		((GCHandle)new System.IntPtr(b->specificPort)).Free();
		// Clearing the field after Free leaves no freed handle value in the structure.
		b->specificPort = null;
	}

	internal static unsafe fu* cbx(fu* b, Stopwatch t) {
		// Allocates a new normal, unpinned handle on every call, so each call must be matched by
		// one cbw or the handle and its Stopwatch stay alive.
		b->specificPort = GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToPointer();
		return b;
	}

	internal static unsafe ATL.IAtlStringMgr* GetStringManager() {
		ATL.IAtlStringMgr* strMgr;

		strMgr = AfxGetStringManager();
		return strMgr;
	}

	/// <summary>
	/// Starts with one space and adds number - 1 more, so a number of 1 or less, including zero and
	/// negatives, still yields one space.
	/// </summary>
	internal static string Spaces(int number) {
		string str = null;
		str = " ";
		int i = 0;
		while (i < number - 1) {
			str = str + " ";
			i = i + 1;
		}
		return str;
	}

	internal static string AlignRightAt(int baseStrLen, string addStr, int tabAt) {
		// Pads so addStr ends at column tabAt: baseStrLen 10, "42" and tabAt 20 give 8 spaces.
		// When the text already reaches the column, one space is still inserted.
		string str = Spaces(tabAt - baseStrLen - addStr.Length) + addStr;
		return str;
	}

	internal static string AlignLeftAt(int baseStrLen, string addStr, int tabAt) {
		string str = null;
		// Pads so addStr starts at column tabAt, with at least one space.
		str = Spaces(tabAt - baseStrLen) + addStr;
		return str;
	}

	internal static unsafe void ccd(string str, sbyte* buf, int maxBuf) {
		
		int i;
	int num = Len(str);
		
		// Keeps room for the terminating zero: with maxBuf 8 at most 7 characters are copied and
		// buf[7] becomes 0.
		if (num > maxBuf - 1) {
			num = maxBuf - 1;
		}
		i = 0;
		while (i < num) {
			// Only the low 8 bits of each char are kept.
			buf[i] = (sbyte)str[i];
			i = i + 1;
		}
		buf[i] = 0;
		return;
	}

	internal static string cce(int maxLen, string str) {

	// Strings of maxLen characters or fewer are returned as they are.
	if (str.Length <= maxLen) {
		return str;
	}
	return str.Substring(0, maxLen);
	}

	internal static string ZeroPad(int value, int digits) {
		string str = null;
		int i;
		string str1 = null;
		str = null;
		// Left-pads with zeros up to digits, and longer numbers stay whole: 7 with 3 digits gives
		// "007", while 12345 stays "12345".
		str1 = myStr(value);
		i = str1.Length;
		while (i < digits)
		{
			str = str + "0";
			i = i + 1;
		}
		str = str + str1;
		return str;
	}

	internal static string FormatThousands(int value) {
		// Below a million, groups are split by a space; from a million up, a dot comes first:
		// 1234567 gives "1.234 567" and 45006 gives "45 006".
		if (value < 1000)
		{
			return myStr(value);
		}
		else if (value < 1000000)
		{
			return myStr(value / 1000) + " " + ZeroPad(value % 1000, 3);
		}
		else
		{
			return myStr(value / 1000000) + "." + ZeroPad(value % 1000000 / 1000, 3) + " " + ZeroPad(value % 1000, 3);
		}
		}

	internal static byte cch(byte compr) {
		// Maps 6-bit codes to ASCII: 1 to 10 become '0' to '9', 11 to 36 become 'A' to 'Z', 37 to
		// 62 become 'a' to 'z'. 0 stays 0, which cci drops, and 63 or more gives 137.
		if (compr == 0)
		{
			return 0;
		}
		if (compr <= 10)
		{
			return (byte)(compr + 47);
		}
		if (compr <= 36)
		{
			return (byte)(compr + 54);
		}
		if (compr <= 62)
		{
			return (byte)(compr + 60);
		}
		return 137;
		}

	internal unsafe static string cci(void* chrArray, byte count) {
		if (count > 4) {
			count = 4;
		}
		byte* p = (byte*)chrArray;
		// The bytes, at most four, are read as a little-endian integer and then sent out 6 bits at
		// a time, lowest bits first.
		uint num = 0U;
		uint num1 = 1U;
		int i = 0;
		while (i < count) {
			num = num + num1 * p[i];
			num1 = num1 * 256U;
			i = i + 1;
		}
		string str = null;
		byte num2 = count;
		// Three or four bytes take one extra 6-bit group; with count 3, four groups cover all 24
		// bits.
		if (count >= 3) {
			num2 = (byte)(num2 + 1);
		}
		i = 0;
		while (i < num2) {
			byte num3 = cch((byte)(num & 63));
			// Zero codes are skipped, so the string can be shorter than the group count, or null
			// when every group is zero.
			if (num3 != 0) {
				str = str + (char)num3;
			}
			num = num >> 6;
			i = i + 1;
		}
		return str;
		}

	internal static string ccj(byte chr) {
		string str = null;
		// A zero byte shows as a single space; any other byte becomes the character with that
		// code.
		if (chr == 0) {
			return " ";
		}
		str = null;
		str = str + (char)chr;
		return str;
	}

	internal static string AxTimeToString(uint timeAX, t_AX_time timeType) {
		DateTime dateTime = AxTimeToDate(timeAX, timeType);
		DateTime dateTime1 = AxTimeToDate(timeAX, timeType);
		// The date part uses the short date format and the time part the short time format of the
		// current culture.
		return dateTime1.ToShortDateString() + " " + dateTime.ToShortTimeString();
	}

	internal unsafe static bool GetArrayBit(byte* array, int Bit, int arrayBytes) {
	int num;

		// Bit n is bit n & 7 of byte n / 8, least significant bit first, so bit 10 is bit 2 of
		// byte 1; indexes past arrayBytes read as false.
		if (Bit / 8 >= arrayBytes)
		{
			return false;
		}
		byte num1 = *(byte*)((long)Bit / 8 + (long)array);
		if ((num1 & 1 << (Bit & 7)) > 0)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return num != 0;
		}

	internal unsafe static void SetArrayBit(byte* array, int Bit, bool value, int arrayBytes) {
		// Indexes past arrayBytes are ignored; otherwise one byte is read, changed and written
		// back in the GetArrayBit layout.
		if (Bit / 8 >= arrayBytes)
		{
			return;
		}
		int num = *(byte*)((long)Bit / 8 + (long)array);
		if (value)
		{
			num = num | (1 << (Bit & 7));
		}
		else
		{
			num = num & ~(1 << (Bit & 7));
		}
		*(byte*)((long)Bit / 8 + (long)array) = (byte)num;
		}

	internal static int ccq(int currPos, int moduloStep) {
	// Gives the next multiple of moduloStep strictly after currPos: 10 with step 8 gives 16, and
	// 16 gives 24. A step of zero throws DivideByZeroException.
	int num = currPos - currPos % moduloStep + moduloStep;
	return num;
	}

	internal static string ccs(string ASCIIStr, int bufSize) {
		int i = 0;
		string str = null;
		str = "";
		// Each character's low byte becomes two hex digits and "00" closes the text, so "AB" gives
		// "414200". Text that would not fit with the terminator is cut to bufSize - 1 characters.
		int num = (Len(ASCIIStr) < bufSize ? Len(ASCIIStr) : bufSize - 1);
		while (i < num) {
			str = str + IntToHexLE((byte)ASCIIStr[i], 2);
			i = i + 1;
		}
		return str + "00";
	}

	internal static DateTime GetAxTimeBase() {
	DateTime dateTime = new DateTime(2015, 1, 1, 0, 0, 0);
	return dateTime;
	}

	internal static DateTime GetSvTimeBase() {
	DateTime dateTime = new DateTime(2007, 10, 29, 0, 0, 0);
	return dateTime;
	}

	internal static DateTime AxTimeToDate(uint AX_time, t_AX_time timeType) {
		// timeType picks the unit of AX_time: hours, 900-second steps, minutes, or seconds for any
		// other value. For example, 4 in 900-second steps is 3600 s after the AX base.
		double num = (double)AX_time;
		if (timeType == t_AX_time.timeStdHours)
		{
			num = num * 3600;
		}
		else if (timeType == t_AX_time.timeVeryExact)
		{
			num = num * 900;
		}
		else if (timeType == t_AX_time.timeStdMin)
		{
			num = num * 60;
		}
		return AddSeconds(num, GetAxTimeBase());
		}

	internal static uint DateToAxTime(DateTime time) {
		
		ulong num;

		// Always gives whole rounded seconds since the AX base, which matches the seconds case of
		// AxTimeToDate.
		num = (ulong)Math.Round(((TimeSpan)(time - GetAxTimeBase())).TotalSeconds);
		return (uint)num;
		}

	internal static double AxTimeToOADate(uint AX_time, t_AX_time timeType) {
	DateTime dateTime = AxTimeToDate(AX_time, timeType);
	return dateTime.ToOADate();
	}

	internal static double UnwrapDate(double rawDate, double now, uint wraparoundPeriodSec) {
	double num = (double)wraparoundPeriodSec;
	// The period is turned from seconds into OLE days and added until rawDate is no more than half
	// a period before now. With a period of 86400, now 10.0 and raw 8.2, one day is added twice,
	// giving 10.2. A zero period returns rawDate unchanged.
	num = num / 86400;
	while (num > 0 && rawDate - now < -num / 2) {
		rawDate = rawDate + num;
	}
	return rawDate;
	}

	internal static DateTime AddSeconds(double diffSec, DateTime time0) {
	DateTime dateTime = time0.AddSeconds(diffSec);
	return dateTime;
	}

	internal unsafe static void cdd(DateTime dateTime, int* diffMin, int* diffQHours, int* restMin, int* diffRestSec) {
		TimeSpan timeSpan1 = (TimeSpan)(dateTime - GetSvTimeBase());
		// Whole minutes since the SV base are split into a quarter-hour count (cec of minutes /
		// 15) and the minutes left over. diffRestSec takes only the seconds field of dateTime.
		diffMin[0] = (int)timeSpan1.TotalMinutes;
		diffQHours[0] = cec((float)diffMin[0] / 15);
		restMin[0] = diffMin[0] % 15;
		diffRestSec[0] = dateTime.Second;
		}

	internal unsafe static string cde(DateTime dateTime, int* diffMin, int* diffQHours, int* restMin, int* diffRestSec) {
		cdd(dateTime, diffMin, diffQHours, restMin, diffRestSec);
		// Only the quarter-hour count is returned, as six little-endian hex digits; the other
		// outputs are still written through the pointers.
		return IntToHexLE(diffQHours[0], 6);
	}

	internal static int cdg(DateTime tm) {
		DateTime dateTime;
		TimeSpan ts;
	ts = default(TimeSpan);
	dateTime = GetSvTimeBase();
	ts = tm - dateTime;
	// Hours since the SV base, passed through cec.
	return cec((float)ts.TotalHours);
	}

	internal static string cdh(DateTime tm) {
		return IntToHexLE(cdg(tm), 5);
	}

	internal static DateTime SvTimeToDate(string svTime) {
		DateTime dateTime;

		dateTime = default(DateTime);
		// Digits 2 to 7 are a little-endian 24-bit count of 900-second steps after the SV base,
		// and digit 1 adds that many minutes. "5040000" gives 4 steps plus 5 minutes, which is 65
		// minutes.
		dateTime = AddSeconds((long)(readStrHex8(svTime, 2) * 900), GetSvTimeBase());
		dateTime = AddSeconds(myVal("0x" + Mid(svTime, 1, 1)) * 60, dateTime);
		return dateTime;
		}

	internal static int cdj(double dueDate) {
		TimeSpan timeSpan;
	int num;
	int num1;
	DateTime dateTime;
	timeSpan = default(TimeSpan);
	timeSpan = DateTime.FromOADate(dueDate) - DateTime.Now;
	// Whole days until dueDate, floored at 0, are added to the day count since the SV base taken
	// modulo 256, minus 33.
	int num2 = (int)timeSpan.TotalDays;
	if (num2 < 0)
	{
		num2 = 0;
	}
	dateTime = GetSvTimeBase();
	timeSpan = DateTime.Now - dateTime;
	num1 = (int)timeSpan.TotalDays % 256;
	num = num1 - 33 + num2;
	return num;
	}

	internal static int cdk(double dueDate) {
		DateTime dateTime = DateTime.FromOADate(dueDate);
		// The due date is moved back 10800 seconds before it is counted in hours from the SV base.
		return cdg(AddSeconds(-10800, dateTime));
	}

	internal static DateTime cdl(string svTime, int significantBits) {
		DateTime dateTime;
		int num;
		int num1;
		int num2;
		int num3;
		
	dateTime = default(DateTime);
		// The quarter-hour count is built from digits 3 to 6 (16 bits, little-endian) times 16,
		// plus digit 1; digit 2 adds minutes later.
		num = readStrHex32(svTime, 3) * 16 + myVal("0x" + Mid(svTime, 1, 1));
		DateTime dateTime3 = GetSvTimeBase();
		TimeSpan timeSpan = DateTime.Now - dateTime3;
		num3 = (int)(timeSpan.TotalHours * 4);
		num2 = num3 + 9600 - num;
		num1 = (int)Math.Pow(2, (double)((significantBits - 4)));
		// The stored count has only its low bits. Adding whole multiples of 2^(significantBits -
		// 4) that fit the gap up to now plus 9600 quarter hours restores the high bits;
		// significantBits 20 gives a step of 65536.
		num = num + num2 / num1 * num1;
		dateTime = GetSvTimeBase();
		dateTime = AddSeconds((long)(num * 900), dateTime);
		dateTime = AddSeconds(myVal("0x" + Mid(svTime, 2, 1)) * 60, dateTime);
		return dateTime;
		}

	internal static double cdm(uint SVTime24Bit, int significantBits) {
	// The six-digit encoding makes the top 20 bits the quarter-hour count and the low 4 bits the
	// minutes: 0xABCDEF gives 0xABCDE quarters and 15 minutes before the wrap step.
	DateTime dateTime = cdl(IntToHexLE((int)SVTime24Bit, 6), significantBits);
	return dateTime.ToOADate();
	}

	internal static DateTime cdn(string svTime) {
		// cei picks the hex width from the string length, and the value counts hours after the SV
		// base.
		int hours = (int)cei(svTime);
		return AddSeconds(hours * 3600, GetSvTimeBase());
	}

	internal static DateTime cdn(uint hours) {
		// hours * 3600u is uint arithmetic, so in an unchecked context very large hour counts
		// wrap.
		DateTime dateTime = AddSeconds(hours * 3600u, GetSvTimeBase());
		return dateTime;
	}

	internal static string cdo(DateTime Expiry, DateTime ValidFrom) {
		
		TimeSpan timeSpan;
	string str = null;
	string hoursStr = null;
	timeSpan = default(TimeSpan);
	// When neither date reaches the year threshold, the result is empty.
	if (Expiry.Year < 2007 && ValidFrom.Year < 2007) {
		return "";
	}
	str = null;
		if (ValidFrom.Year < 2007) {
			str = cdh(Expiry);
			timeSpan = Expiry - DateTime.Now;
			hoursStr = IntToHexLE((int)timeSpan.TotalHours, 6);
		}
		else if (Expiry.Year >= 2007) {
			str = cdh(Expiry);
			timeSpan = Expiry - ValidFrom;
			hoursStr = IntToHexLE((int)timeSpan.TotalHours, 6);
		}
		else {
			str = cdh(ValidFrom);
			hoursStr = "00000";
		}
		// Builds the result in this order: the first four digits of the date code, the fifth hours
		// digit times 8 in decimal, the fifth date-code digit, then the first four hours digits.
		return Mid(str, 1, 4) + myStr(myVal(Mid(hoursStr, 5, 1)) * 8) + Mid(str, 5, 1) + Mid(hoursStr, 1, 4);
		}

	internal unsafe static int cdp(byte* HexBuf, int length) {
		int i;
		
		i = 0;
		while (i < length) {
			i = i + 1;
		}
		return 0;
		}

	internal unsafe static string cdq(byte* HexBuf, int HexLength) {
		int i;
		string str = null;
		str = null;
		i = 0;
		while (i < HexLength) {
			// Two uppercase hex digits per byte in memory order: bytes 0x0A and 0xFF give "0AFF".
			// A length of zero returns null.
			str = str + string.Format("{0:X2}", *(byte*)((long)HexBuf + (long)i) & 255);
			i = i + 1;
		}
		return str;
		}

	internal static string myStr(uint value) {
	return string.Format("{0:D}", (long)value);
	}

	internal static string myStr(int value) {
	return string.Format("{0:D}", value);
	}

	internal static string myStr(double value) {
	string str = null;
	str = null;
	// Exponent format, with commas turned into dots so that decimal-comma cultures give the same
	// text as others.
	str = string.Format("{0:E}", value);
	return str.Replace(",", ".");
	}

	internal static string BoolToStr(bool value) {
		string str;
	if (value) {
		str = "true";
	}
	else {
		str = "false";
	}
	return str;
	}

	internal static string Mid(string str, int start, int len) {
		// Works 1-based: a start below 1 or past the end gives "", and len is clipped to the end,
		// so Mid("abcdef", 5, 10) is "ef". A negative len reaches Substring and throws.
		if (start <= 0) {
			return "";
		}
		if (start > str.Length) {
			return "";
		}
		if (start + len - 1 > str.Length) {
			len = str.Length - start + 1;
		}
		return str.Substring(start - 1, len);
	}

	internal static int HexDigitValue(string str, int index) {
	// Gives 0 to 15 for 0-9 and A-F in either case, and 255 for anything else; HexToBytes tests
	// for that 255.
	sbyte chartone= (sbyte)char.ToUpper(str[index]);


		if (chartone >= 48 && chartone <= 57) {
			return (sbyte)chartone - 48;
		}
		if (chartone >= 65 && chartone <= 70) {
			return chartone - 65 + 10;
		}
		return 255;
		}

	internal static int myVal(string str) {
		
		int num;
		int num1;
	int num2 = 0;
	
		// Empty or all-NUL text counts as 0.
		if (str.TrimEnd(new char[]{'\0' }) == "") {
			return 0;
		}
		if (Mid(str, 1, 2).ToLower() != "0x") {
			// Decimal text is parsed twice, once as written and once with dots turned into commas,
			// and the result of smaller magnitude wins. How each parse reads the separator depends
			// on the current culture.
			num1 = Convert.ToInt32(Convert.ToDouble(str));
			str = str.Replace(".", ",");
			num = Convert.ToInt32(Convert.ToDouble(str));
			if (abs(num1) >= abs(num)) {
				return num;
			}
			else
			{
				return num1;
			}
		}
		// With the "0x" prefix the rest is read as hex, and the prefix alone gives 0. Eight digits
		// from 0x80000000 up come back negative.
		if (Len(str) > 2) {
			num2 = Convert.ToInt32(str, 16);
		}
		return num2;
		}

	internal static long cdy(string valStr) {
		
		char num;
		long num1;

		
		valStr = valStr.TrimEnd(new char[]{'\0' });
		if (valStr == "") {
			return (long)0;
		}
		if (valStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
			// Sign-extends to 16 digits: a first digit of 8 or higher pads with f, so "0xFF" gives
			// -1 and "0x7F" gives 127. A failed parse leaves 0.
			if (valStr[2] >= '8') {
				num = 'f';
			}
			else
			{
				num = '0';
			}

			long.TryParse(valStr.Substring(2).PadLeft(16, num), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out num1);
		}
		else
		{
			long.TryParse(valStr, out num1);
		}
		return num1;
	}

	internal static bool cdz(string str) {
		if (str == "") {
			return false;
		}
		// Non-empty text must be a decimal integer, or Convert throws FormatException; any nonzero
		// value counts as true.
		int num = Convert.ToInt32(str);
		if (num != 0) {
			return true;
		}
		return false;
		}

	/// Return string from integer.
	/// If places is 0 then program find needed hex digits number.
	/// If places is -1, then the number of digits is rounded to multiple of 2.
	internal static string ULongToHex(ulong value, int places) {
		string str = null;
		string str1 = null;
		str = "{0:X}";
		if (places != 0) {
			// Example: 0x1AB with places -1 has three digits, which are raised to 4, giving
			// "01AB".
			if (places == -1) {
				str1 = string.Format(str, value);
				places = str1.Length;
				if (str1.Length % 2 != 0) {
					places = places + 1;
				}
			}
			str = "{0:X" + myStr(places) + "}";
		}
		return string.Format(str, value);
	}

	internal static string IntToHex(int value, int places) {
		string str = null;
		string str1 = null;
		// The width rules match ULongToHex; a negative value prints as its 32-bit two's
		// complement, so -1 gives "FFFFFFFF".
		str = "{0:X}";
		if (places != 0) {
			if (places == -1) {
				str1 = string.Format(str, value);
				places = str1.Length;
				if (str1.Length % 2 != 0) {
					places = places + 1;
				}
			}
			str = "{0:X" + myStr(places) + "}";
		}
		return string.Format(str, value);
	}

	internal static string GetField(string str, int n, string delimiter) {
		// Fields are numbered from 1. Each step moves num just past the position cdv returns, and
		// a zero return means the field does not exist, giving "".
		int num = 1;
		int num1 = 1;
		while (num1 < n) {
			num = cdv(num, str, delimiter);
			if (num == 0) {
				return "";
			}
			num = num + 1;
			num1 = num1 + 1;
		}
		int num2 = cdv(num, str, delimiter);
		// A result of zero or less from cdv makes the field run to the end of the string.
		if (num2 <= 0) {
			num2 = Len(str) + 1;
		}
		return Mid(str, num, num2 - num).Trim();
	}

	internal static int GetIntField(string str, int n) {
		string str1 = null;
		// A missing or empty field gives -1; any other field goes through myVal, so "0x1F" and
		// "31" both give 31.
		str1 = GetField(str, n, ",");
		if (str1 == "") {
			return -1;
		}
		return myVal(str1);
	}

	internal static byte ceg(string str, int pos) {
	byte result;
	int num;

		string str1 = null;
		str1 = null;
		// Two hex digits at the 1-based pos: ceg("12AB", 3) is 0xAB.
		str1 = Mid(str, pos, 2);
		num = myVal("0x" + str1);
		result = (byte)num;
		return result;
	}

	internal static ushort readStrHex32(string str, int pos) {
		
		int num;
		string str1 = null;
		str1 = null;
		// Four digits, read little-endian: "3412" gives 0x1234.
		str1 = Mid(str, pos + 2, 2) + Mid(str, pos, 2);
		num = myVal("0x" + str1);
		if (num < 0) {
			num = 32768 - num;
		}
		return (ushort)num;
		}

	internal static uint cei(string str) {
		
		// The reader is chosen by length: up to 2 digits are one byte, up to 4 use readStrHex32,
		// up to 6 use readStrHex8 and up to 8 use readStrHex. Longer text gives 0.
		if (Len(str) <= 2) {
			return (uint)myVal("0x" + str);
		}
		if (Len(str) <= 4) {
			return readStrHex32(str, 1);
		}
		if (Len(str) <= 6) {
			return (uint)readStrHex8(str, 1);
		}
		if (Len(str) <= 8) {
			return (uint)readStrHex(str, 1);
		}
		return 0;
		}

	internal static int readStrHex8(string str, int pos) {
		string str1 = null;
		str1 = null;
		// Six digits, read little-endian: "563412" gives 0x123456.
		str1 = Mid(str, pos + 4, 2) + Mid(str, pos + 2, 2) + Mid(str, pos, 2);
		int num = myVal("0x" + str1);
		if (num < 0) {
			num = 8388608 - num;
		}
		return num;
	}

	internal static int readStrHex(string str, int pos) {
		
		string str1 = null;
		str1 = null;
		// Eight digits, reversed by byte; values from 0x80000000 up return negative.
		str1 = Mid(str, pos + 6, 2) + Mid(str, pos + 4, 2) + Mid(str, pos + 2, 2) + Mid(str, pos, 2);
		return myVal("0x" + str1);
		}

	internal static string IntToHexLE(int Zahl, int Chars) {
		int num;
		string str = null;
		string str1 = null;
		string result = null;
		str1 = IntToHex(Zahl, 0);
		num = Chars;
		// Left-pads with zeros to Chars digits and keeps only the last Chars digits if the text is
		// longer.
		while (num >= str1.Length + 1) {
			str = str + "0";
			num = num - 1;
		}
		str = str + str1;
		if (str.Length > Chars) {
			str = Mid(str, str.Length + 1 - Chars, 1073741823);
		}
		num = Chars - 1;
		// Digit pairs are taken from the end, so 0x1234 with Chars 4 gives "3412". With an odd
		// Chars the lone leading digit comes last, so 0x123 with 3 gives "231".
		while (num >= 1) {
			result = result + Mid(str, num, 2);
			num = num - 2;
		}
		if (Chars % 2 == 1) {
			result = result + Mid(str, 1, 1);
		}
		return result;
		}

	internal static string ULongToHexLE(ulong Zahl, int Chars) {
		int num;
		string str = null;
		string str1 = null;
		string result = null;
		// The same byte reversal as IntToHexLE, applied to 64-bit values.
		str1 = ULongToHex(Zahl, 0);
		num = Chars;
		while (num >= str1.Length + 1) {
			str = str + "0";
			num = num - 1;
		}
		str = str + str1;
		if (str.Length > Chars) {
			str = Mid(str, str.Length + 1 - Chars, 1073741823);
		}
		num = Chars - 1;
		while (num >= 1) {
			result = result + Mid(str, num, 2);
			num = num - 2;
		}
		if (Chars % 2 == 1) {
			result = result + Mid(str, 1, 1);
		}
		return result;
		}

	internal unsafe static string BytesToHex(byte* bytes, ushort lenBytes) {
		int i;
		string str = null;
		str = null;
		i = 0;
		while (i < lenBytes) {
			// Two digits per byte in memory order; a length of zero returns null.
			str = str + IntToHexLE(bytes[i], 2);
			i = i + 1;
		}
		return str;
		}

	internal unsafe static int HexToBytes(string hexStr, byte* byteBuf, int maxBufLen) {
		int i;
	byte num;
		// Returns the number of bytes written, or 0 for odd-length text, a null or too-small
		// buffer, or a bad digit. Bytes written before a bad digit stay in the buffer. "0aFF"
		// gives 0x0A and 0xFF.
		if (hexStr.Length % 2 != 0 || byteBuf == null || maxBufLen < hexStr.Length / 2 ) {
			return 0;
		}
		int num1 = 0;
		i = 0;
		while (i < hexStr.Length) {
			num = (byte)HexDigitValue(hexStr, i);
			i = i + 1;
			if (num == 255) {
				return 0;
			}
			byteBuf[num1] = (byte)(num << 4);
			num = (byte)HexDigitValue(hexStr, i);
			i = i + 1;
			if (num == 255) {
				return 0;
			}
			byteBuf[num1] = (byte)(byteBuf[num1] | num);
			num1 = num1 + 1;
		}
		return num1;
	}

	internal static string cep(string str1, string str2, int width) {
		int num;
		string longStr = null;
		longStr = null;
		longStr = "                                                                            ";
		// Puts at least three spaces between the two strings to fill width: "ab" and "cd" with
		// width 10 get 6 spaces. The gap cannot exceed the length of the space string.
		num = width - Len(str1) - Len(str2);
		if (num < 3) {
			num = 3;
		}
		return str1 + Mid(longStr,1, num) + str2;
	}

	internal static string ceq(string str1, string str2, int width) {
		int num;
		string longStr = null;
		longStr = null;
		longStr = "                                                                            ";
		// Only str1 is measured, so str2 starts after width characters unless that would leave
		// fewer than three spaces.
		num = width - Len(str1);
		if (num < 3) {
			num = 3;
		}
		return str1 + Mid(longStr, 1, num) + str2;
	}

	internal unsafe static void cfa(sbyte* Path, bool isADS, bool isADSlocal, int Inst) {
	string str = null;
	// Copies the NUL-terminated byte string into a managed string and calls the string overload.
	str=new string(Path);
		cfa(str, isADS, isADSlocal, Inst);
	}

	internal static string RemoveCtrl(string str) {
		// Turns CR, LF and tab into visible backslash escapes so the text stays on one line.
		str = str.Replace("\r", "\\r");
		str = str.Replace("\n", "\\n");
		str = str.Replace("\t", "\\t");
		return str;
	}

	internal unsafe static string Format0(string text, string seperatorStr, int* colWidths, int colum) {
		// A non-null separator, or a null width table, appends the separator, and a null separator
		// appends nothing. Only with no separator and a width table is the text padded to
		// colWidths[colum].
		if (seperatorStr != null || colWidths == null) {
			return text + seperatorStr;
			}
		return text.PadRight(colWidths[colum]);
	}
	#endregion
}
