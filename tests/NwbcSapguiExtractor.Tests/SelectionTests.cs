/*
 * Reads selections through ReadFieldValue using ids of the form "sid:<control>.<property>", where
 * an optional "[COLUMN]" suffix keeps only that column and drops it from each index. Grids and
 * trees are nested in a custom control and table controls sit directly in the user area. Every
 * result is a data array printed as comma-separated "[row,column]=value" entries, and an empty
 * string means nothing was selected.
 */
using com.sap.nw.nwbc.sapgui_com.api;
using Interop.SAPFEWSELib;
using Xunit;

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// The selected rows, columns and cells of grid views, table controls and trees.
  /// </summary>
  public class SelectionTests {
    private readonly Host _host = new Host();

    /// <summary>
    /// Every read here must come back as a data array; its ToString gives the comma-separated
    /// entries that the asserts compare.
    /// </summary>
    private string Read(string combinedFieldId) {
      var value = SapguiExtractor.ReadFieldValue(_host._session, combinedFieldId);
      Assert.True(value.IsDataArray);
      return value.ToString();
    }

    private T InCustomControl<T>(string name, T shell) where T : GuiShellClass {
      // Builds the chain custom control, container shell, shell, which is why reads address it as
      // "cntl" plus the name, followed by "/shell".
      return _host._userArea.Add(new GuiCustomControlClass(name)).Add(new GuiContainerShellClass()).Add(shell);
    }

    [Fact]
    public void GridViewGivesSelectedRowsColumnsAndCells() {
      var grid = InCustomControl("GRID", new GuiGridViewClass("CARRID", "CONNID"));
      for (var i = 0; i < 6; i++)
        grid.AddRow("C" + i, "N" + i);

      // The range text "1,3-4" selects rows 1, 3 and 4, and each selected row yields all of its
      // columns, given row by row.
      grid.SelectedRows = "1,3-4";
      Assert.Equal("[1,CARRID]=C1,[1,CONNID]=N1,[3,CARRID]=C3,[3,CONNID]=N3,[4,CARRID]=C4,[4,CONNID]=N4",
                   Read("sid:cntlGRID/shell.SelectedRowsData"));
      Assert.Equal("[1]=C1,[3]=C3,[4]=C4", Read("sid:cntlGRID/shell.SelectedRowsData[CARRID]"));

      grid.SelectedColumns = new GuiCollectionClass("CONNID");
      grid.FirstVisibleRow = 2;
      // With the first visible row at 2 and two rows visible, the selected column is read only for
      // rows 2 and 3.
      grid.VisibleRowCount = 2;
      Assert.Equal("[2,CONNID]=N2,[3,CONNID]=N3", Read("sid:cntlGRID/shell.SelectedColumnsData"));
      Assert.Equal("[2]=N2,[3]=N3", Read("sid:cntlGRID/shell.SelectedColumnsData[CONNID]"));
      // CARRID is not a selected column, so narrowing to it gives an empty array.
      Assert.Equal("", Read("sid:cntlGRID/shell.SelectedColumnsData[CARRID]"));

      grid.SelectionMode = "Free";
      // In Free mode the cells are given as "row,column" pairs; here they are row 0 of CARRID and
      // row 5 of CONNID.
      grid.SelectedCells = new GuiCollectionClass("0,CARRID", "5,CONNID");
      Assert.Equal("[0,CARRID]=C0,[5,CONNID]=N5", Read("sid:cntlGRID/shell.SelectedCellsData"));
      Assert.Equal("[5]=N5", Read("sid:cntlGRID/shell.SelectedCellsData[CONNID]"));
      grid.SelectionMode = "RowsAndColumns";
      grid.CurrentCellRow = 2;
      grid.CurrentCellColumn = "CARRID";
      // After the switch to RowsAndColumns, the cell list set earlier is no longer used: the
      // current cell, row 2 of CARRID, is read as the selected cell instead.
      Assert.Equal("[2,CARRID]=C2", Read("sid:cntlGRID/shell.SelectedCellsData"));
    }

    [Fact]
    public void TableControlLeavesAHiddenColumnOut() {
      var table = _host._userArea.Add(new GuiTableControlClass("HIDDEN_COLUMN"));
      foreach (var name in new[] {"A", "B", "C"}) {
        // Each column holds three text fields for rows 0 to 2, valued like "a0", "a1", "a2"; B is
        // hidden, and B and C are the selected columns.
        var column = table.AddColumn(new GuiTextFieldClass(name, name.ToLower() + "0"), new GuiTextFieldClass(name, name.ToLower() + "1"),
                                     new GuiTextFieldClass(name, name.ToLower() + "2"));
        column.Visible = name != "B";
        column.Selected = name != "A";
      }
      ((GuiTableRowClass) table.Rows.ElementAt(1)).Selected = true;

      // Row 1 is selected, but hidden column B is left out of it.
      Assert.Equal("[1,A]=a1,[1,C]=c1", Read("sid:tblHIDDEN_COLUMN.SelectedRowsData"));
      Assert.Equal("[1]=c1", Read("sid:tblHIDDEN_COLUMN.SelectedRowsData[C]"));
      // Narrowing to the hidden column gives nothing, even though its row is selected.
      Assert.Equal("", Read("sid:tblHIDDEN_COLUMN.SelectedRowsData[B]"));
      // Of the selected columns B and C, only C is visible, so C is read across all three rows.
      Assert.Equal("[0,C]=c0,[1,C]=c1,[2,C]=c2", Read("sid:tblHIDDEN_COLUMN.SelectedColumnsData"));
    }

    [Fact]
    public void ColumnTreeReadsTheSelectedNodesByColumn() {
      var tree = InCustomControl("TREE", new GuiTreeClass(2, "COL1", "COL2"));
      tree.AddItem("N1", "COL1", 2, "Alpha");
      // A checked checkbox item with no text; the read below shows it as "X".
      tree.AddItem("N1", "COL2", 3, null, checkBoxState: true);
      // An item with empty text and an image, which the read gives as its "@01@".
      tree.AddItem("N2", "COL1", 5, "", "@01@");
      tree.AddItem("N2", "COL2", 0, "hierarchy");
      tree.SelectNode("N1");
      tree.SelectNode("N2");

      // Entries come column by column, with COL1 for both nodes first and then COL2; N2's COL2
      // item, "hierarchy", is left out.
      Assert.Equal("[N1,COL1]=Alpha,[N2,COL1]=@01@,[N1,COL2]=X", Read("sid:cntlTREE/shell.SelectedRowsData"));
      Assert.Equal("[N1]=Alpha,[N2]=@01@", Read("sid:cntlTREE/shell.SelectedRowsData[COL1]"));
    }

    [Fact]
    public void ListTreeReadsAllItemsOfTheFocusedNodeWhenNothingIsSelected() {
      var tree = InCustomControl("TREE", new GuiTreeClass(1));
      tree.AddItem("K1", "1", 2, "One");
      tree.AddItem("K1", "2", 1, null, "@02@");
      tree.AddItem("K1", "3", 4, "button");

      // With no node selected and no focused node, the read is empty.
      Assert.Equal("", Read("sid:cntlTREE/shell.SelectedRowsData"));
      tree.FocusedNodeKey = "K1";
      // With nothing selected, the focused node's items are read instead; item 3, "button", is
      // left out, leaving items 1 and 2.
      Assert.Equal("[K1,1]=One,[K1,2]=@02@", Read("sid:cntlTREE/shell.SelectedRowsData"));
    }
  }
}
