/*
 * Checks SapguiExtractor's id helpers, value reading and property listing against a screen built
 * from the stub classes. The constructor fills the host's user area with a text field and a C-text
 * field that share the name NAME, a combo box, two check boxes and a grid view reached through a
 * custom control. Values come back as objects that carry AsString and PropertyName, and a check
 * box reads as "X" or "".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.sapgui_com.api;
using Interop.SAPFEWSELib;
using Xunit;

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// Field ids, field values and property lists.
  /// </summary>
  public class FieldTests {
    /// <summary>
    /// xUnit builds a new FieldTests for each [Fact], so each test starts from its own Host, and
    /// the Busy flag set in one test does not reach another.
    /// </summary>
    private readonly Host _host = new Host();
    private readonly GuiTextFieldClass _name;
    private readonly GuiCTextFieldClass _city;
    private readonly GuiGridViewClass _grid;

    public FieldTests() {
      var usr = _host._userArea;
      _name = usr.Add(new GuiTextFieldClass("NAME", "Smith"));
      // This field has the same name as the text field but the id prefix ctxt, so resolving
      // sid:txtNAME and sid:ctxtNAME shows that short ids are told apart by their type prefix.
      _city = usr.Add(new GuiCTextFieldClass("NAME", "Berlin"));
      usr.Add(new GuiComboBoxClass("KIND", "B2"));
      usr.Add(new GuiCheckBoxClass("VIP", true));
      usr.Add(new GuiCheckBoxClass("NEW", false));
      // The grid's path is cntlGRID/shellcont/shell, yet the tests reach it as sid:cntlGRID/shell,
      // without the shellcont part.
      _grid = usr.Add(new GuiCustomControlClass("GRID")).Add(new GuiContainerShellClass()).Add(new GuiGridViewClass("CARRID"));
    }

    /// <summary>
    /// Returns the text of the value; where ReadFieldValue gives null this throws
    /// NullReferenceException, so the cases that expect null call ReadFieldValue directly.
    /// </summary>
    private string Read(string combinedFieldId) {
      return SapguiExtractor.ReadFieldValue(_host._session, combinedFieldId).AsString;
    }

    [Fact]
    public void FindGuiComponentResolvesLongShortAndCustomControlIds() {
      var session = _host._session;

      Assert.Same(_name, SapguiExtractor.FindGuiComponent("lid:wnd[0]/usr/txtNAME", session));
      Assert.Same(_name, SapguiExtractor.FindGuiComponent("lid:/wnd[0]/usr/txtNAME", session));
      Assert.Same(_name, SapguiExtractor.FindGuiComponent("sid:txtNAME", session));
      Assert.Same(_city, SapguiExtractor.FindGuiComponent("sid:ctxtNAME", session));
      Assert.Same(_grid, SapguiExtractor.FindGuiComponent("sid:cntlGRID/shell", session));
      // A custom control path whose last part does not exist still yields the custom control
      // itself, not null, unlike the unknown plain ids below.
      Assert.IsType<GuiCustomControlClass>(SapguiExtractor.FindGuiComponent("sid:cntlGRID/none", session));
      Assert.Null(SapguiExtractor.FindGuiComponent("lid:wnd[0]/usr/txtGONE", session));
      Assert.Null(SapguiExtractor.FindGuiComponent("sid:txtGONE", session));
      // An unknown type prefix finds nothing, even though a field named NAME exists.
      Assert.Null(SapguiExtractor.FindGuiComponent("sid:xyzNAME", session));
    }

    [Fact]
    public void IdHelpersGiveWhatTheirCodeComputes() {
      string fieldId, propertyName;
      // Only a dot after the last '/' separates the property, so the dot inside subA.B stays in
      // the field id.
      SapguiExtractor.SplitFieldIdAndProperty("lid:wnd[0]/usr/subA.B/txtC.Text", out fieldId, out propertyName);
      Assert.Equal(new[] {"lid:wnd[0]/usr/subA.B/txtC", "Text"}, new[] {fieldId, propertyName});
      // With two dots after the last slash, the split is at the last one: txtC.D is the field id
      // and Text the property.
      SapguiExtractor.SplitFieldIdAndProperty("lid:wnd[0]/usr/txtC.D.Text", out fieldId, out propertyName);
      Assert.Equal(new[] {"lid:wnd[0]/usr/txtC.D", "Text"}, new[] {fieldId, propertyName});
      // With no dot after the last slash, the whole string is the field id and the property name
      // is null.
      SapguiExtractor.SplitFieldIdAndProperty("lid:wnd[0]/usr/subA.B/txtC", out fieldId, out propertyName);
      Assert.Equal(new[] {"lid:wnd[0]/usr/subA.B/txtC", null}, new[] {fieldId, propertyName});
      SapguiExtractor.SplitFieldIdAndProperty("sid:txtC.IsOnScreen", out fieldId, out propertyName);
      Assert.Equal(new[] {"sid:txtC", "IsOnScreen"}, new[] {fieldId, propertyName});
      Assert.Equal("sid:txtC.Text", SapguiExtractor.CombineFieldIdAndProperty("sid:txtC", "Text"));
      Assert.Equal("sid:txtC", SapguiExtractor.CombineFieldIdAndProperty("sid:txtC", null));
      Assert.True(SapguiExtractor.IsOnScreenProperty("lid:wnd[0]/usr/txtC.IsOnScreen"));
      Assert.False(SapguiExtractor.IsOnScreenProperty("lid:wnd[0]/usr/txtC.Text"));

      // Shortening drops lid:wnd[0]/usr/ and keeps the rest, shellcont included.
      Assert.Equal("sid:cntlGRID/shellcont/shell", SapguiExtractor.LongToShortId("lid:wnd[0]/usr/cntlGRID/shellcont/shell"));
      Assert.Equal("sid:txtC", SapguiExtractor.LongToShortId("lid:wnd[0]/usr/txtC"));
      Assert.Equal("sid:txtC", SapguiExtractor.LongToShortId("sid:txtC"));
      // Without an lid: or sid: prefix there is nothing to shorten, and the result is null.
      Assert.Null(SapguiExtractor.LongToShortId("wnd[0]/usr/txtC"));
      // The window's own id, /app/con[0]/ses[0]/wnd[0], is cut from the front; an id that does not
      // start with it comes back unchanged.
      Assert.Equal("/usr/txtC", SapguiExtractor.AbsoluteToRelativeId("/app/con[0]/ses[0]/wnd[0]/usr/txtC", _host._window));
      Assert.Equal("/x/txtC", SapguiExtractor.AbsoluteToRelativeId("/x/txtC", _host._window));
      Assert.Equal("wnd[0]/usr/txtC", SapguiExtractor.StripIdPrefix("lid:wnd[0]/usr/txtC"));

      Assert.Equal("lid:txtC", SapguiExtractor.AddLongId("txtC"));
      Assert.Equal("sid:txtC", SapguiExtractor.AddShortId("txtC"));
      // Ids that already carry sid:, lid: or value: keep their prefix; only bare ids get one
      // added.
      Assert.Equal(new[] {"sid:txtC", "lid:txtC", "value:7"}, new[] {"sid:txtC", "lid:txtC", "value:7"}.Select(SapguiExtractor.AddLongId));
      Assert.Equal(new[] {"sid:txtC", "lid:txtC", "value:7"}, new[] {"sid:txtC", "lid:txtC", "value:7"}.Select(SapguiExtractor.AddShortId));
      Assert.True(SapguiExtractor.IsValueId("value:7"));
      Assert.False(SapguiExtractor.IsLongId("sid:txtC"));
    }

    [Fact]
    public void ReadFieldValueReadsDefaultAndNamedPropertiesLiteralsAndIsOnScreen() {
      Assert.Equal("Smith", Read("lid:wnd[0]/usr/txtNAME"));
      Assert.Equal("Berlin", Read("sid:ctxtNAME"));
      Assert.Equal("B2", Read("sid:cmbKIND"));
      // A check box's default property is Selected, read as "X" for true and "" for false, the
      // same as when Selected is named.
      Assert.Equal("X", Read("sid:chkVIP"));
      Assert.Equal("", Read("sid:chkNEW"));
      Assert.Equal("/app/con[0]/ses[0]/wnd[0]/usr/txtNAME", Read("sid:txtNAME.Id"));
      Assert.Equal("X", Read("sid:chkVIP.Selected"));
      // A value: id is a literal: the text after the prefix is returned without any component
      // being looked up.
      Assert.Equal("42", Read("value:42"));
      // IsOnScreen gives "X" or "", and unlike other properties it has a value for a field that
      // does not exist.
      Assert.Equal("X", Read("sid:txtNAME.IsOnScreen"));
      Assert.Equal("", Read("sid:txtGONE.IsOnScreen"));
      // A missing field, an unknown property and a lookup from the application instead of a
      // session each give null rather than throwing.
      Assert.Null(SapguiExtractor.ReadFieldValue(_host._session, "sid:txtGONE"));
      Assert.Null(SapguiExtractor.ReadFieldValue(_host._session, "sid:txtNAME.Unknown"));
      Assert.Null(SapguiExtractor.ReadFieldValue(_host._app, "sid:txtNAME"));
    }

    [Fact]
    public void ReadFieldValuesReadsEachPropertyAndNothingFromABusySession() {
      var session = _host._session;

      // An empty property name reads the default property, which is Text for this field.
      var values = SapguiExtractor.ReadFieldValues(session, "sid:txtNAME", new List<string> {"", "IsOnScreen", "Name"});
      Assert.Equal(new[] {"Smith", "X", "NAME"}, values.Select(v => v.AsString));
      values = SapguiExtractor.ReadFieldValues(session, "sid:txtGONE", new List<string> {"Text", "IsOnScreen"});
      // For a missing field the Text entry is dropped, and only IsOnScreen comes back, with an
      // empty value.
      Assert.Equal(new[] {"IsOnScreen="}, values.Select(v => v.PropertyName + "=" + v.AsString));
      // A value: id yields exactly one entry, the literal, whatever property is asked for.
      Assert.Equal("7", SapguiExtractor.ReadFieldValues(session, "value:7", new List<string> {"Text"}).Single().AsString);

      // With Busy set on the session, ReadFieldValues returns null instead of a list.
      _host._session.Busy = 1;
      Assert.Null(SapguiExtractor.ReadFieldValues(session, "sid:txtNAME", new List<string> {"Text"}));
    }

    [Fact]
    public void GetPropertyListListsReflectedAndEnhancedProperties() {
      string defPropName;
      var props = SapguiExtractor.GetPropertyList(_host._session, "sid:txtNAME", true, out defPropName);

      // defPropName is filled only when the third argument is true; with false it stays null and
      // the added IsOnScreen entry is left out.
      Assert.Equal("Text", defPropName);
      var isOnScreen = props.Single(p => p.Name == "IsOnScreen");
      Assert.Equal("X", isOnScreen.Value);
      Assert.Equal("Bool", isOnScreen.Type);
      Assert.NotEmpty(isOnScreen.Description);
      Assert.Equal("Smith", props.Single(p => p.Name == "Text").Value);
      Assert.Equal("GuiTextField", props.Single(p => p.Name == "Type").Value);
      Assert.Equal("NAME", props.Single(p => p.Name == "Name").Value);

      props = SapguiExtractor.GetPropertyList(_host._session, "sid:txtNAME", false, out defPropName);
      Assert.Null(defPropName);
      Assert.DoesNotContain(props, p => p.Name == "IsOnScreen");

      // Row 0 holds AA in the only column; selecting it makes SelectedRowsData read "[0]=AA", the
      // row number in brackets and then the cell value.
      _grid.AddRow("AA");
      _grid.SelectedRows = "0";
      props = SapguiExtractor.GetPropertyList(_host._session, "sid:cntlGRID/shell", true, out defPropName);
      Assert.Equal("[0]=AA", props.Single(p => p.Name == "SelectedRowsData").Value);
      Assert.Contains(props, p => p.Name == "SelectedColumnsData" && p.Type == "DataArray");
      Assert.Contains(props, p => p.Name == "SelectedCellsData" && p.Type == "DataArray");
      // ColumnOrder is listed with each column name in double quotes.
      Assert.Equal("\"CARRID\"", props.Single(p => p.Name == "ColumnOrder").Value);

      // An unknown field gives an empty list, while a null session throws ArgumentNullException.
      Assert.Empty(SapguiExtractor.GetPropertyList(_host._session, "sid:txtGONE", true, out defPropName));
      Assert.Throws<ArgumentNullException>(() => SapguiExtractor.GetPropertyList(null, "sid:txtNAME", true, out defPropName));
    }
  }
}
