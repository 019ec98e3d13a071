/*
 * Checks how DicTools pulls typed values out of the nested dictionaries and lists that
 * JSON.Deserialize returns, through both its static calls and its extension-method form. Every
 * test reads one shared dictionary built below, where each key sets up one conversion case: absent
 * or null values, integers too big for Int32, numbers held as text, booleans, nested objects and
 * mixed lists.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using Xunit;

namespace App.Tests
{
	/// <summary>DicTools reads the dictionaries JSON gives: missing keys, nulls and wrong types fall back to the default.</summary>
	public class DicToolsTests
	{
		/// <summary>
		/// One JSON object holds every case: "num" and "dec" are numbers as text, "big" exceeds
		/// Int32, "zero" and "False" are booleans as text, and "list" and "names" mix numbers,
		/// text, booleans and null so the array readers can be traced item by item.
		/// </summary>
		static readonly Dictionary<string, object> s_dic = (Dictionary<string, object>)JSON.Deserialize(
			"{\"id\": 12, \"big\": 5000000000, \"ratio\": 2.5, \"text\": \"abc\", \"num\": \"42\", \"dec\": \"1.5\", \"yes\": true, \"one\": 1,"
			+ " \"zero\": \"0\", \"False\": \"False\", \"null\": null, \"obj\": {\"k\": 1}, \"list\": [1, \"2\", 3.5, \"x\", null], \"names\": [\"a\", 2, true, null],"
			+ " \"day\": \"monday\"}");

		[Fact]
		public void MissingKeyNullValueOrNullDictionary_GiveTheDefault()
		{
			// A missing key and a key mapped to JSON null must behave alike: each getter returns
			// its default, or null where it takes no default.
			foreach (string key in new[] { "absent", "null" })
			{
				Assert.Null(DicTools.GetValue(s_dic, key));
				Assert.Null(DicTools.GetValueString(s_dic, key));
				Assert.Equal("d", s_dic.GetValueString(key, "d"));
				Assert.Equal(-1, DicTools.GetValueInt32(s_dic, key, -1));
				Assert.Equal(0, s_dic.GetValueInt32(key));
				Assert.Equal(7L, DicTools.GetValueLong(s_dic, key, 7));
				Assert.Equal(1.5f, DicTools.GetValueFloat(s_dic, key, 1.5f));
				Assert.True(DicTools.GetValueBool(s_dic, key, true));
				Assert.Null(DicTools.GetValueDictionary(s_dic, key));
				Assert.Null(s_dic.GetValueList(key));
				Assert.Null(s_dic.GetValueListAsStringArray(key));
				Assert.Null(DicTools.GetValueListAsFloatArray(s_dic, key));
			}
			// A null dictionary also gives the default instead of throwing.
			Assert.Null(DicTools.GetValueString(null, "id"));
			Assert.Equal(3, DicTools.GetValueInt32(null, "id", 3));
			Assert.Null(DicTools.GetValueListAsIntArray(null));
		}

		[Fact]
		public void Numbers_ReadFromNumbersAndText()
		{
			Assert.Equal(12, s_dic.GetValueInt32("id"));
			Assert.Equal(42, DicTools.GetValueInt32(s_dic, "num", 0));
			// The float 2.5 reads as the integer 2 here, while 3.5 inside "list" reads as 4 in
			// Lists_ConvertItemByItem.
			Assert.Equal(2, DicTools.GetValueInt32(s_dic, "ratio", 0));
			Assert.Equal(5000000000L, DicTools.GetValueLong(s_dic, "big"));
			Assert.Equal(2.5f, DicTools.GetValueFloat(s_dic, "ratio"));
			Assert.Equal(1.5f, DicTools.GetValueFloat(s_dic, "dec"));
			Assert.Equal(1, DicTools.GetValueInt32(s_dic, "yes"));
		}

		[Fact]
		public void WrongTypes_GiveTheDefault()
		{
			Assert.Equal(-1, DicTools.GetValueInt32(s_dic, "text", -1));
			Assert.Equal(-1, DicTools.GetValueInt32(s_dic, "dec", -1));
			// 5000000000 does not fit in Int32, so the default comes back, although GetValueLong
			// reads the same value.
			Assert.Equal(-1, DicTools.GetValueInt32(s_dic, "big", -1));
			Assert.Equal(-1, DicTools.GetValueInt32(s_dic, "obj", -1));
			Assert.Equal(9f, DicTools.GetValueFloat(s_dic, "list", 9f));
			Assert.Null(DicTools.GetValueString(s_dic, "obj"));
			Assert.Null(DicTools.GetValueDictionary(s_dic, "list"));
			Assert.Null(DicTools.GetValueList(s_dic, "obj"));
			Assert.True(DicTools.GetValueBool(s_dic, "text", true));
		}

		[Fact]
		public void Strings_AndBools_ConvertBothWays()
		{
			Assert.Equal("12", s_dic.GetValueString("id"));
			Assert.Equal("2.5", DicTools.GetValueString(s_dic, "ratio"));
			Assert.Equal("true", DicTools.GetValueString(s_dic, "yes"));
			Assert.True(DicTools.GetValueBool(s_dic, "yes"));
			Assert.True(DicTools.GetValueBool(s_dic, "one"));
			// The texts "0" and "False" read as false, whereas the text "abc" in
			// WrongTypes_GiveTheDefault falls back to the default.
			Assert.False(DicTools.GetValueBool(s_dic, "zero", true));
			Assert.False(DicTools.GetValueBool(s_dic, "False", true));
			// The text "monday" parses to Monday despite its case; text that names no member gives
			// the default.
			Assert.Equal(System.DayOfWeek.Monday, DicTools.GetValueStringAsEnum(s_dic, "day", System.DayOfWeek.Sunday));
			Assert.Equal(System.DayOfWeek.Sunday, DicTools.GetValueStringAsEnum(s_dic, "text", System.DayOfWeek.Sunday));
		}

		[Fact]
		public void Lists_ConvertItemByItem()
		{
			// Item by item, 1, "2" and 3.5 convert while "x" and null become 0; in the string
			// array, 2 and true become "2" and "true" and null stays null.
			Assert.Equal(new[] { 1f, 2f, 3.5f, 0f, 0f }, DicTools.GetValueListAsFloatArray(s_dic, "list"));
			Assert.Equal(new[] { 1, 2, 4, 0, 0 }, DicTools.GetValueListAsIntArray(DicTools.GetValueList(s_dic, "list")));
			Assert.Equal(new[] { "a", "2", "true", null }, s_dic.GetValueListAsStringArray("names"));
		}
	}
}
