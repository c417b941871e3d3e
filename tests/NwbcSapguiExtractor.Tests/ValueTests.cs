/*
 * Checks how extracted values compare, copy and print: equality looks at the data and ignores the
 * property name, data arrays match entry by entry in order, and index parts match by their text.
 * Clones copy the data array deeply. There are two text forms: an entry printed on its own quotes
 * its value, while a whole array prints unquoted values and writes null as "<null>".
 */
using com.sap.nw.nwbc.sapgui_com.api;
using Xunit;
using DataArray = com.sap.nw.nwbc.sapgui_com.api.SapguiExtractor.DataArray;
using DataArrayIndexes = com.sap.nw.nwbc.sapgui_com.api.SapguiExtractor.DataArrayIndexes;
using ExtractedValue = com.sap.nw.nwbc.sapgui_com.api.SapguiExtractor.ExtractedValue;

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// Comparing, copying and printing extracted values. (Their GetHashCode asserts, so
  /// equality is checked with == and Equals only.)
  /// </summary>
  public class ValueTests {
    /// <summary>
    /// Builds a DataArray whose entries keep the order in which they are given.
    /// </summary>
    private static DataArray Array(params DataArrayIndexes[] entries) {
      var array = new DataArray();
      array.AddRange(entries);
      return array;
    }

    [Fact]
    public void ValuesCompareByDataAndArraysByTheirIndexesAndValuesInOrder() {
      var array = Array(new DataArrayIndexes("x", 1, "COL"), new DataArrayIndexes("y", 2));

      // The property names differ, but the values are equal because only the data is compared.
      Assert.True(new ExtractedValue("A", "text") == new ExtractedValue("B", "text"));
      Assert.True(new ExtractedValue("A", "text") != new ExtractedValue("A", "other"));
      Assert.True(new ExtractedValue("A", array) == new ExtractedValue("B", Array(new DataArrayIndexes("x", 1, "COL"), new DataArrayIndexes("y", 2))));
      Assert.True(new ExtractedValue("A", array) != new ExtractedValue("A", Array(new DataArrayIndexes("x", 1, "COL"), new DataArrayIndexes("changed", 2))));
      // The same entries in a different order are not equal.
      Assert.True(new ExtractedValue("A", array) != new ExtractedValue("A", Array(new DataArrayIndexes("y", 2), new DataArrayIndexes("x", 1, "COL"))));
      // An array that is a prefix of the other is not equal either, so the length counts.
      Assert.True(new ExtractedValue("A", array) != new ExtractedValue("A", Array(new DataArrayIndexes("x", 1, "COL"))));
      Assert.True(new ExtractedValue("A", "text") != new ExtractedValue("A", array));
      // Index parts are compared by their text, so the ints 1 and 2 match "1" and "2", while a
      // different number of parts does not match.
      Assert.True(new DataArrayIndexes("x", 1, 2) == new DataArrayIndexes("x", "1", "2"));
      Assert.True(new DataArrayIndexes("x", 1, 2) != new DataArrayIndexes("x", 1));
      Assert.False(new ExtractedValue("A", "text").Equals(null));
      // A DataArray is not equal to a plain array holding equal entries.
      Assert.False(array.Equals(new[] {new DataArrayIndexes("x", 1, "COL"), new DataArrayIndexes("y", 2)}));
    }

    [Fact]
    public void ClonesAreEqualAndIndependent() {
      var array = Array(new DataArrayIndexes("x", 1, "COL"));
      var value = new ExtractedValue("A", array);

      var clone = (ExtractedValue) value.Clone();
      Assert.True(clone == value);
      Assert.Equal("A", clone.PropertyName);
      // Changing an entry's value and adding an entry in the clone leaves the original's
      // "[1,COL]=x" as it was.
      clone.AsDataArray[0].Value = "changed";
      clone.AsDataArray.Add(new DataArrayIndexes("y", 2));
      Assert.Equal("[1,COL]=x", value.ToString());

      var text = new ExtractedValue("B", "text");
      Assert.True((ExtractedValue) text.Clone() == text);
      // A value whose array is null clones to a value whose array is also null.
      Assert.Null(((ExtractedValue) new ExtractedValue("C", (DataArray) null).Clone()).AsDataArray);
    }

    [Fact]
    public void TextFormsAndEmptinessAreAsTheCodeWritesThem() {
      var entry = new DataArrayIndexes("x", 3, "CARRID");
      Assert.Equal("[3,CARRID]", entry.IndexExpression);
      // On its own an entry quotes its value, but inside an array it is written bare, and a null
      // value prints as "<null>".
      Assert.Equal("[3,CARRID]='x'", entry.ToString());
      Assert.Equal("[3,CARRID]=x,[4]=<null>", Array(entry, new DataArrayIndexes(null, 4)).ToString());
      // A null text value prints as an empty string.
      Assert.Equal("", new ExtractedValue("A", (string) null).ToString());

      Assert.True(new ExtractedValue("A", "").IsEmpty);
      Assert.False(new ExtractedValue("A", "x").IsEmpty);
      // Both an empty array and a null array count as empty, just as an empty string does.
      Assert.True(new ExtractedValue("A", new DataArray()).IsEmpty);
      Assert.False(new ExtractedValue("A", Array(entry)).IsEmpty);
      Assert.True(new ExtractedValue("A", (DataArray) null).IsEmpty);
    }
  }
}
