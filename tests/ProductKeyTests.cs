/*
 * Checks that keys issued through IssuedKeys validate back to their fields with or without dashes,
 * that a name with a digit is refused, and that the exports carry each property.
 */
using System;
using Xunit;

namespace LicenseLibrary.Tests
{
	public class ProductKeyTests
	{
		[Fact]
		public void IssuedKeyValidatesWithOrWithoutDashes()
		{
			string keyText = IssuedKeys.IssueKeyText("MyApp", "Jane Doe", 30, 7);
			string dashed = "";
			// Cuts the key into groups of five characters, each followed by a dash, the last one
			// too; a 12-character key becomes groups of 5, 5 and 2 with three dashes.
			for(int i = 0; i < keyText.Length; i += 5)
			{
				dashed += keyText.Substring(i, Math.Min(5, keyText.Length - i)) + "-";
			}

			// The plain and the dashed text must give the same four fields.
			foreach(string text in new string[] { keyText, dashed })
			{
				ProductKey key = IssuedKeys.Validate(text);
				Assert.Equal("MyApp", key.ProductIdentifier);
				Assert.Equal("Jane Doe", key.UserName);
				Assert.Equal(30, key.LicensePeriod);
				Assert.Equal(7, key.KeyDataObject);
			}
		}

		[Fact]
		public void NameWithADigitIsNotPackable()
		{
			// A digit in the user name makes issuing throw a plain Exception, not a subclass.
			Exception ex = Assert.Throws<Exception>(() => IssuedKeys.IssueKeyText("MyApp", "Jane2", 30, 7));
			Assert.Equal("Char not packable.", ex.Message);
		}

		[Fact]
		public void ExportHoldsEveryProperty()
		{
			ProductKey key = IssuedKeys.Validate(IssuedKeys.IssueKeyText("MyApp", "JaneDoe", 30, 7));
			string xml = key.ToXmlString();

			// ToString is expected to give the same text that GetKeyText builds from the four
			// values.
			Assert.Equal(ProductKey.GetKeyText("MyApp", "JaneDoe", 30, 7), key.ToString());
			Assert.Equal("7", key.KeyDataText);
			Assert.Contains("<UserName>JaneDoe</UserName>", xml);
			Assert.Contains("<ProductIdentifier>MyApp</ProductIdentifier>", xml);
			Assert.Contains("<LicensePeriod>30</LicensePeriod>", xml);
			Assert.Contains("<KeyDataText>7</KeyDataText>", xml);
			Assert.Contains(">7</KeyDataObject>", xml);
		}
	}
}
