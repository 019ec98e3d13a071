/*
 * Checks the value rules of the JSON helper. Deserialize gives dictionaries, lists, long integers,
 * doubles and strings, and returns null instead of throwing on empty or malformed text. Serialize
 * writes compact JSON that parses back to equal values. DeserializeASync passes each object to a
 * transform innermost first while it is stepped through as an enumerator.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using Xunit;

namespace App.Tests
{
	/// <summary>Every backend reply and request body goes through JSON; these are the value rules callers rely on.</summary>
	public class JsonTests
	{
		[Fact]
		public void Deserialize_GivesDictionariesListsAndPlainValues()
		{
			var root = (Dictionary<string, object>)JSON.Deserialize(" {\"a\": [1, -2, 3.5, 1e3, -2.5E-1, true, false, null], \"b\": {\"c\": {}}, \"d\": []} ");

			// Integers become long even when they fit in an int, and any fraction or exponent
			// gives a double: 1e3 becomes 1000.0.
			Assert.Equal(new List<object> { 1L, -2L, 3.5, 1000.0, -0.25, true, false, null }, root["a"]);
			Assert.Empty((Dictionary<string, object>)((Dictionary<string, object>)root["b"])["c"]);
			Assert.Empty((List<object>)root["d"]);
		}

		[Fact]
		public void Deserialize_KeepsLongsAndDates()
		{
			var root = (Dictionary<string, object>)JSON.Deserialize("{\"id\": 9007199254740993, \"big\": 1e400, \"at\": \"2024-05-01T10:00:00+00:00\"}");

			// 9007199254740993 is above 2^53, where a double can't hold every integer, so it must
			// stay an exact long.
			Assert.Equal(9007199254740993L, root["id"]);
			// 1e400 overflows the double range and becomes infinity instead of failing.
			Assert.Equal(double.PositiveInfinity, root["big"]);
			// Date-like text stays a plain string.
			Assert.Equal("2024-05-01T10:00:00+00:00", root["at"]);
		}

		[Theory]
		[InlineData(@"""a\""b\\c\/d""", "a\"b\\c/d")]
		[InlineData(@"""\b\f\n\r\t""", "\b\f\n\r\t")]
		[InlineData(@"""\u00e9t\u00C9 \ud83d\ude00""", "étÉ 😀")]
		[InlineData("\"déjà vu\"", "déjà vu")]
		public void Deserialize_DecodesEscapes(string json, string expected)
		{
			Assert.Equal(expected, JSON.Deserialize(json));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("")]
		[InlineData("   ")]
		[InlineData("<html>502 Bad Gateway</html>")]
		[InlineData("{\"a\": 1")]
		[InlineData("{\"a\" 1}")]
		[InlineData("{a: 1}")]
		[InlineData("[1, 2,]")]
		[InlineData("{\"a\": 1} trailing")]
		[InlineData("\"open")]
		[InlineData("\"bad \\x escape\"")]
		[InlineData("\"\\u12\"")]
		[InlineData("tru")]
		[InlineData("-")]
		public void Deserialize_GivesNullForEmptyOrMalformedText(string json)
		{
			// Callers must check for null; no exception is expected for any of these inputs.
			Assert.Null(JSON.Deserialize(json));
		}

		[Fact]
		public void Serialize_WritesCompactJson()
		{
			var body = new Dictionary<string, object>
			{
				{ "s", "q\"\\\n\t\u0001é" }, { "i", 42 }, { "l", -7L }, { "f", 0.1f }, { "d", 2.5 }, { "b", true },
				{ "n", null }, { "ids", new List<int> { 1, 2 } }, { "arr", new[] { "x" } }, { "o", new Dictionary<string, string> { { "k", "v" } } },
				{ "e", System.DayOfWeek.Monday }, { "nan", double.NaN },
			};

			Assert.Equal("{\"s\":\"q\\\"\\\\\\n\\t\\u0001é\",\"i\":42,\"l\":-7,\"f\":0.1,\"d\":2.5,\"b\":true,\"n\":null,\"ids\":[1,2],\"arr\":[\"x\"],"
				+ "\"o\":{\"k\":\"v\"},\"e\":\"Monday\",\"nan\":null}", JSON.Serialize(body));
			Assert.Equal("{}", JSON.Serialize(new Dictionary<string, object>(), false));
			Assert.Equal("[]", JSON.Serialize(new List<object>()));
		}

		[Fact]
		public void Serialize_ThenDeserialize_GivesTheSameValues()
		{
			var body = new Dictionary<string, object> { { "a", new List<object> { 1L, "two", new Dictionary<string, object> { { "x", 1.25 } } } }, { "b", "\u2028 \"é\"" } };

			foreach (bool pretty in new[] { false, true })
			{
				// Both the compact and the pretty output parse back, and U+2028 survives
				// unchanged.
				var back = (Dictionary<string, object>)JSON.Deserialize(JSON.Serialize(body, pretty));
				var list = (List<object>)back["a"];
				Assert.Equal(1L, list[0]);
				Assert.Equal("two", list[1]);
				Assert.Equal(1.25, ((Dictionary<string, object>)list[2])["x"]);
				Assert.Equal(body["b"], back["b"]);
			}
		}

		[Fact]
		public void DeserializeASync_TransformsObjectsDeepestFirst()
		{
			var seen = new List<string>();
			object result = null;
			var steps = JSON.DeserializeASync("{\"name\": \"root\", \"children\": [{\"name\": \"a\"}, {\"name\": \"b\", \"children\": [{\"name\": \"c\"}]}]}",
				JSON.AsyncMethod.Cycles, 1, r => result = r, o => { seen.Add((string)((Dictionary<string, object>)o)["name"]); return seen.Count; });
			int frames = 0;
			while (steps.MoveNext())
				frames++;

			// An object reaches the transform only after its children have: a, then c, then b,
			// then root. Each call returns the count seen so far, so root's 4 becomes the result.
			Assert.Equal(new[] { "a", "c", "b", "root" }, seen);
			Assert.Equal(4, result);
			// With Cycles and 1, the enumerator yields four times here, once for each of the four
			// objects.
			Assert.Equal(4, frames);
		}
	}
}
